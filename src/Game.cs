using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // Starting, finding and following the game, Game/Mineza.exe.
    public static class Game
    {
        public static bool IsRunning(string installDir)
        {
            using (Process running = FindRunning(installDir))
                return running != null;
        }

        /// <summary>
        /// A running Mineza whose executable is this folder's Game/Mineza.exe, or null; a game
        /// installed in another folder doesn't count.
        /// </summary>
        public static Process FindRunning(string installDir)
        {
            string exe = InstallFolder.GameExePath(installDir);
            Process found = null;
            foreach (Process process in Process.GetProcessesByName("Mineza"))
            {
                if (found == null && IsFile(process, exe)) found = process;
                else process.Dispose();
            }
            return found;
        }

        /// <summary>The development run: the game starts directly and signs in by itself.</summary>
        public static Process Start(string installDir, PlayTicket ticket, Uri site)
        {
            ProcessStartInfo info = CommandLine.StartInfo(InstallFolder.GameExePath(installDir), new string[0]);
            foreach (KeyValuePair<string, string> pair in LaunchEnvironment(ticket, site, false))
                info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        public static Task WaitForExitAsync(Process process)
        {
            var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.EnableRaisingEvents = true;
            process.Exited += delegate { exited.TrySetResult(true); };
            // Checked after subscribing, so an exit just before cannot be missed.
            if (process.HasExited) exited.TrySetResult(true);
            return exited.Task;
        }

        /// <summary>
        /// What the game gets in its environment. The launch code only goes to a development run:
        /// under the guardian the game is signed in through the guardian instead.
        /// </summary>
        public static IDictionary<string, string> LaunchEnvironment(PlayTicket ticket, Uri site, bool guardian)
        {
            var environment = new Dictionary<string, string>
            {
                { "MINEZA_SITE", site.AbsoluteUri.TrimEnd('/') },
                { "MINEZA_PLAYER", ticket.Account.PlayerName },
                { "MINEZA_PLAYER_HANDLE", ticket.Account.Handle },
            };
            if (!guardian) environment.Add("MINEZA_LAUNCH_CODE", ticket.LaunchCode);
            return environment;
        }

        static bool IsFile(Process process, string exe)
        {
            try
            {
                return string.Equals(Path.GetFullPath(process.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception error) when (error is Win32Exception || error is InvalidOperationException)
            {
                // Exited meanwhile, or another user's process that can't be looked into.
                return false;
            }
        }
    }

    // The first start, from outside an installation: the launcher sets up its own folder.
    public static class FirstInstall
    {
        const string LauncherName = "Mineza Launcher.exe";
        // Left beside the installed launcher, so that Program knows it runs from an installation.
        const string Marker = "installation.txt";

        /// <summary>The game's own folder inside the one picked, e.g. Programs gives Programs\Mineza.</summary>
        public static string TargetFor(string folder)
        {
            string full = Path.GetFullPath(folder);
            // Trimmed only to compare, so a drive root like C:\ stays rooted.
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(Path.GetFileName(trimmed), "Mineza", StringComparison.OrdinalIgnoreCase)
                ? trimmed : Path.Combine(full, "Mineza");
        }

        /// <summary>Copies the launcher into folder and makes its shortcuts; answers the copy's path.</summary>
        public static string Run(string launcherExe, string folder, string extraArguments, Log log)
        {
            Directory.CreateDirectory(folder);
            string installed = Path.Combine(folder, LauncherName);
            File.Copy(launcherExe, installed, true);
            File.WriteAllText(Path.Combine(folder, Marker), "Mineza Launcher installation\r\n");
            log.Info("launcher installed in " + folder);

            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), installed, extraArguments, log);
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            // Mono has no Start Menu: the folder comes back empty.
            if (startMenu.Length == 0) log.Warn("no Start Menu shortcut made: this system has no Start Menu");
            else Shortcut(Path.Combine(startMenu, "Programs"), installed, extraArguments, log);
            return installed;
        }

        public static bool IsInstallation(string folder)
        {
            return File.Exists(Path.Combine(folder, Marker));
        }

        // Through Windows Script Host's WScript.Shell, reached by reflection so no interop assembly
        // is needed.
        static void Shortcut(string where, string target, string arguments, Log log)
        {
            object shell = null;
            object link = null;
            try
            {
                Type type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null)
                {
                    log.Warn("no shortcut made in " + where + ": the Windows shell isn't available");
                    return;
                }
                shell = Activator.CreateInstance(type);
                string path = Path.Combine(where, "Mineza.lnk");
                link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Mineza Launcher" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                log.Info("shortcut made: " + path);
            }
            catch (Exception error)
            {
                // A missing shortcut doesn't stop the install.
                log.Warn("no shortcut made in " + where, error);
            }
            finally
            {
                if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
