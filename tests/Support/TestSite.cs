using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Mineza.StandIn.Site;

namespace Mineza.Launcher.Tests
{
    // The website stand-in serving a fresh release folder, with a data folder and log, for one test.
    public sealed class TestSite : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps tests that run side by side from sharing folders.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mineza-test-" + Guid.NewGuid().ToString("N"));

        public TestSite()
        {
            // The files are copied from the test assembly's folder; if any is missing, File.Copy
            // throws and construction fails.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ReleaseFolder = Temp("release");
            Directory.CreateDirectory(Path.Combine(ReleaseFolder, "Game"));
            File.Copy(Path.Combine(bin, "stand-ins", "Mineza.exe"), Path.Combine(ReleaseFolder, "Game", "Mineza.exe"));
            File.Copy(Path.Combine(bin, "BlackbeardGuardian.exe"), Path.Combine(ReleaseFolder, "BlackbeardGuardian.exe"));
            File.Copy(LauncherBuild, Path.Combine(ReleaseFolder, "Mineza Launcher.exe"));
            Data = new DataFolder(Path.Combine(root, "data"));
            Log = new Log(Data.LogFile);
            Server = new SiteServer(ReleaseFolder);
            // Address is known only after Start, so every Controller is built against the live
            // server.
            Address = Server.Start();
        }

        public string ReleaseFolder { get; }
        public SiteServer Server { get; }
        public Uri Address { get; }
        public DataFolder Data { get; }
        public Log Log { get; }

        static string LauncherBuild
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mineza Launcher.exe"); }
        }

        public string Temp(string name)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public LauncherController Controller(string installDir, string launcherExe = null, params string[] arguments)
        {
            // The site goes in as a --site argument with its trailing slash trimmed, and extra
            // arguments such as --updated follow it.
            var options = LauncherOptions.Parse(new[] { "--site", Address.AbsoluteUri.TrimEnd('/') }.Concat(arguments).ToList());
            // Without an install folder, the launcher path falls back to the built launcher beside
            // the tests.
            if (launcherExe == null && installDir != null)
            {
                Directory.CreateDirectory(installDir);
                launcherExe = Path.Combine(installDir, "Mineza Launcher.exe");
                // A launcher already there (from an earlier controller or a self-update) stays.
                if (!File.Exists(launcherExe)) { File.Copy(Path.Combine(ReleaseFolder, "Mineza Launcher.exe"), launcherExe); }
            }
            // Each controller gets its own SiteClient but shares this site's data folder and log,
            // which is how the token and the log carry over from one controller to the next.
            return new LauncherController(options, installDir, launcherExe ?? LauncherBuild, Data, new SiteClient(options.Site), Log, Browse);
        }

        // The browser's part of sign-in: open the address and follow the site's redirect to the
        // launcher's loopback callback. Not awaited, like a browser the launcher starts.
        static void Browse(Uri address)
        {
            // A failed request is swallowed so that a callback which has already closed doesn't
            // fault the background task.
            Task.Run(async () =>
            {
                using (var browser = new HttpClient())
                {
                    try { (await browser.GetAsync(address)).Dispose(); }
                    catch (HttpRequestException) { }
                }
            });
        }

        public void Dispose()
        {
            // The server is stopped first; a delete that still fails is ignored, leaving the
            // folder in temp.
            Server.Dispose();
            try { Directory.Delete(root, true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
    }
}
