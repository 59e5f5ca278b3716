/*
 * Entry point of the WinForms app. It passes the arguments to the self-update worker first, then
 * sets up visual styles and exception handling, and runs the main form, logging any exception that
 * escapes.
 */
using System;
using System.Windows.Forms;
using Outreach.Local.App;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        DotnetUpdatePC.SelfUpdateWorker.MaybeHandleAndExit(args);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ConfigureApplication();
        // A failed registration is swallowed so the main form still starts.
        try { whereui.LocationDiagnostics.EnsureRegistered(); } catch { }
        try
        {
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            try
            {
                FailureLog.AppendFailure($"Program.Main: {ex.Message}", ex);
            }
            catch { }
        }
    }

    static void ConfigureApplication()
    {
        try
        {
            Application.VisualStyleState = System.Windows.Forms.VisualStyles.VisualStyleState.ClientAndNonClientAreasEnabled;
        }
        catch { }

        try
        {
            // CatchException sends UI-thread exceptions to Application.ThreadException instead of
            // ending the process, and it only takes effect if set before the first window exists.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }
        catch { }
    }
}
