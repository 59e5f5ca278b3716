// Stand-in for the install-location registration the program starts with (whereui), which is
// outside code. It keeps the one member Program.Main calls.
namespace whereui;

/// <summary>Records where this program runs from, once per user.</summary>
public static class LocationDiagnostics
{
    /// <summary>The per-user list of places the program has been started from.</summary>
    public static string RegistryFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "whereui", "locations.txt");

    /// <summary>Adds this program's folder to the list when it is not there yet.</summary>
    public static void EnsureRegistered()
    {
        var here = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile)!);
        var known = File.Exists(RegistryFile) ? File.ReadAllLines(RegistryFile) : Array.Empty<string>();
        if (!known.Contains(here, StringComparer.Ordinal))
        {
            File.AppendAllLines(RegistryFile, new[] { here });
        }
    }
}
