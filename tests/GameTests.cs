using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Mineza.Launcher.Tests
{
    public class GameTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "mineza-game-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        static string StandIn
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-ins", "Mineza.exe"); }
        }

        [Fact]
        public async Task ARunningGameStopsARepair()
        {
            string installDir = Path.Combine(temp, "Mineza");
            string exe = InstallFolder.GameExePath(installDir);
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(StandIn, exe);
            var data = new DataFolder(Path.Combine(temp, "data"));
            var controller = new LauncherController(LauncherOptions.Parse(new string[0]), installDir, exe, data,
                new SiteClient(new Uri(LauncherOptions.DefaultSite)), new Log(data.LogFile), url => { });
            using (Process game = Process.Start(CommandLine.StartInfo(exe, new string[0])))
            {
                try
                {
                    await controller.RepairAsync();
                    Assert.Equal("Close Mineza first: its files can't be repaired while it runs.", controller.View.Status);
                }
                finally
                {
                    game.Kill();
                    game.WaitForExit();
                }
            }
            Assert.False(Game.IsRunning(installDir));
        }
    }
}
