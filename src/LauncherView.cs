/*
 * Holds the launcher window's state as plain properties. Their setters are internal, so only code
 * in this assembly changes them, and the window just reads them. Defaults give a checking state
 * before any result arrives.
 */
namespace Mineza.Launcher
{
    // Everything the launcher window says and enables, as values the
    // window reads rather than behaviour it performs.
    public sealed class LauncherView
    {
        // What the button says for the action the player would take.
        public PrimaryAction Action { get; internal set; }
        /// <summary>
        /// FirstInstall and Install share one label; Working and any other value fall to the
        /// default.
        /// </summary>
        public string ButtonLabel
        {
            get
            {
                switch (Action)
                {
                    case PrimaryAction.FirstInstall:
                    case PrimaryAction.Install: return "INSTALL";
                    case PrimaryAction.Update: return "UPDATE";
                    case PrimaryAction.SignIn: return "SIGN IN TO PLAY";
                    case PrimaryAction.Play: return "PLAY";
                    default: return "WORKING…";
                }
            }
        }

        /// <summary>
        /// Derived from Action with no storage of its own, so it cannot disagree with the button
        /// label.
        /// </summary>
        public bool Busy { get { return Action == PrimaryAction.Working; } }
        public bool CanCancel { get; internal set; }
        public string ButtonNote { get; internal set; } = "";

        public ServerState Server { get; internal set; }
        /// <summary>
        /// Shown until the first server result replaces it.
        /// </summary>
        public string ServerText { get; internal set; } = "CHECKING SERVER…";
        public bool IsFirstInstall { get; internal set; }
        public string Folder { get; internal set; }
        public string PlayerName { get; internal set; }
        public string DownloadText { get; internal set; } = "Checking…";
        public string InstalledText { get; internal set; } = "Checking…";
        public string LatestText { get; internal set; } = "Checking…";
        public string Status { get; internal set; } = "";
        public Tone StatusTone { get; internal set; }
        public double? Progress { get; internal set; }
        /// <summary>
        /// A separate flag from Progress, which is nullable.
        /// </summary>
        public bool Indeterminate { get; internal set; }
        public string ProgressText { get; internal set; }
    }
}
