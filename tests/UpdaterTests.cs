using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mineza.Launcher.Tests
{
    // Installing, updating and repairing the game, and the launcher replacing itself, against the
    // website stand-in.
    public class UpdaterTests : IDisposable
    {
        readonly TestSite site = new TestSite();

        public void Dispose()
        {
            site.Dispose();
        }

        string Released(string path)
        {
            return Path.Combine(site.ReleaseFolder, path);
        }

        string Installed(string folder, string path)
        {
            return Path.Combine(folder, path);
        }

        // Random bytes, so they don't shrink when the site compresses them.
        void AddToRelease(string path, int size, int seed)
        {
            // The seed makes the contents repeatable; writing the same path again with another
            // seed gives a file of the same size with different bytes, which is how an update is
            // staged.
            var bytes = new byte[size];
            new Random(seed).NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(Released(path)));
            File.WriteAllBytes(Released(path), bytes);
        }

        void AssertSameAsRelease(string folder, string path)
        {
            Assert.Equal(File.ReadAllBytes(Released(path)), File.ReadAllBytes(Installed(folder, path)));
        }

        async Task<LauncherController> InstallAsync(string folder)
        {
            // StartAsync finds the folder empty and sets the button to install, so the returned
            // controller has finished an install.
            LauncherController controller = site.Controller(folder);
            await controller.StartAsync();
            await controller.PrimaryAsync();
            return controller;
        }

        [Fact]
        public void InstallFetchesTheReleaseIntoAnEmptyFolder()
        {
            UiThread.Run(async () =>
            {
                AddToRelease("Game/data.pak", 50000, 1);
                string folder = site.Temp("install");
                LauncherController controller = site.Controller(folder);

                await controller.StartAsync();
                Assert.StartsWith("Ready to install Mineza: ", controller.View.Status);
                Assert.Equal(PrimaryAction.Install, controller.View.Action);

                await controller.PrimaryAsync();
                Assert.Equal("Mineza is installed. Sign in to play.", controller.View.Status);
                Assert.Equal(site.Server.Version, controller.View.InstalledText);
                Assert.Equal(site.Server.Version, controller.View.LatestText);
                AssertSameAsRelease(folder, "Game/Mineza.exe");
                AssertSameAsRelease(folder, "Game/data.pak");
                // No .part files may remain, so finished downloads must have been moved into
                // place.
                Assert.Empty(Directory.GetFiles(folder, "*.part", SearchOption.AllDirectories));
            });
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedFile()
        {
            UiThread.Run(async () =>
            {
                AddToRelease("Game/data.pak", 50000, 1);
                AddToRelease("Game/other.pak", 50000, 2);
                string folder = site.Temp("install");
                await InstallAsync(folder);
                // The unchanged file's write time is recorded to show afterwards that the update
                // didn't rewrite it.
                DateTime untouched = File.GetLastWriteTimeUtc(Installed(folder, "Game/other.pak"));

                AddToRelease("Game/data.pak", 50000, 3);
                // data.pak keeps its 50000-byte size with new contents, so only its hash marks it
                // as changed.
                site.Server.Version = "2.0";
                LauncherController controller = site.Controller(folder);
                await controller.StartAsync();
                Assert.StartsWith("Update available: 1 file, ", controller.View.Status);
                Assert.Equal(PrimaryAction.Update, controller.View.Action);

                await controller.PrimaryAsync();
                Assert.Equal("Update complete. Mineza is up to date.", controller.View.Status);
                Assert.Equal("2.0", controller.View.InstalledText);
                AssertSameAsRelease(folder, "Game/data.pak");
                Assert.Equal(untouched, File.GetLastWriteTimeUtc(Installed(folder, "Game/other.pak")));
            });
        }

        [Fact]
        public void RepairRehashesEveryFileAndRestoresTheDamagedOne()
        {
            UiThread.Run(async () =>
            {
                AddToRelease("Game/data.pak", 50000, 1);
                string folder = site.Temp("install");
                LauncherController controller = await InstallAsync(folder);

                // A whole-second write time survives being set again on any file system.
                string damaged = Installed(folder, "Game/data.pak");
                var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(damaged, written);
                // Only the write time differs and the contents still match, so repair must find
                // nothing to fix.
                await controller.RepairAsync();
                Assert.Equal("Every file checked: nothing to repair.", controller.View.Status);

                // Same size and the same write time: only hashing every file again finds it.
                byte[] bytes = File.ReadAllBytes(damaged);
                bytes[0] ^= 1;
                File.WriteAllBytes(damaged, bytes);
                // WriteAllBytes sets the write time to now, so it is set back to the earlier
                // value.
                File.SetLastWriteTimeUtc(damaged, written);
                await controller.RepairAsync();
                Assert.Equal("Repaired 1 file. Mineza is up to date.", controller.View.Status);
                AssertSameAsRelease(folder, "Game/data.pak");
            });
        }

        [Fact]
        public void CancelKeepsFinishedFilesAndInstallThenFetchesTheRest()
        {
            UiThread.Run(async () =>
            {
                // Eight files of 1000000 bytes each make the download long enough for the cancel
                // to land partway through.
                const int count = 8;
                // Served before Game/Mineza.exe, so the game is still missing when the cancel comes.
                for (int i = 0; i < count; i++) { AddToRelease("Game/Data" + i + ".pak", 1000000, i); }
                string folder = site.Temp("install");
                LauncherController controller = site.Controller(folder);
                await controller.StartAsync();
                // Cancels once the download has finished a file.
                controller.Changed += () =>
                {
                    string status = controller.View.Status;
                    // A status that starts with the installing prefix but not with a count of 0
                    // means at least one file has finished; Cancel may then be called again on
                    // later changes.
                    if (status.StartsWith("Installing Mineza… ") && !status.StartsWith("Installing Mineza… 0 ")) { controller.Cancel(); }
                };

                await controller.PrimaryAsync();
                Assert.Equal("Download paused. Files already downloaded are kept.", controller.View.Status);
                // Every release file but the launcher, which is never fetched.
                string[] files = Directory.GetFiles(site.ReleaseFolder, "*", SearchOption.AllDirectories)
                    .Select(f => f.Substring(site.ReleaseFolder.Length + 1)).Where(f => f != "Mineza Launcher.exe").ToArray();
                string[] kept = files.Select(f => Installed(folder, f)).Where(File.Exists).ToArray();
                // At least one file and not all of them must remain, so the cancel came after one
                // file finished and before the last.
                Assert.InRange(kept.Length, 1, files.Length - 1);
                DateTime[] keptWritten = kept.Select(File.GetLastWriteTimeUtc).ToArray();
                Assert.Empty(Directory.GetFiles(folder, "*.part", SearchOption.AllDirectories));

                var resumed = site.Controller(folder);
                await resumed.StartAsync();
                string statuses = "";
                // Statuses are collected only after StartAsync, so they hold just the resumed
                // install's progress.
                resumed.Changed += () => statuses += resumed.View.Status + "\n";
                await resumed.PrimaryAsync();
                Assert.Equal("Mineza is installed. Sign in to play.", resumed.View.Status);
                // The progress must count only the missing files: with 10 release files and 3
                // kept, the count passed is 7, so kept files aren't fetched again.
                Assert.Contains(" of " + Format.Count(files.Length - kept.Length, "file"), statuses);
                // Unchanged write times show that the kept files weren't rewritten.
                Assert.Equal(keptWritten, kept.Select(File.GetLastWriteTimeUtc).ToArray());
            });
        }

        [Fact]
        public void ADamagedDownloadIsRefusedAndNotMovedIntoPlace()
        {
            UiThread.Run(async () =>
            {
                string folder = site.Temp("install");
                site.Server.Damaged.Add("Game/Mineza.exe");
                LauncherController controller = site.Controller(folder);
                await controller.StartAsync();

                await controller.PrimaryAsync();
                Assert.Equal("A file from " + site.Address.Authority + " arrived damaged. Try again later.", controller.View.Status);
                Assert.Equal(Tone.Bad, controller.View.StatusTone);
                // Neither the final file nor its .part file may remain after the refusal.
                Assert.False(File.Exists(Installed(folder, "Game/Mineza.exe")));
                Assert.Empty(Directory.GetFiles(folder, "*.part", SearchOption.AllDirectories));
            });
        }

        [Fact]
        public void AKeptFileThatExistsIsLeftAlone()
        {
            UiThread.Run(async () =>
            {
                AddToRelease("Game/settings.ini", 100, 1);
                site.Server.Keep.Add("Game/settings.ini");
                string folder = site.Temp("install");
                Directory.CreateDirectory(Installed(folder, "Game"));
                File.WriteAllText(Installed(folder, "Game/settings.ini"), "the player's own settings");

                LauncherController controller = await InstallAsync(folder);
                Assert.Equal("Mineza is installed. Sign in to play.", controller.View.Status);
                Assert.Equal("the player's own settings", File.ReadAllText(Installed(folder, "Game/settings.ini")));

                await controller.RepairAsync();
                Assert.Equal("Every file checked: nothing to repair.", controller.View.Status);
            });
        }

        [Fact]
        public void ALauncherThatDiffersReplacesItselfAndRestarts()
        {
            UiThread.Run(async () =>
            {
                string folder = site.Temp("install");
                await InstallAsync(folder);
                string launcher = Installed(folder, "Mineza Launcher.exe");
                // Appending one byte makes the served launcher differ in size and contents from
                // the installed copy.
                using (var release = File.Open(Released("Mineza Launcher.exe"), FileMode.Append)) { release.WriteByte(0); }

                // The installed launcher is passed as the running executable, so the self-update
                // targets that path.
                LauncherController controller = site.Controller(folder, launcher);
                await controller.StartAsync();
                Assert.NotNull(controller.Restart);
                Assert.EndsWith("--updated", controller.Restart.Arguments);
                Assert.Equal(File.ReadAllBytes(Released("Mineza Launcher.exe")), File.ReadAllBytes(launcher));
                // The new bytes are already in place, and the previous launcher is left at
                // OldPath.
                Assert.True(File.Exists(SelfUpdate.OldPath(launcher)));

                // Given --updated, the restarted controller must not ask for another restart and
                // must report the launcher update.
                LauncherController restarted = site.Controller(folder, launcher, "--updated");
                await restarted.StartAsync();
                Assert.Null(restarted.Restart);
                Assert.Equal("Launcher updated. Mineza is up to date.", restarted.View.Status);
            });
        }

        [Fact]
        public void HeadlessUpdateInstallsAndFailsWithoutTheSite()
        {
            // Program.Main returns an int exit code, so this part runs directly without UiThread.
            string folder = site.Temp("install");
            string[] arguments = { "--headless-update", "--install-dir", folder, "--data-dir", site.Temp("headless"),
                "--site", site.Address.AbsoluteUri.TrimEnd('/') };
            // A separate data folder keeps the headless run apart from the site's own data folder.
            Assert.Equal(0, Program.Main(arguments));
            AssertSameAsRelease(folder, "Game/Mineza.exe");
            AssertSameAsRelease(folder, "BlackbeardGuardian.exe");

            // With the server stopped, the same command must exit non-zero, while the interactive
            // controller still lets the player play.
            site.Server.Dispose();
            Assert.NotEqual(0, Program.Main(arguments));
            UiThread.Run(async () =>
            {
                LauncherController controller = site.Controller(folder);
                await controller.StartAsync();
                Assert.Equal("Couldn't reach " + site.Address.Authority + ", so updates weren't checked. You can still play.",
                    controller.View.Status);
            });
        }
    }

    // One thread that runs what is posted to it in order, as the window's thread does: progress
    // reports then reach the controller before the code that follows the awaited work.
    sealed class UiThread : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks wait here until the thread started by Run executes them.
        /// </summary>
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>
        /// Only Post is overridden; Send keeps the base behaviour of calling the callback directly
        /// on the caller's thread.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state)
        {
            // Reports that come after the test has ended are dropped.
            try { queue.Add(() => callback(state)); }
            catch (InvalidOperationException) { }
        }

        public static void Run(Func<Task> body)
        {
            var context = new UiThread();
            Task task = null;
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(context);
                // The body runs on the new thread with this context installed, so its awaits
                // resume through Post onto the queue.
                task = body();
                // When the body's task ends, adding is closed, which ends the loop below once the
                // queued actions have run; the continuation runs on the default scheduler because
                // the queue it closes can't run it.
                task.ContinueWith(done => context.queue.CompleteAdding(), TaskScheduler.Default);
                foreach (Action action in context.queue.GetConsumingEnumerable()) { action(); }
            });
            thread.Start();
            thread.Join();
            // Rethrows the body's exception, assertion failures included, on the test's own thread
            // after the pump has stopped.
            task.GetAwaiter().GetResult();
        }
    }
}
