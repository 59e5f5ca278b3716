using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Outreach.Local.App;

/// <summary>
/// Credentials and pinned readers for the remote connection. The password is
/// protected with DPAPI so only this user on this machine can read it; it is
/// never held in plain text on disk.
/// </summary>
internal sealed class RemoteSettings
{
    private const string FileName = "remote-settings.txt";
    private const string Purpose = "Outreach.Local remote login";

    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public List<string> PinnedDeviceMacs { get; } = [];
    // Readers whose reads should be saved.
    public List<string> CollectingDeviceMacs { get; } = [];

    /// <summary>
    /// MACs are compared ignoring case, so "ab12cd" matches a stored "AB12CD".
    /// </summary>
    public bool IsCollecting(string deviceMac)
        => CollectingDeviceMacs.Contains(deviceMac, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Turns collecting on or off for one reader, and says which happened.
    /// </summary>
    public bool ToggleCollecting(string deviceMac)
    {
        var already = CollectingDeviceMacs.Any(m => string.Equals(m, deviceMac, StringComparison.OrdinalIgnoreCase));
        if (already)
        {
            // All matches are removed, so a MAC listed twice in different case is still fully
            // switched off.
            CollectingDeviceMacs.RemoveAll(m => string.Equals(m, deviceMac, StringComparison.OrdinalIgnoreCase));
            return false;
        }

        // New entries are stored upper case, the same form Load and TryPin use.
        CollectingDeviceMacs.Add(deviceMac.ToUpperInvariant());
        return true;
    }

    public static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    public static RemoteSettings Load(string dataDirectory)
    {
        var settings = new RemoteSettings();
        var path = PathIn(dataDirectory);
        if (!File.Exists(path))
        {
            return settings;
        }

        try
        {
            foreach (var line in File.ReadAllLines(path))
            {
                var separator = line.IndexOf('=', StringComparison.Ordinal);
                // This skips lines with no '=', lines that start with '=' (empty key) and '#'
                // comment lines.
                if (separator <= 0 || line.StartsWith('#'))
                {
                    continue;
                }

                var key = line[..separator].Trim();
                // The split is at the first '=' only, so the '=' padding of a Base64 password
                // stays in the value.
                var value = line[(separator + 1)..].Trim();
                switch (key.ToUpperInvariant())
                {
                    case "USERNAME":
                        settings.Username = value;
                        break;
                    case "PASSWORD":
                        // A password that cannot be decrypted comes back empty, which means
                        // signing in again.
                        settings.Password = Unprotect(value);
                        break;
                    case "PINNED":
                        // Pinned entries add to any already present; duplicates in the file are
                        // kept.
                        settings.PinnedDeviceMacs.AddRange(value
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(m => m.Trim().ToUpperInvariant())
                            .Where(m => m.Length > 0));
                        break;
                    case "COLLECTING":
                        settings.CollectingDeviceMacs.AddRange(value
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(m => m.Trim().ToUpperInvariant())
                            .Where(m => m.Length > 0));
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable settings mean signing in again, not refusing to start.
        }

        return settings;
    }

    public void Save(string dataDirectory)
    {
        try
        {
            // Each save rewrites the whole file, so any keys or lines not written here are lost.
            File.WriteAllLines(PathIn(dataDirectory),
            [
                "# Outreach remote settings. Not the database connection string.",
                "# The password is encrypted for this Windows user and cannot be read elsewhere.",
                $"Username={Username}",
                $"Password={Protect(Password)}",
                $"Pinned={string.Join(',', PinnedDeviceMacs)}",
                $"Collecting={string.Join(',', CollectingDeviceMacs)}",
            ]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Signing in still works for this session; it just isn't remembered.
        }
    }

    /// <summary>Pins a reader by the number it displays; the kind is ignored.</summary>
    public bool TryPin(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Accept the display form ("120-12-50", three decimal bytes: 780C32) or a full MAC, of
        // either kind.
        var groups = value.Trim().Split('-');
        var hex = groups.Length == 3 && groups.All(g => byte.TryParse(g, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            ? string.Concat(groups.Select(g => byte.Parse(g, System.Globalization.CultureInfo.InvariantCulture).ToString("X2", System.Globalization.CultureInfo.InvariantCulture)))
            : new string([..value.Where(Uri.IsHexDigit)]);
        if (hex.Length is not (6 or 12)) // the 6-digit short form also accepted
        {
            return false;
        }

        // A 12-digit MAC is reduced to its last six digits, the same key a 6-digit entry gives.
        var shortMac = hex[^6..].ToUpperInvariant();
        // Pinning is idempotent: an existing entry, in any case, is left as it is and still
        // returns true.
        if (!PinnedDeviceMacs.Contains(shortMac, StringComparer.OrdinalIgnoreCase))
        {
            PinnedDeviceMacs.Add(shortMac);
        }

        return true;
    }

    private static string Protect(string value)
    {
        // An empty password is saved as an empty value and never passed to DPAPI.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        try
        {
            return Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(Purpose), DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            // No user profile to seal to; refusing the password beats storing it in clear text.
            return string.Empty;
        }
    }

    private static string Unprotect(string value)
    {
        // An empty stored value stands for no saved password.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), Encoding.UTF8.GetBytes(Purpose), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // A corrupt value, bad Base64, or a value sealed for another user or machine all give
            // no password instead of an error.
            return string.Empty;
        }
    }
}
