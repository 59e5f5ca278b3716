using System.Text.Json;

namespace Outreach.Local.Core.Push;

/// <summary>Where the help desk listens: on the timing server the reads are pushed to.</summary>
public static class HelpDeskServer
{
    public static Uri EndpointFor(ServerPushSettings settings) => new(settings.ServerUrl.TrimEnd('/') + "/api/help");
}

/// <summary>The JSON shape the program's own payloads are sent and read in.</summary>
public static class AppJson
{
    /// <summary>camelCase names, read ignoring case.</summary>
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web);
}
