/*
 * Saves and loads each timing server's settings as key=value lines in a per-role file under the
 * data directory. The password goes through SqlPushStore's Protect and Unprotect with a purpose
 * string of its own, and the other fields stay plain. Save rewrites the whole file. Load folds its
 * lines into the immutable settings record one at a time and falls back to defaults on I/O or
 * permission errors.
 */
using Outreach.Local.Core.Push;

namespace Outreach.Local.App;

/// <summary>
/// The two timing servers' settings on disk, one file each. As with the SQL push, the password is
/// encrypted for this Windows account and the rest is plain text.
/// </summary>
public static class ServerPushStore
{
    /// <summary>Which of the two timing servers.</summary>
    public enum Role { Local, Cloud }

    /// <summary>
    /// Save and Load must pass this same value to Protect and Unprotect.
    /// </summary>
    private const string Purpose = "Outreach.Local.ServerPush";

    public static string PathIn(string dataDirectory, Role role)
        => Path.Combine(dataDirectory, role == Role.Cloud ? "cloud-timing.txt" : "local-timing.txt");

    public static void Save(string dataDirectory, ServerPushSettings settings, Role role)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            Directory.CreateDirectory(dataDirectory);
            // WriteAllLines replaces the existing file, and I/O and permission failures are
            // swallowed, so a failed save gives no sign to the caller.
            File.WriteAllLines(PathIn(dataDirectory, role),
            [
                $"# The {role.ToString().ToLowerInvariant()} timing server reads are sent to.",
                "# The password is encrypted for this Windows user and cannot be read elsewhere.",
                $"ServerUrl={settings.ServerUrl}",
                $"Username={settings.Username}",
                $"Password={SqlPushStore.Protect(settings.Password ?? string.Empty, Purpose)}",
                $"PushLive={(settings.PushLive ? "1" : "0")}",
            ]);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The saved settings, or the defaults when there are none or they cannot be read.</summary>
    public static ServerPushSettings Load(string dataDirectory, Role role)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        var settings = new ServerPushSettings();
        try
        {
            string path = PathIn(dataDirectory, role);
            if (!File.Exists(path)) return settings;
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                // Skips comments, lines without '=' and lines whose key would be empty, such as
                // "=x", where the separator is at 0.
                if (line.StartsWith('#') || separator <= 0) continue;
                string value = line[(separator + 1)..];
                // Unknown keys leave settings unchanged, a repeated key lets the later line win,
                // and PushLive is true only for exactly "1".
                settings = line[..separator] switch
                {
                    "ServerUrl" => settings with { ServerUrl = value },
                    "Username" => settings with { Username = value },
                    "Password" => settings with { Password = SqlPushStore.Unprotect(value, Purpose) },
                    "PushLive" => settings with { PushLive = value == "1" },
                    _ => settings,
                };
            }
            return settings;
        }
        catch (IOException) { return new ServerPushSettings(); }
        catch (UnauthorizedAccessException) { return new ServerPushSettings(); }
    }
}
