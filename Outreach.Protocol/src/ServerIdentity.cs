using System.Globalization;

namespace Outreach.Protocol;

/// <summary>
/// Decides whether two reader server URLs name the same server.
/// </summary>
public static class ServerIdentity
{
    /// <summary>
    /// Reduces a URL to its scheme-less authority for comparison. Same host, port and path mean
    /// same server.
    /// </summary>
    public static string Of(string url)
    {
        // Null and whitespace-only URLs both reduce to the empty string.
        var text = (url ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        // Text without a scheme, or that Uri rejects, is compared only lowercased and without
        // trailing slashes.
        if (!text.Contains("://", StringComparison.Ordinal) || !Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return text.TrimEnd('/').ToLowerInvariant();    // don't guess at what it meant

        var host = uri.Host.ToLowerInvariant();
        if (IsLoopback(host)) host = "localhost";           // 127.0.0.1 and ::1 name the same machine

        var port = uri.Port.ToString(CultureInfo.InvariantCulture);
        var path = uri.AbsolutePath.TrimEnd('/');           // a trailing slash doesn't count

        // Scheme is dropped, so http and https at the same host, port and path count as one
        // server.
        return path.Length == 0 || path == "/" ? $"{host}:{port}" : $"{host}:{port}{path}";
    }

    public static bool Same(string left, string right)
        => string.Equals(Of(left), Of(right), StringComparison.Ordinal);

    private static bool IsLoopback(string host)
        => host is "localhost" or "127.0.0.1" or "::1" or "[::1]";
}
