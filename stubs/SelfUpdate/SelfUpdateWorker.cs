// Stand-in for the self-update kit the program starts with (DotnetUpdatePC), which is outside code.
// It keeps the one member Program.Main calls: an update launch finishes its work and exits before
// any window opens.
namespace DotnetUpdatePC;

/// <summary>Finishes an update launch.</summary>
public static class SelfUpdateWorker
{
    /// <summary>The argument an update launch carries, followed by the new program file.</summary>
    public const string UpdateArgument = "--self-update";

    /// <summary>
    /// When started as <c>--self-update NEW</c>, copies NEW over this program and exits; any other
    /// start returns at once.
    /// </summary>
    public static void MaybeHandleAndExit(string[] args)
    {
        var at = Array.IndexOf(args, UpdateArgument);
        if (at < 0)
        {
            return;
        }

        var exitCode = 1;
        try
        {
            if (at + 1 < args.Length && File.Exists(args[at + 1]))
            {
                File.Copy(args[at + 1], typeof(SelfUpdateWorker).Assembly.Location, overwrite: true);
                exitCode = 0;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Update not applied: " + ex.Message);
        }

        Environment.Exit(exitCode);
    }
}
