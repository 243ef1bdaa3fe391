/*
 * Drives a LauncherController built by a TestSite through four cases: a first install from a
 * downloaded launcher, a first install into a folder that can't be made, a development play run,
 * and a repair while the game runs. Each test owns one TestSite, disposed when it ends. StartAsync
 * comes before ChooseFolder or PrimaryAsync. Each PrimaryAsync call performs the action the view
 * offers at that moment. A game started by a test is killed in a finally block, so no process
 * outlives the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Mineza.Launcher.Tests
{
    public class GameTests
    {
        /// <summary>
        /// Polls every 50 ms until the condition holds or 15 seconds pass. It never throws on
        /// timeout, so a timeout shows up as a failure of the assertion that follows.
        /// </summary>
        static async Task Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(50);
        }

        [Fact]
        public async Task FirstInstallCopiesTheLauncherAndRestartsTheCopy()
        {
            using (var site = new TestSite())
            {
                string launcher = Path.Combine(site.Temp("downloads"), "MinezaSetup.exe");
                File.Copy(Path.Combine(site.ReleaseFolder, "Mineza Launcher.exe"), launcher);
                LauncherController controller = site.Controller(null, launcher);
                await controller.StartAsync();
                Assert.Equal(PrimaryAction.FirstInstall, controller.View.Action);
                string picked = site.Temp("Programs");
                controller.ChooseFolder(picked);
                // ChooseFolder adds a "Mineza" subfolder, so picking .../Programs yields
                // .../Programs/Mineza.
                Assert.Equal(Path.Combine(picked, "Mineza"), controller.View.Folder);

                await controller.PrimaryAsync();
                string installed = Path.Combine(picked, "Mineza", "Mineza Launcher.exe");
                // The installed launcher must be a byte-for-byte copy of the one that ran.
                Assert.Equal(File.ReadAllBytes(launcher), File.ReadAllBytes(installed));
                Assert.True(FirstInstall.IsInstallation(Path.Combine(picked, "Mineza")));
                Assert.False(FirstInstall.IsInstallation(Path.GetDirectoryName(launcher)));
                // The controller does not relaunch itself; it records in Restart which file and
                // arguments to start.
                Assert.Equal(installed, controller.Restart.FileName);
                Assert.Equal("--site " + site.Address.AbsoluteUri.TrimEnd('/') + " --install", controller.Restart.Arguments);
            }
        }

        [Fact]
        public async Task FirstInstallIntoAFolderThatCantBeMadeAsksForAnother()
        {
            using (var site = new TestSite())
            {
                // No install folder and no launcher path: the controller opens in first-install
                // mode without a downloaded copy.
                LauncherController controller = site.Controller(null);
                await controller.StartAsync();
                // A file where the folder should go: the copy fails as on a folder that can't be written.
                string blocked = Path.Combine(site.Temp("picked"), "Mineza");
                // An empty file sits at the exact path where the install folder would be created.
                File.WriteAllText(blocked, "");
                controller.ChooseFolder(blocked);
                await controller.PrimaryAsync();
                Assert.Equal("Mineza can't be installed in " + blocked + ". Choose another folder.", controller.View.Status);
                // A failed install sets nothing to restart and keeps FirstInstall offered, so the
                // user can pick again.
                Assert.Null(controller.Restart);
                Assert.Equal(PrimaryAction.FirstInstall, controller.View.Action);
            }
        }

        [Fact]
        public async Task DevelopmentPlayStartsTheGameAndChecksAgainOnceItCloses()
        {
            using (var site = new TestSite())
            {
                string installDir = site.Temp("install");
                LauncherController controller = site.Controller(installDir, null, "--dev-no-guardian");
                try
                {
                    await controller.StartAsync();
                    await controller.PrimaryAsync(); // installs
                    await controller.PrimaryAsync(); // signs in, then plays
                    Assert.Equal("Development run: Mineza started WITHOUT the Blackbeard Guardian.", controller.View.Status);
                    string run = Path.Combine(installDir, "Game", "game-run.txt");
                    // The game writes what it received to game-run.txt; each value is checked up
                    // to its terminating newline.
                    await Until(() => File.Exists(run));
                    string given = File.ReadAllText(run);
                    Assert.Contains("site=" + site.Address.AbsoluteUri.TrimEnd('/') + "\n", given);
                    Assert.Contains("player=" + site.Server.PlayerName + "\n", given);
                    // Only the presence of a non-empty launch code is checked, not its value.
                    Assert.Matches("launch_code=[^\n]+\n", given);
                    Assert.True(Game.IsRunning(installDir));

                    File.WriteAllText(Path.Combine(installDir, "Game", "close"), "");
                    // Once the game closes, the controller checks again and reports the up-to-date
                    // status.
                    await Until(() => controller.View.Status == "Mineza is up to date.");
                    Assert.Equal("Mineza is up to date.", controller.View.Status);
                    Assert.False(Game.IsRunning(installDir));
                    Assert.Contains("game closed (exit code 0)", File.ReadAllText(site.Data.LogFile));
                }
                finally
                {
                    // A game left running by a failure would never end.
                    using (Process left = Game.FindRunning(installDir)) left?.Kill();
                }
            }
        }

        [Fact]
        public async Task ARunningGameStopsARepair()
        {
            using (var site = new TestSite())
            {
                string installDir = site.Temp("install");
                // Only the game executable is placed in the install folder; no other release files
                // are copied.
                string exe = InstallFolder.GameExePath(installDir);
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy(Path.Combine(site.ReleaseFolder, "Game", "Mineza.exe"), exe);
                LauncherController controller = site.Controller(installDir);
                // The test starts the game itself, so the repair meets a game that the controller
                // did not launch.
                using (Process game = Process.Start(CommandLine.StartInfo(exe, new string[0])))
                {
                    try
                    {
                        // Once it has written this, it runs as Mineza.exe.
                        await Until(() => File.Exists(Path.Combine(installDir, "Game", "game-run.txt")));
                        await controller.RepairAsync();
                        Assert.Equal("Close Mineza first: its files can't be repaired while it runs.", controller.View.Status);
                    }
                    finally
                    {
                        game.Kill();
                        // The wait ensures the process has ended before the using block disposes
                        // the site.
                        game.WaitForExit();
                    }
                }
            }
        }
    }
}
