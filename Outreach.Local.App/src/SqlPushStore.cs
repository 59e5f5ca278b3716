/*
 * Saves the SQL push settings to a plain key=value text file in a data directory and loads them
 * back; the password goes through DPAPI before it is written. Save writes every setting in a fixed
 * layout. Load starts from a default SqlPushSettings and replaces one field for each recognised
 * line, so any key that is missing keeps its default. Protect and Unprotect are the two halves of
 * the password round trip and must use the same purpose string. File and crypto failures are
 * swallowed rather than thrown, and end up as a skipped save, default settings or an empty
 * password.
 */
using System.Security.Cryptography;
using System.Text;
using Outreach.Local.Core.Push;

namespace Outreach.Local.App;

/// <summary>
/// Sql push settings on disk. The connection string holds a password, so the file
/// stores the connection bits but encrypts the password with the Windows account.
/// DPAPI ties a decryption to the account that encrypted: survives restart, wrong
/// user or another machine gets an error rather than plaintext.
/// </summary>
public static class SqlPushStore
{
    public const string FileName = "sql-push.txt";

    // Entropy keeps these ciphertexts from being valid under any other DPAPI use.
    private const string Purpose = "Outreach.Local.SqlPush";

    /// <summary>
    /// Both Save and Load resolve the file through this, so they always agree on its location.
    /// </summary>
    public static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>
    /// Rewrites the whole file each time, so settings not passed here are not kept from an earlier
    /// save; IO and access errors are dropped silently, so callers get no sign that nothing was
    /// written.
    /// </summary>
    public static void Save(string dataDirectory, SqlPushSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            // Does nothing if the directory already exists, so repeated saves are fine.
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllLines(PathIn(dataDirectory),
            [
                "# Where reads are pushed. Not the Outreach cloud server.",
                "# The password is encrypted for this Windows user and cannot be read elsewhere.",
                $"Server={settings.Server}",
                $"Database={settings.Database}",
                $"WinAuth={(settings.WindowsAuth ? "1" : "0")}",
                $"User={settings.User}",
                $"Password={Protect(settings.Password)}",
                $"Procedure={settings.ProcedureName}",
                $"ReaderAndAntenna={(settings.IncludeReaderAndAntenna ? "1" : "0")}",
                $"PushLive={(settings.PushLive ? "1" : "0")}",
                $"Engine={settings.Engine}",
                "# What this site's procedure calls its parameters. Defaults are the names the",
                "# previous Outreach used; change one only if the procedure declares it differently.",
                $"LocationParam={settings.LocationParameter}",
                $"ChipCodeParam={settings.ChipCodeParameter}",
                $"ChipTimeParam={settings.ChipTimeParameter}",
                $"ReaderTimeParam={settings.ReaderTimeParameter}",
                $"ReaderNoParam={settings.ReaderNoParameter}",
                $"AntennaNoParam={settings.AntennaNoParameter}",
            ]);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The settings saved in <paramref name="dataDirectory"/>, or the defaults when there are none
    /// or the file cannot be read. A key left out keeps its default.
    /// </summary>
    public static SqlPushSettings Load(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        var settings = new SqlPushSettings();
        try
        {
            string path = PathIn(dataDirectory);
            // A first run has no file, which is not an error: callers just get the defaults.
            if (!File.Exists(path)) return settings;
            foreach (string line in File.ReadAllLines(path))
            {
                // Splitting at the first '=' lets values contain '='; for example, "Server=a=b"
                // yields key "Server" and value "a=b".
                int separator = line.IndexOf('=');
                // Comment lines, lines without '=', and lines starting with '=' (empty key) are
                // skipped.
                if (line.StartsWith('#') || separator <= 0) continue;
                string value = line[(separator + 1)..];
                // Each match builds a new record with `with`, so a repeated key is overwritten by
                // its last occurrence; unknown keys, and an Engine value that does not parse as
                // PushEngine, fall to the discard arm and change nothing.
                settings = line[..separator] switch
                {
                    "Server" => settings with { Server = value },
                    "Database" => settings with { Database = value },
                    "WinAuth" => settings with { WindowsAuth = value == "1" },
                    "User" => settings with { User = value },
                    "Password" => settings with { Password = Unprotect(value) },
                    "Procedure" => settings with { ProcedureName = value },
                    "ReaderAndAntenna" => settings with { IncludeReaderAndAntenna = value == "1" },
                    "PushLive" => settings with { PushLive = value == "1" },
                    "Engine" when Enum.TryParse(value, out PushEngine engine) => settings with { Engine = engine },
                    "LocationParam" => settings with { LocationParameter = value },
                    "ChipCodeParam" => settings with { ChipCodeParameter = value },
                    "ChipTimeParam" => settings with { ChipTimeParameter = value },
                    "ReaderTimeParam" => settings with { ReaderTimeParameter = value },
                    "ReaderNoParam" => settings with { ReaderNoParameter = value },
                    "AntennaNoParam" => settings with { AntennaNoParameter = value },
                    _ => settings,
                };
            }
            return settings;
        }
        catch (IOException) { return new SqlPushSettings(); }
        catch (UnauthorizedAccessException) { return new SqlPushSettings(); }
    }

    /// <summary>
    /// An empty password is stored as empty rather than encrypted; if encryption fails, the result
    /// is also empty, so the saved file holds no password instead of plaintext.
    /// </summary>
    internal static string Protect(string value, string purpose = Purpose)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            byte[] entropy = Encoding.UTF8.GetBytes(purpose);
            // CurrentUser scope plus the purpose entropy means only this Windows account, passing
            // the same purpose, can decrypt.
            byte[] protectedBytes = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
            // Base64 keeps the ciphertext on a single line with no '=' issues for the key split,
            // since Load takes everything after the first '='.
            return Convert.ToBase64String(protectedBytes);
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }

    internal static string Unprotect(string value, string purpose = Purpose)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        try
        {
            // Text that is not valid Base64 throws FormatException here and is handled by the
            // catch below, giving an empty password.
            byte[] protectedBytes = Convert.FromBase64String(value);
            byte[] entropy = Encoding.UTF8.GetBytes(purpose);
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Wrong user, copied to another machine, or the file was tampered
            // with.
            return string.Empty;
        }
    }
}
