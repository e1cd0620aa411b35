/*
 * The game's start. Main keeps the command line in Args, starts the log, and either renders the
 * trailer (--trailer FOLDER [shots]) and exits, or runs the panel window. Unhandled exceptions are
 * logged and handed to the crash flow. A plain static class, so the logic that reads Args loads
 * without WPF.
 */
using System.Globalization;
using System.Windows;
using BravoTra.Diagnostics;

namespace CaveDive;

internal static class App
{
    /// <summary>The command line, set before anything reads it.</summary>
    public static string[] Args { get; set; } = [];

    [STAThread]
    public static int Main(string[] args)
    {
        Args = args;
        // The drawings build their path data from numbers, and WPF reads path data the invariant
        // way: numbers are formatted with its '.' whatever the user's culture, which keeps the rest.
        var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
        culture.NumberFormat = CultureInfo.InvariantCulture.NumberFormat;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = culture;
        AppLog.Init("CaveDive");
        AppLog.Info($"Cave Dive {UpdateCheck.Running} starting");
        CrashReporter.Service = DiveWindow.ArgAfter("--report-service");
        var trailer = DiveWindow.ArgAfter("--trailer");
        if (trailer != null)
        {
            // The shot names follow the folder, up to the next switch.
            Trailer.Run(trailer, args.SkipWhile(a => a != trailer).Skip(1).TakeWhile(a => !a.StartsWith("--")).ToList());
            return 0;
        }
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashReporter.Crashed((Exception)e.ExceptionObject);
        app.DispatcherUnhandledException += (_, e) => { CrashReporter.Crashed(e.Exception); e.Handled = true; app.Shutdown(1); };
        return app.Run(new DiveWindow());
    }
}
