using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outreach.Local.Core.Export;

/// <summary>The saved export formats, and which is the default. Written to a file in the data directory.</summary>
public sealed class ExportFormatStore
{
    public List<ExportTemplate> Saved { get; init; } = new();

    /// <summary>The default by name, which may be a preset's. <c>null</c> is the first of them.</summary>
    public string? DefaultName { get; set; }

    public ChipCodeBase CodeBase { get; set; } = ChipCodeBase.Decimal;

    public bool SendToDatabase { get; set; }

    /// <summary>Whether the selected format belongs to a preset, identified by its name.</summary>
    public bool UsePreset { get; set; }

    /// <summary>The preset the selected format belongs to, when <see cref="UsePreset"/> is set.</summary>
    public string? PresetName { get; set; }

    /// <summary>
    /// Null members are left out on write, so DefaultName and PresetName appear in the file only
    /// once they are set.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public const string FileName = "export-formats.json";

    public static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>The presets, then the saved ones. A saved format shadows a preset of the same name.</summary>
    public IReadOnlyList<ExportTemplate> All()
    {
        var result = new List<ExportTemplate>();

        foreach (var built in ExportPresets.All)
        {
            // The name match ignores case, so a saved "chip and time" hides the "Chip and time"
            // preset.
            if (!Saved.Any(s => string.Equals(s.Name, built.Name, StringComparison.OrdinalIgnoreCase)))
                result.Add(built);
        }

        // Saved formats follow the presets in save order. Replacing a format moves it to the end.
        result.AddRange(Saved);
        return result;
    }

    /// <summary>The chosen format, falling back to the first known one if that was removed.</summary>
    public ExportTemplate Default()
    {
        var all = All();
        // all[0] always exists, because each preset is either listed or shadowed by a saved format
        // that is listed.
        return all.FirstOrDefault(t => string.Equals(t.Name, DefaultName, StringComparison.OrdinalIgnoreCase)) ?? all[0];
    }

    /// <summary>Saves or replaces one of the user's own formats. It is always kept as the user's own.</summary>
    public void Save(ExportTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(template.Name);

        // Removing before adding keeps one entry per name, whatever its case.
        Saved.RemoveAll(t => string.Equals(t.Name, template.Name, StringComparison.OrdinalIgnoreCase));

        // Stored as the user's, explicitly - a copy of a built-in would otherwise keep its flag.
        Saved.Add(template with { BuiltIn = false });
    }

    public void Remove(string name)
    {
        // Removing a saved format that shadowed a preset brings that preset back into All().
        Saved.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        // With no default name, Default() falls back to the first format listed.
        if (string.Equals(DefaultName, name, StringComparison.OrdinalIgnoreCase))
            DefaultName = null;
    }

    /// <summary>
    /// Reads the formats, or answers with none. A missing file, read failures, parse failures and a
    /// null body all fall through to an empty store.
    /// </summary>
    public static ExportFormatStore Load(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        var path = PathIn(dataDirectory);

        try
        {
            if (!File.Exists(path)) return new ExportFormatStore();
            // A file whose JSON body is null deserializes to null, which becomes an empty store.
            return JsonSerializer.Deserialize<ExportFormatStore>(File.ReadAllText(path), Options) ?? new ExportFormatStore();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ExportFormatStore();
        }
    }

    /// <summary>
    /// A failed write is swallowed: the formats live in memory for the session either way.
    /// </summary>
    public void Save(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        try
        {
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(PathIn(dataDirectory), JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
