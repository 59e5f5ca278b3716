namespace Outreach.Local.Core.Settings;

/// <summary>How Outreach Local behaves on this machine, from general.txt in
/// the data folder.</summary>
public sealed class GeneralSettings
{
    public const string FileName = "general.txt";

    /// <summary>When false, starting with an empty box grid does not pull the
    /// previously set up readers back in. Lets one laptop run unrelated races
    /// without deleting the other race's boxes.</summary>
    public bool RememberBoxes { get; set; } = true;

    /// <summary>Ask readers to print chip codes in hex as they connect. A
    /// site-wide preference, so it is saved with the settings. Off by default.</summary>
    public bool ChipCodesInHex { get; set; }

    /// <summary>Serve the race to the venue network, so tablets on the
    /// restaurant's wifi can watch without being on the trailer's network.</summary>
    public bool ServeRace { get; set; }

    public int ServePort { get; set; } = 8080;

    public static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);
    /// <summary>Settings from <paramref name="dataDirectory"/>, or defaults if there
    /// is no file yet.</summary>
    public static GeneralSettings Load(string dataDirectory)
    {
        // A blank folder throws instead of giving defaults, because this check sits outside the
        // try.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        var settings = new GeneralSettings();
        // An I/O failure part way through returns all defaults, not the values read so far.
        try
        {
            var path = PathIn(dataDirectory);
            if (!File.Exists(path)) return settings;
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.StartsWith('#')) continue;
                var separator = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty.
                if (separator <= 0) continue;
                var key = line[..separator].Trim();
                var value = line[(separator + 1)..].Trim();
                // Keys match ignoring case, and a later line for the same key overrides an earlier
                // one. A value that does not parse leaves the default.
                if (string.Equals(key, nameof(ChipCodesInHex), StringComparison.OrdinalIgnoreCase)
                    && bool.TryParse(value, out var chipCodesInHex))
                    settings.ChipCodesInHex = chipCodesInHex;
                if (string.Equals(key, nameof(RememberBoxes), StringComparison.OrdinalIgnoreCase)
                    && bool.TryParse(value, out var remember))
                    settings.RememberBoxes = remember;
                if (string.Equals(key, nameof(ServeRace), StringComparison.OrdinalIgnoreCase)
                    && bool.TryParse(value, out var serveRace))
                    settings.ServeRace = serveRace;
                // Only 1 to 65535 is taken; 0, a negative or 70000 keeps the default 8080.
                if (string.Equals(key, nameof(ServePort), StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(value, out var port) && port is > 0 and < 65536)
                    settings.ServePort = port;
            }
            return settings;
        }
        // A missing, mid-write, or unreadable file simply means defaults.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>
    /// Write failures are swallowed, so the caller gets no sign that the file was not saved.
    /// </summary>
    public void Save(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        try
        {
            Directory.CreateDirectory(dataDirectory);
            // Rewrites the whole file, so hand-added lines are not kept. Booleans are written as
            // True or False, which bool.TryParse reads back.
            File.WriteAllLines(PathIn(dataDirectory),
            [
                "# How Outreach Local behaves on this machine.",
                "# RememberBoxes=false starts with an empty grid. The readers set up",
                "# previously are kept and come back if it is set to true again.",
                $"{nameof(RememberBoxes)}={RememberBoxes}",
                "# ChipCodesInHex=true tells readers to print chip codes in hex as they",
                "# connect. It is a setting on the READER, held in its flash.",
                $"{nameof(ChipCodesInHex)}={ChipCodesInHex}",
                "# ServeRace=true serves the race to browsers on the venue network,",
                "# for tablets that cannot talk to a timing box themselves.",
                $"{nameof(ServeRace)}={ServeRace}",
                $"{nameof(ServePort)}={ServePort}",
            ]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
