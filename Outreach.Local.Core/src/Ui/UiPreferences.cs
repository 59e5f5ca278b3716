namespace Outreach.Local.Core.Ui;

/// <summary>
/// How much of the Outreach windows the operator actually sees, kept across sessions.
/// </summary>
public sealed class UiPreferences
{
    /// <summary>The file, named where the data directory is.</summary>
    public const string FileName = "ui.txt";

    /// <summary>Show everything: the cloud account, boxes by MAC, the database pipe, the tag format, previews.</summary>
    /// <remarks>Off by default.</remarks>
    public bool Advanced { get; set; }

    /// <summary>Say what a control is for when the cursor rests on it.</summary>
    /// <remarks>Off by default.</remarks>
    public bool HoverHelp { get; set; }

    /// <summary>Where the file is, in <paramref name="dataDirectory"/>.</summary>
    public static string PathIn(string dataDirectory) =>
        Path.Combine(dataDirectory, FileName);

    /// <summary>Everything off, which is also what a missing or unreadable file means.</summary>
    /// <remarks>
    /// A preferences file is never worth crashing the whole application at start up for: the worst
    /// outcome of reading it wrongly is a simpler window than the one asked for, which is what the
    /// default is anyway.
    /// </remarks>
    public static UiPreferences Load(string dataDirectory)
    {
        // A blank directory is a caller error and throws; only file trouble falls back to the
        // defaults.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        // If reading fails partway, the catch returns a fresh default rather than this partly
        // filled one.
        var result = new UiPreferences();
        try
        {
            var path = PathIn(dataDirectory);
            if (!File.Exists(path)) { return result; }

            foreach (var line in File.ReadAllLines(path))
            {
                // Save writes its explanations as '#' lines; only a '#' in the first column marks
                // one.
                if (line.StartsWith('#')) { continue; }

                var equals = line.IndexOf('=');
                // Skips lines with no '=' (-1) or an empty name ('=' first).
                if (equals <= 0) { continue; }

                var name = line[..equals].Trim();
                var value = line[(equals + 1)..].Trim();
                // Names match in any case and unknown ones are ignored; a repeated name takes its
                // last value.
                if (string.Equals(name, nameof(Advanced), StringComparison.OrdinalIgnoreCase))
                {
                    // Anything bool.TryParse rejects, such as "yes" or "1", leaves the switch off.
                    result.Advanced = bool.TryParse(value, out var on) && on;
                }
                else if (string.Equals(name, nameof(HoverHelp), StringComparison.OrdinalIgnoreCase))
                {
                    result.HoverHelp = bool.TryParse(value, out var on) && on;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Default it is (see <see cref="Load"/>).
            return new UiPreferences();
        }

        return result;
    }

    /// <summary>Write the file: a comment line each way, so the operator knows what editing it would do.</summary>
    /// <remarks>
    /// Best effort, for the same reason the reading is: a switch that does not survive until Monday
    /// is a preference, it is not worth abandoning the window the switch was flipped on.
    /// </remarks>
    public void Save(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        try
        {
            Directory.CreateDirectory(dataDirectory);
            // Booleans are written as True/False, which Load's bool.TryParse reads back.
            File.WriteAllLines(
                PathIn(dataDirectory),
                [
                    "# How much of the Outreach windows is on screen.",
                    "# Advanced=true shows the cloud account, boxes by MAC, the database pipe,",
                    "# format editing and previews. It changes nothing about what runs.",
                    $"{nameof(Advanced)}={Advanced}",
                    "# HoverHelp=true explains a control when the cursor rests on it.",
                    $"{nameof(HoverHelp)}={HoverHelp}",
                ]);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
