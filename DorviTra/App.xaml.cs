/*
 * Gates startup on a valid license or an active trial, then prepares the local data folders,
 * diagnostics session and database before showing the main window. When no license is valid,
 * TrialService decides whether the trial still runs; if it has ended, a required LicenseWindow
 * must succeed and a fresh LicenseService check must pass, otherwise the app exits with code 2. A
 * trial user gets a one-minute timer that re-checks license and trial and closes the app once the
 * trial ends. Global handlers log unhandled UI, process and task exceptions through
 * DiagnosticService, and any startup exception ends in an error dialog and exit code -1.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DorviTra.Services;

namespace DorviTra
{
    public partial class App : Application
    {
        /// <summary>
        /// Non-null only while the trial guard runs; it is cleared whenever the guard stops.
        /// </summary>
        private DispatcherTimer? trialGuardTimer;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Explicit shutdown keeps the message boxes and activation dialog shown before
            // MainWindow exists from ending the app when they close.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // These handlers are registered before the try block, so exceptions after startup are
            // also logged.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            try
            {
                AppPaths.EnsureDirectories();

                // The trial is evaluated only when no valid license exists.
                var licenseStatus = LicenseService.Refresh();
                TrialStatus? trialStatus = null;

                if (!licenseStatus.IsValid)
                {
                    var trial = TrialService.Evaluate();
                    if (!trial.IsActive)
                    {
                        MessageBox.Show(
                            "Your 14-day trial of FieldFindings Professional has ended.\n\nTo continue using FieldFindings Professional, purchase a license key. After purchase, enter the license key and purchaser email in the activation window.",
                            "FieldFindings Professional Trial Ended",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        var activation = new LicenseWindow(required: true);
                        var activated = activation.ShowDialog();
                        if (activated != true)
                        {
                            // Exit code 2 marks a trial end without activation; -1 is used for
                            // startup failures.
                            Shutdown(2);
                            return;
                        }

                        // A true dialog result alone is not trusted; the license is read again and
                        // must validate.
                        licenseStatus = LicenseService.Refresh();
                        if (!licenseStatus.IsValid)
                        {
                            Shutdown(2);
                            return;
                        }

                        // Once a license is activated there is no trial state, so neither trial
                        // logging nor the guard applies.
                        trialStatus = null;
                    }
                    else
                    {
                        trialStatus = trial;
                    }
                }

                DiagnosticService.StartSession();
                if (licenseStatus.IsValid)
                {
                    DiagnosticService.Log("LICENSE", $"License validated for {licenseStatus.License?.LicenseId ?? "unknown license"}.");
                }
                else if (trialStatus != null && trialStatus.IsActive)
                {
                    DiagnosticService.Log("TRIAL", $"14-day trial active. First run UTC: {trialStatus.FirstRunUtc:O}; expires UTC: {trialStatus.ExpiresUtc:O}.");
                }

                DatabaseService.Initialize();

                var integrity = DatabaseService.VerifyIntegrity(null);
                // The integrity result must begin with "ok" in any case, such as "ok" or "OK";
                // anything else throws into the catch below.
                if (!integrity.StartsWith("ok", System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The local database did not pass its startup integrity check: " + integrity);
                }
                DiagnosticService.Log("DATABASE", "Startup integrity check passed.");

                var win = new MainWindow();
                MainWindow = win;
                // The shutdown mode switches only after MainWindow is assigned, so closing that
                // window now ends the app.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                win.Show();

                if (!licenseStatus.IsValid && trialStatus != null && trialStatus.IsActive)
                {
                    StartTrialGuard();
                }
            }
            catch (System.Exception ex)
            {
                ShowStartupFailure(ex);
                Shutdown(-1);
            }
        }

        private void StartTrialGuard()
        {
            // Ticks run at Background priority every minute, so an expiry during a session is
            // noticed at the next tick.
            trialGuardTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = System.TimeSpan.FromMinutes(1)
            };

            trialGuardTimer.Tick += TrialGuardTimer_Tick;
            trialGuardTimer.Start();
        }

        private void TrialGuardTimer_Tick(object? sender, System.EventArgs e)
        {
            // A license activated during the session stops the guard for good.
            var licenseStatus = LicenseService.Refresh();
            if (licenseStatus.IsValid)
            {
                trialGuardTimer?.Stop();
                trialGuardTimer = null;
                return;
            }

            var trial = TrialService.Evaluate();
            if (trial.IsActive)
            {
                return;
            }

            trialGuardTimer?.Stop();
            trialGuardTimer = null;

            MainWindow?.Close();

            MessageBox.Show(
                "Your 14-day trial of FieldFindings Professional has ended.\n\nTo continue using FieldFindings Professional, purchase a license key. After purchase, start FieldFindings Professional and enter the license key and purchaser email.",
                "FieldFindings Professional Trial Ended",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Exit code 2 matches the startup path for an ended trial and is logged by OnExit.
            Shutdown(2);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Both normal exits and the Shutdown calls above pass through here with their exit
            // codes.
            DiagnosticService.Log("SESSION", $"Application exited with code {e.ApplicationExitCode}.");
            base.OnExit(e);
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            DiagnosticService.LogException("UNHANDLED_UI_EXCEPTION", args.Exception);
            // WriteStartupError also serves UI errors; the path it returns is shown so the user
            // can find the details.
            var path = DiagnosticService.WriteStartupError(args.Exception);
            var inner = DiagnosticService.GetInnermostException(args.Exception);
            MessageBox.Show($"{inner.Message}\n\nComplete diagnostic details were saved to:\n{path}", "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running instead of terminating.
            args.Handled = true;
        }

        private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs args)
        {
            // ExceptionObject need not be an Exception, so other values are logged as text.
            if (args.ExceptionObject is System.Exception exception)
            {
                DiagnosticService.LogException("UNHANDLED_PROCESS_EXCEPTION", exception);
            }
            else
            {
                DiagnosticService.Log("UNHANDLED_PROCESS_EXCEPTION", System.Convert.ToString(args.ExceptionObject) ?? "Unknown error");
            }
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
        {
            DiagnosticService.LogException("UNOBSERVED_TASK_EXCEPTION", args.Exception);
            // SetObserved keeps the unobserved task exception from escalating after it has been
            // logged.
            args.SetObserved();
        }

        private static void ShowStartupFailure(System.Exception exception)
        {
            DiagnosticService.LogException("STARTUP_FAILURE", exception);
            var path = DiagnosticService.WriteStartupError(exception);
            var inner = DiagnosticService.GetInnermostException(exception);
            // Only the innermost message is shown; the full chain goes to the log and the saved
            // file.
            MessageBox.Show($"The application could not start.\n\n{inner.Message}\n\nComplete diagnostic details were saved to:\n{path}", "Startup error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
