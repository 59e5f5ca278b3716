using System.Globalization;

namespace Outreach.Local.App;

/// <summary>
/// The program's own failure log: one entry per failure, appended to a text file in the data
/// folder, so a failure that closed the window can still be read afterwards.
/// </summary>
public static class FailureLog
{
    public const string FileName = "failures.log";

    public static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>Appends the time, the message and the exception with its stack.</summary>
    public static void AppendFailure(string message, Exception exception)
    {
        Directory.CreateDirectory(MainForm.DefaultDataDirectory);
        File.AppendAllText(
            PathIn(MainForm.DefaultDataDirectory),
            DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) + "  " + message
            + Environment.NewLine + exception + Environment.NewLine + Environment.NewLine);
    }
}
