/*
 * Resolves the launcher's data folder to an absolute path, creates it on construction, and derives
 * each file kept there (log, saved token, hash cache, verified manifest, cover art) by joining the
 * root with a fixed name. InstallFolder maps an install folder to Game\Mineza.exe inside it and
 * reports whether that file exists.
 */
using System;
using System.IO;

namespace Mineza.Launcher
{
    // The launcher's own files, apart from the game: one folder per user.
    public sealed class DataFolder
    {
        public DataFolder(string root)
        {
            // Resolved once against the current directory, so every derived path stays the same
            // even if the working directory changes later.
            Root = Path.GetFullPath(root);
            // Succeeds when the folder already exists, so the file properties can be written
            // without checking first.
            Directory.CreateDirectory(Root);
        }

        public static string DefaultRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mineza Launcher"); }
        }

        public string Root { get; }
        public string LogFile { get { return Path.Combine(Root, "launcher.log"); } }
        public string TokenFile { get { return Path.Combine(Root, "account.dat"); } }
        public string HashCacheFile { get { return Path.Combine(Root, "files.cache"); } }
        // The last files manifest that passed its signature check.
        public string ManifestFile { get { return Path.Combine(Root, "manifest.json"); } }
        public string CoverFile { get { return Path.Combine(Root, "cover.img"); } }
    }

    // Where the game goes, and whether it is there.
    public static class InstallFolder
    {
        public static string DefaultLocation
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"); }
        }

        public static string GameExePath(string folder)
        {
            return Path.Combine(Path.GetFullPath(folder), "Game", "Mineza.exe");
        }

        public static bool GameInstalled(string folder)
        {
            // A null folder answers false instead of reaching GetFullPath.
            return folder != null && File.Exists(GameExePath(folder));
        }
    }
}
