/*
 * Starts the WPF application by setting up logging, then two global exception handlers, then the
 * working directories and the migration step, and chooses the first window only after all of these
 * succeed. A failure in directories or migrations is logged and shown, and the application shuts
 * down with exit code -1 before any window exists. The first window depends on
 * LicenseService.HasLocalLicense: without a local license only the activation window opens and
 * periodic validation is not started. With one, periodic validation starts before the main window
 * opens, and OnExit stops it and logs the exit code.
 */
using System.Windows;
using DorviTra.Services;
using DorviTra.Views;

namespace DorviTra;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Logging is set up first so the handlers below and any startup failure can be written to
        // the log.
        AppDebugLog.Initialize();
        DispatcherUnhandledException += (_, args) =>
        {
            AppDebugLog.Error("Unhandled WPF dispatcher exception.", args.Exception);
            MessageBox.Show($"The form could not be opened.\n\nDetails: {args.Exception.Message}", "Unexpected application error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message
            // instead of letting it terminate.
            args.Handled = true;
        };
        // This handler only logs; exception objects that are not an Exception are ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception error)
            {
                AppDebugLog.Error("Unhandled application exception.", error);
            }
        };

        try
        {
            EnsureDirectories();
            MigrationService.Apply();
        }
        catch (Exception error)
        {
            // No window is open yet, so the dispatcher handler above would keep an invisible process
            // running: a failed start is reported here and ends the application.
            AppDebugLog.Error("Application startup failed.", error);
            MessageBox.Show($"The application could not start.\n\nDetails: {error.Message}", "Startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
            return;
        }
        // base.OnStartup runs only after directories and migrations have succeeded; the failure
        // path returns before reaching it.
        base.OnStartup(e);
        AppDebugLog.Information("Application started.");

        if (!LicenseService.HasLocalLicense())
        {
            AppDebugLog.Information("No local license found; activation window opened.");
            new ActivationWindow().Show();
            return;
        }

        LicenseService.StartPeriodicValidation();
        AppDebugLog.Information("Main window opened after local license validation.");
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This also runs on the activation-only path, where StartPeriodicValidation was never
        // called.
        LicenseService.StopPeriodicValidation();
        AppDebugLog.Information("Application exited. ExitCode=" + e.ApplicationExitCode);
        base.OnExit(e);
    }
}
