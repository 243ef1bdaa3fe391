namespace Mineza.Launcher
{
    // What the primary button does next.
    public enum PrimaryAction { Working, FirstInstall, Install, Update, SignIn, Play }

    // What the last ping said; Unknown until the first one answers.
    public enum ServerState { Unknown, Online, Offline }

    // The colour of the status line.
    public enum Tone { Normal, Good, Bad }

    // How a headless update ended.
    public enum HeadlessOutcome { UpToDate, Restart, Failed }

    // How far a download has got, in bytes and in files.
    public sealed class DownloadProgress
    {
        public DownloadProgress(long doneBytes, long totalBytes, int filesDone, int filesTotal)
        {
            DoneBytes = doneBytes;
            TotalBytes = totalBytes;
            FilesDone = filesDone;
            FilesTotal = filesTotal;
        }

        public long DoneBytes { get; }
        public long TotalBytes { get; }
        public int FilesDone { get; }
        public int FilesTotal { get; }

        // An empty download counts as done.
        public double Fraction { get { return TotalBytes <= 0 ? 1 : (double)DoneBytes / TotalBytes; } }
    }
}
