using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // SKELETON: to be written.
    public static class Game
    {
        public static bool IsRunning(string installDir) { throw new NotImplementedException(); }
        public static Process FindRunning(string installDir) { throw new NotImplementedException(); }
        public static Process Start(string installDir, PlayTicket ticket, Uri site) { throw new NotImplementedException(); }
        public static Task WaitForExitAsync(Process process) { throw new NotImplementedException(); }
        public static IDictionary<string, string> LaunchEnvironment(PlayTicket ticket, Uri site, bool guardian) { throw new NotImplementedException(); }
    }

    public static class FirstInstall
    {
        public static string TargetFor(string folder) { throw new NotImplementedException(); }
        public static string Run(string launcherExe, string folder, string extraArguments, Log log) { throw new NotImplementedException(); }
        public static bool IsInstallation(string folder) { throw new NotImplementedException(); }
    }
}
