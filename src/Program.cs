/*
 * Parses the arguments, opens the data folder and its log, and holds a single-instance lock on
 * that folder for the whole run. Bad arguments exit with 2, and a second launcher on the same
 * folder exits with 3. The run then takes one of two paths: a windowless update for
 * --headless-update, or the main form driven by a LauncherController. Either path may leave a
 * restart start-info, which is acted on only after the lock is released. A headless restart waits
 * for the new launcher and returns its exit code, so a calling script sees the final result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Mineza.Launcher.UI;

namespace Mineza.Launcher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            LauncherOptions options;
            try
            {
                options = LauncherOptions.Parse(args);
            }
            catch (ArgumentException error)
            {
                Tell(error.Message);
                return 2;
            }

            var data = new DataFolder(options.DataDir ?? DataFolder.DefaultRoot);
            var log = new Log(data.LogFile);
            string launcherExe = typeof(Program).Assembly.Location;

            // A start flagged as Updated waits up to ten seconds for the lock; any other start
            // gives up at once.
            var instance = SingleInstance.TryAcquire(data, TimeSpan.FromSeconds(options.Updated ? 10 : 0));
            if (instance == null)
            {
                log.Info("another launcher is open for " + data.Root);
                return 3;
            }
            ProcessStartInfo restart;
            int exitCode;
            using (instance)
            {
                log.Info("started: " + CommandLine.Join(options.Arguments));
                if (options.Updated) { SelfUpdate.DeleteOldCopies(launcherExe, log); }

                string launcherFolder = Path.GetDirectoryName(launcherExe);
                // An explicit --install-dir wins. Otherwise the launcher's own folder counts only
                // when the installation marker is there, and null means no installation is known.
                string installDir = options.InstallDir
                    ?? (FirstInstall.IsInstallation(launcherFolder) ? launcherFolder : null);
                var site = new SiteClient(options.Site);

                if (options.HeadlessUpdate)
                {
                    exitCode = Headless(options, installDir, launcherExe, data, site, log, out restart);
                }
                else
                {
                    var controller = new LauncherController(options, installDir, launcherExe, data, site, log, Browser(options));
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm(controller, new Theme(), options.Site, new CoverCache(site, data), log));
                    // This is read only after Application.Run returns, which means after the main
                    // form has closed.
                    restart = controller.Restart;
                    exitCode = 0;
                }
            }
            // The lock is released first, so the new launcher can take the same data folder.
            if (restart == null) { return exitCode; }
            log.Info("restarting: " + restart.FileName + " " + restart.Arguments);
            using (var next = Process.Start(restart))
            {
                // After a windowed run the launcher exits at once and leaves the new one running.
                if (!options.HeadlessUpdate) { return 0; }
                next.WaitForExit();
                return next.ExitCode;
            }
        }

        static int Headless(LauncherOptions options, string installDir, string launcherExe, DataFolder data,
            SiteClient site, Log log, out ProcessStartInfo restart)
        {
            restart = null;
            // Log lines also go to standard output so a headless caller can follow the update.
            log.Echo = Console.Out;
            if (installDir == null)
            {
                log.Error("--headless-update needs an installed launcher or --install-dir");
                return 1;
            }
            HeadlessOutcome outcome;
            try
            {
                var updater = new Updater(site, installDir, launcherExe, data, log);
                // GetAwaiter().GetResult() blocks on the update and rethrows its exception
                // unwrapped. Any exception then counts as Failed.
                outcome = HeadlessUpdate.RunAsync(updater, options.Updated, log).GetAwaiter().GetResult();
            }
            catch (Exception error)
            {
                log.Error("the update failed", error);
                outcome = HeadlessOutcome.Failed;
            }
            if (outcome == HeadlessOutcome.Restart)
            {
                restart = CommandLine.StartInfo(launcherExe, SelfUpdate.RestartArguments(options.Arguments));
            }
            // Restart and every other outcome except Failed give 0, e.g. Restart gives 0 here and
            // the restarted launcher's code later.
            return outcome == HeadlessOutcome.Failed ? 1 : 0;
        }

        // The system's browser, or the program that --sign-in-with names.
        static Action<Uri> Browser(LauncherOptions options)
        {
            if (options.SignInWith != null)
            {
                // Process.Start can return null, hence ?.Dispose. The opened program is not
                // followed further.
                return url => Process.Start(CommandLine.StartInfo(options.SignInWith, new[] { url.AbsoluteUri }))?.Dispose();
            }
            return url => Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }

        // Shown in a box on Windows; on the console as well, for a start from a terminal.
        static void Tell(string message)
        {
            Console.Error.WriteLine(message);
            // Where no message box can be shown, the listed exceptions are swallowed and the
            // console line stands alone.
            try { MessageBox.Show(message, "Mineza Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            catch (Exception e) when (e is InvalidOperationException || e is TypeInitializationException || e is DllNotFoundException) { }
        }
    }
}
