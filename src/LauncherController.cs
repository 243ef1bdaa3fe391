/*
 * Drives the launcher through first install, update checks, downloads, repair, sign-in, play and
 * sign-out, writing every visible change into View and raising Changed after it. Each user action
 * goes through RunAsync, which runs one operation at a time and marks the view as working. When
 * the operation finishes, SetIdle restores the buttons from the last UpdateCheck and the account.
 * CheckAsync stores its result in lastCheck, which SetIdle, ShowVersions and the install, repair
 * and play paths read back. When an operation sets Restart, its end raises ExitRequested. Game
 * watchers run outside any operation and start a fresh update check once the game exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// The launcher's behaviour, screen by screen.
//
// This class is the whole launcher with its window taken away:
// everything it does and everything it shows go through here.
namespace Mineza.Launcher {
    public sealed class LauncherController {

        /// <summary>
        /// The window reads this single state object; operation code and progress callbacks both
        /// write to it, so listeners should re-read it whenever Changed fires.
        /// </summary>
        public LauncherView View { get; } = new LauncherView();

        /// <summary>Finishes when the current operation has.</summary>
        public Task Running { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Set when a new launcher has to replace this one: start it and
        /// close.
        /// </summary>
        public ProcessStartInfo Restart { get; private set; }

        /// <summary>
        /// True exactly while RunAsync's token source exists; RunCoreAsync clears it in its finally
        /// block, before SetIdle runs.
        /// </summary>
        public bool Busy { get { return this.operation != null; } }
        /// <summary>
        /// Always false without an updater, which is the first-install case where the constructor
        /// received no installation folder.
        /// </summary>
        private bool GameInstalled { get { return this.updater != null && InstallFolder.GameInstalled( this.updater.InstallDir ); } }

        public event Action Changed;
        public event Action GameStarted;
        public event Action GameExited;
        public event Action AttentionNeeded;
        public event Action ExitRequested;

        private readonly LauncherOptions options;
        private readonly String launcherExe;
        private readonly SiteClient site;
        private readonly TokenStore tokens;
        private readonly Updater updater;
        private readonly Log log;
        private readonly Action<Uri> openBrowser;

        private Account account;
        private UpdateCheck lastCheck;

        /// <summary>
        /// Built with a five-second span and fed pairs of elapsed seconds and bytes done by
        /// ShowDownload; clock supplies those seconds, counted from when the controller was
        /// created.
        /// </summary>
        private readonly TransferRate rate = new TransferRate( TimeSpan.FromSeconds( 5 ) );
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private CancellationTokenSource operation;
        /// <summary>
        /// Keeps a second game process from being followed while one already is; only the two watch
        /// methods set and clear it.
        /// </summary>
        private Boolean watchingGame;
        /// <summary>
        /// Starts from the --updated flag, so the first up-to-date result after a self-update can
        /// say the launcher was updated. CheckAsync clears it once it reports a result, except when
        /// it hands over to a launcher restart.
        /// </summary>
        private Boolean announceUpdate;

        /// <param name="installDir">The installation folder, or null on first install.</param>
        public LauncherController( LauncherOptions options, String installDir, String launcherExe, DataFolder data, SiteClient site,
            Log log, Action<Uri> openBrowser ) {
            this.options = options;
            this.launcherExe = launcherExe;
            this.site = site;
            this.log = log;
            this.openBrowser = openBrowser;

            this.tokens = new TokenStore( data.TokenFile );
            if( installDir != null ) {
                // Created only for an existing installation; StartAsync treats a null updater as a
                // first install.
                this.updater = new Updater( site, installDir, launcherExe, data, log );
            }
            this.announceUpdate = options.Updated;
        }

        public async Task StartAsync() {
            // Loaded first, so the player name and SetIdle's later choice between SignIn and Play
            // already reflect a saved account.
            this.account = this.tokens.Load();
            this.View.PlayerName = this.account?.PlayerName;

            // Not awaited: the server ping updates the online state on its own while startup
            // continues with the update check.
            this.RefreshServerAsync();

            if( this.updater == null ) {
                this.View.IsFirstInstall = true;
                // After the non-cancellable size measurement, SetIdle sees IsFirstInstall and
                // offers the FirstInstall button for this default folder.
                this.ChooseFolder( InstallFolder.DefaultLocation );
                await this.RunAsync( false, null, this.MeasureDownloadAsync );
                return;
            }

            this.ShowVersions();

            // A game already running when the launcher opens is followed with started false.
            // GameStarted is not raised for it, but its exit still triggers a new update check.
            Process running = Game.FindRunning( this.updater.InstallDir );
            if( running != null ) {
                this.WatchGameAsync( running, started: false );
            }

            await this.RunAsync( true, "Update check stopped.", cancel => this.CheckAsync( false, cancel ) );
            // The copied launcher from a first install is started with --install, so it moves
            // straight on to the download when the check leaves Install or Update as the action. A
            // pending Restart from a self-update takes precedence.
            if( this.options.Install && this.Restart == null
                    && ( this.View.Action == PrimaryAction.Install || this.View.Action == PrimaryAction.Update ) ) {
                await this.PrimaryAsync();
            }
        }

        public Task PrimaryAsync() {
            // Follows the button SetIdle last chose; for Working or any other action it returns
            // the current Running task instead of starting something.
            switch( this.View.Action ) {
                case PrimaryAction.FirstInstall:
                    return this.RunAsync( false, null, this.InstallLauncherAsync );
                case PrimaryAction.Install:
                case PrimaryAction.Update:
                    return this.RunAsync( true, "Download paused. Files already downloaded are kept.", this.InstallGameAsync );
                case PrimaryAction.SignIn:
                    return this.RunAsync( true, "Sign-in cancelled.", this.SignInAsync );
                case PrimaryAction.Play:
                    return this.RunAsync( true, "Stopped before starting the game.", this.PlayAsync );
                default:
                    return this.Running;
            }
        }

        public Task RepairAsync() {
            // Repair needs an installation folder; without an updater it does nothing and returns
            // a completed task.
            return this.updater == null ? Task.CompletedTask : this.RunAsync( true, "Repair stopped. Files already repaired are kept.", this.RepairCoreAsync );
        }

        public Task SignOutAsync() {
            return this.account == null ? Task.CompletedTask : this.RunAsync( false, null, this.SignOutCoreAsync );
        }

        public void Cancel() {
            this.operation?.Cancel();
        }

        public void ChooseFolder( String folder ) {
            // Once an operation is running, a folder that is already shown can't be replaced,
            // though a first folder can still be set. The chosen folder goes through
            // FirstInstall.TargetFor before it is shown.
            if( this.Busy && this.View.Folder != null ) {
                return;
            }
            this.View.Folder = FirstInstall.TargetFor( folder );
            this.Changed?.Invoke();
        }

        /// <summary>Asks the site whether it is online.</summary>
        public async Task RefreshServerAsync() {
            // Only SiteException and FormatException count as offline. Any other exception ends up
            // on the returned task, and the startup and watcher calls don't await that task.
            try {
                await this.site.PingAsync( CancellationToken.None );
                this.View.Server = ServerState.Online;
                this.View.ServerText = "SERVER ONLINE";
            } catch( Exception error ) when( error is SiteException || error is FormatException ) {
                // Logs only on a change into Offline, so repeated failed pings don't fill the log.
                if( this.View.Server != ServerState.Offline ) {
                    this.log.Info( "server status: " + error.Message );
                }
                this.View.Server = ServerState.Offline;
                this.View.ServerText = "SERVER OFFLINE";
            }
            this.Changed?.Invoke();
        }

        private Task RunAsync( Boolean cancellable, String cancelledStatus, Func<CancellationToken, Task> body ) {
            // A call while Busy returns the running task, so a double click joins the current
            // operation instead of starting a second one. The view switches to Working and Changed
            // fires before the body starts.
            if( this.Busy ) {
                return this.Running;
            }
            this.operation = new CancellationTokenSource();
            this.View.Action = PrimaryAction.Working;
            this.View.ButtonNote = "";
            this.View.CanCancel = cancellable;
            this.View.Indeterminate = true;
            this.Changed?.Invoke();
            // If the body finishes without awaiting, as InstallLauncherAsync does, RunCoreAsync
            // has already run its finally block by the time this assignment happens, so Running is
            // a completed task.
            return this.Running = this.RunCoreAsync( this.operation, cancelledStatus, body );
        }

        private async Task RunCoreAsync( CancellationTokenSource cancel, String cancelledStatus, Func<CancellationToken, Task> body ) {
            try {
                await body( cancel.Token );
            } catch( OperationCanceledException ) when( cancel.IsCancellationRequested ) {
                this.log.Info( "cancelled" );
                this.SetStatus( cancelledStatus ?? "Stopped." );
            } catch( Exception error ) {
                this.log.Error( "operation failed", error );
                this.SetStatus( this.Describe( error ), Tone.Bad );
            } finally {
                // Clearing operation before SetIdle makes Busy false, so late check progress
                // reports are ignored. A Restart set by a first install or a self-update then asks
                // the host to exit.
                this.operation = null;
                cancel.Dispose();
                this.SetIdle();
                if( this.Restart != null ) {
                    this.ExitRequested?.Invoke();
                }
            }
        }

        /// <summary>
        /// Used only on first install. Sizes are summed over every manifest file: with GzSize 40
        /// and 60 and Size 100 and 150, it shows 100 to download and 250 installed, each through
        /// Format.Bytes. If the site fails, the size shows Unknown but the folder can still be
        /// chosen.
        /// </summary>
        private async Task MeasureDownloadAsync( CancellationToken cancel ) {
            this.SetStatus( "Choose where to install Mineza, then press Install." );
            try {
                LatestRelease latest = await this.site.GetLatestAsync( cancel );
                if( latest.Manifest == null ) {
                    this.View.DownloadText = "Not available yet";
                    this.SetStatus( "The launcher can't install Mineza yet: for now, download the game from the website.", Tone.Bad );
                    return;
                }
                FilesManifest manifest = await this.site.GetManifestAsync( latest.Manifest, cancel );
                this.View.DownloadText = Format.Bytes( manifest.Files.Sum( f => f.GzSize ) )
                    + " (" + Format.Bytes( manifest.Files.Sum( f => f.Size ) ) + " installed)";
            } catch( Exception error ) when( error is SiteException || error is FormatException ) {
                this.log.Warn( "download size unknown", error );
                this.View.DownloadText = "Unknown";
                this.SetStatus( this.Describe( error ) + " You can still choose the folder.", Tone.Bad );
            }
        }

        /// <summary>First install: copies the launcher and starts the second process, which downloads the game.</summary>
        private Task InstallLauncherAsync( CancellationToken cancel ) {
            this.SetStatus( "Setting up the Mineza folder…" );

            // Carry the site into the new installation: it's the same
            // website the launcher came from.
            String extra = this.options.SiteGiven ? CommandLine.Join( new[] { LauncherOptions.SiteFlag, this.site.Site.AbsoluteUri.TrimEnd( '/' ) } ) : "";
            try {
                String installedExe = FirstInstall.Run( this.launcherExe, this.View.Folder, extra, this.log );
                // Restart reuses this process's original arguments plus --install, so the copied
                // launcher starts the game download by itself (see StartAsync); ExitRequested
                // follows when RunCoreAsync ends.
                this.Restart = CommandLine.StartInfo( installedExe, this.options.Arguments.Concat( new[] { LauncherOptions.InstallFlag } ) );
                this.SetStatus( "Starting the download…" );
            } catch( Exception error ) when( error is IOException || error is UnauthorizedAccessException ) {
                this.log.Error( "can't install into " + this.View.Folder, error );
                this.SetStatus( "Mineza can't be installed in " + this.View.Folder + ". Choose another folder.", Tone.Bad );
            }
            return Task.CompletedTask;
        }

        /// <summary>Asks the site what the latest release is, and what has to change on this computer.</summary>
        private async Task CheckAsync( Boolean rehashAll, CancellationToken cancel ) {
            // rehashAll is true only when called from repair.
            String checking = rehashAll ? "Checking every file" : "Checking files";
            this.SetStatus( rehashAll ? "Checking every file…" : "Checking for updates…" );

            // The Busy test drops reports that arrive after the operation ended. Each accepted
            // report replaces the spinner with the floored percentage in the button note and the
            // status.
            var progress = new Progress<Double>( fraction => {
                if( !this.Busy ) {
                    return;
                }
                this.View.Indeterminate = false;
                this.View.Progress = fraction;
                this.View.ButtonNote = Percent( fraction );
                this.View.Status = checking + "… " + Percent( fraction );
                this.Changed?.Invoke();
            } );

            // Stored before any status is set, so SetIdle and ShowVersions see this check even if
            // a later step throws.
            this.lastCheck = await this.updater.CheckAsync( rehashAll, progress, cancel );

            this.View.Progress = null;
            this.View.Indeterminate = true;
            this.ShowVersions();

            UpdatePlan plan = this.lastCheck.Plan;
            String skipped = this.GameInstalled ? " You can still play." : "";
            if( !this.lastCheck.Succeeded ) {
                this.SetStatus(
                    this.lastCheck.Error is SiteUnreachableException
                        ? "Couldn't reach " + this.site.Host + ", so updates weren't checked." + skipped
                        : this.site.Host + " sent update information the launcher can't read, so updates weren't checked." + skipped,
                    Tone.Bad );
                this.announceUpdate = false;
                return;
            }
            if( plan == null ) {
                this.SetStatus( this.GameInstalled
                    ? "No launcher updates are published yet. You can play the installed game."
                    : "The launcher can't install Mineza yet: for now, download the game from the website.",
                    Tone.Normal );
                this.announceUpdate = false;
                return;
            }

            // The launcher's own update waits until the game has closed.
            if( plan.Launcher != null ) {
                // True means the new launcher is in place and Restart is set, so no game status is
                // shown. False means the game is running or a retry was refused, and the normal
                // game status follows.
                if( await this.UpdateLauncherAsync( plan.Launcher, cancel ) ) {
                    return;
                }
            }
            if( !plan.GameInstalled ) {
                this.SetStatus( "Ready to install Mineza: " + Format.Bytes( plan.DownloadBytes ) + " to download." );
            } else if( plan.NeedsUpdate ) {
                this.SetStatus( "Update available: " + Format.Count( plan.Fetch.Count, "file" ) + ", " + Format.Bytes( plan.DownloadBytes ) + " to download." );
            } else {
                this.SetStatus( ( this.announceUpdate ? "Launcher updated. " : "" ) + "Mineza is up to date.", Tone.Good );
            }
            this.announceUpdate = false;
        }

        /// <summary>Replaces the launcher itself and restarts.</summary>
        private async Task<Boolean> UpdateLauncherAsync( ManifestFile launcher, CancellationToken cancel ) {
            // A process started with --updated that still differs from the release refuses a
            // second self-update, so the launcher can't restart in a loop.
            if( this.options.Updated ) {
                this.log.Warn( "the launcher still differs from the release right after replacing itself; not trying again" );
                return false;
            }
            // The deferred update is picked up by the check each watcher runs after the game
            // exits.
            if( Game.IsRunning( this.updater.InstallDir ) ) {
                this.log.Info( "the launcher update waits until the game closes" );
                return false;
            }

            this.SetStatus( "Updating the launcher…" );
            await this.updater.UpdateLauncherAsync( launcher, cancel );
            this.Restart = CommandLine.StartInfo( this.launcherExe, SelfUpdate.RestartArguments( this.options.Arguments ) );
            this.SetStatus( "Restarting the launcher…" );
            return true;
        }

        private async Task InstallGameAsync( CancellationToken cancel ) {
            if( Game.IsRunning( this.updater.InstallDir ) ) {
                this.SetStatus( "Close Mineza first: its files can't be updated while it runs.", Tone.Bad );
                return;
            }

            // A fresh check makes the plan current and may hand over to a launcher restart, which
            // the next test honours before any download.
            await this.CheckAsync( false, cancel );
            UpdatePlan plan = this.lastCheck.Plan;
            if( this.Restart != null || plan == null || plan.Fetch.Count == 0 ) {
                return;
            }

            // Captured before DownloadAsync replaces lastCheck, so the final message still knows
            // whether this was a first install.
            Boolean installing = !plan.GameInstalled;
            await this.DownloadAsync( plan, cancel );
            this.SetStatus( installing ? "Mineza is installed. " + ( this.account == null ? "Sign in to play." : "Ready to play." ) : "Update complete. Mineza is up to date.", Tone.Good );
        }

        private async Task RepairCoreAsync( CancellationToken cancel ) {
            if( Game.IsRunning( this.updater.InstallDir ) ) {
                this.SetStatus( "Close Mineza first: its files can't be repaired while it runs.", Tone.Bad );
                return;
            }

            // Repair rehashes every file rather than relying on the quicker check.
            await this.CheckAsync( true, cancel );
            UpdatePlan plan = this.lastCheck.Plan;
            if( this.Restart != null || plan == null ) {
                return;
            }
            if( plan.Fetch.Count == 0 ) {
                this.SetStatus( "Every file checked: nothing to repair.", Tone.Good );
                return;
            }

            // Taken before DownloadAsync replaces lastCheck with a new comparison.
            Int32 count = plan.Fetch.Count;
            await this.DownloadAsync( plan, cancel );
            this.SetStatus( "Repaired " + Format.Count( count, "file" ) + ". Mineza is up to date.", Tone.Good );
        }

        private async Task DownloadAsync( UpdatePlan plan, CancellationToken cancel ) {
            String verb = plan.GameInstalled ? "Updating" : "Installing";
            Boolean downloading = true;

            // Resetting the rate makes the speed reflect only this download.
            this.rate.Reset();
            this.View.Indeterminate = false;
            // Shows a zero frame straight away, such as 0 bytes of the plan's total and 0 of N
            // files, before the first progress report arrives.
            this.ShowDownload( new DownloadProgress( 0, plan.DownloadBytes, 0, plan.Fetch.Count ), verb );
            try {
                await this.updater.InstallAsync(
                    plan,
                    new Progress<DownloadProgress>( p => { if( downloading ) { this.ShowDownload( p, verb ); } } ),
                    cancel );
            } finally {
                // Cleared first, so a progress report still queued can't overwrite the view once
                // the download has ended.
                downloading = false;
                try {
                    // Compared from the manifest as it now stands, so a file
                    // that failed its checks counts as outdated again instead
                    // of being reported as installed.
                    LatestRelease latest = this.lastCheck.Latest;
                    // Runs on a worker thread whether the download finished, failed or was
                    // cancelled, so lastCheck and the version texts follow what is actually on
                    // disk.
                    UpdatePlan now = await Task.Run( () => this.updater.Replan( plan.Manifest ) );
                    this.lastCheck = new UpdateCheck( latest, now, null );
                    this.ShowVersions();
                } catch( Exception error ) when( error is IOException || error is UnauthorizedAccessException ) {
                    this.log.Warn( "files not compared after the download", error );
                }
            }
        }

        private void ShowDownload( DownloadProgress progress, String verb ) {
            // The rate receives cumulative bytes against seconds since the controller was created.
            this.rate.Add( this.clock.Elapsed.TotalSeconds, progress.DoneBytes );
            this.View.Progress = progress.Fraction;
            this.View.ButtonNote = Percent( progress.Fraction );
            this.View.ProgressText = Format.Progress( progress.DoneBytes, progress.TotalBytes ) + " · " + Format.Speed( this.rate.BytesPerSecond );
            // {1:N0} groups digits, so 1234 files done appears as 1,234 under an English culture.
            this.View.Status = String.Format( "{0} Mineza… {1:N0} of {2}", verb, progress.FilesDone, Format.Count( progress.FilesTotal, "file" ) );
            this.Changed?.Invoke();
        }

        private async Task SignInAsync( CancellationToken cancel ) {
            this.SetStatus( "Sign in with your Belralor ID in the browser. Waiting for it…" );
            try {
                // The flow opens the browser through openBrowser and waits under the operation's
                // token; a returned account is saved to disk, then kept in memory.
                this.SaveAccount( await new SignInFlow( this.site ).RunAsync( this.openBrowser, cancel ) );
            } catch( SignInFailedException error ) {
                this.log.Warn( error.Message );
                this.SetStatus( error.Message + " Try again.", Tone.Bad );
                return;
            } catch( SignInRejectedException error ) {
                this.log.Warn( error.Message );
                this.SetStatus( "Sign-in failed (" + error.Error + "). Try again.", Tone.Bad );
                return;
            } finally {
                // Raised on success, failure and cancellation alike.
                this.AttentionNeeded?.Invoke();
            }

            this.log.Info( "signed in as " + this.account.PlayerName );
            this.SetStatus( "Signed in as " + this.account.PlayerName + ".", Tone.Good );
            // Goes straight on to play within the same operation and token.
            if( this.GameInstalled ) {
                await this.PlayAsync( cancel );
            }
        }

        private async Task PlayAsync( CancellationToken cancel ) {
            if( Game.IsRunning( this.updater.InstallDir ) ) {
                this.SetStatus( "Mineza is already running." );
                return;
            }

            await this.CheckAsync( false, cancel );
            if( this.Restart != null ) {
                return;
            }
            UpdatePlan plan = this.lastCheck.Plan;
            // Play refuses to start unless a check succeeded and produced a plan, even when the
            // game is installed.
            if( !this.lastCheck.Succeeded || plan == null ) {
                this.SetStatus( "A signed release check is required before protected play. Check your connection and try again.", Tone.Bad );
                return;
            }
            // An installed but outdated game is brought up to date before it starts.
            if( plan != null && plan.GameInstalled && plan.Fetch.Count > 0 ) {
                await this.DownloadAsync( plan, cancel );
            }
            // When the game isn't installed, no download happened above; returning leaves SetIdle
            // to offer Install.
            if( !this.GameInstalled ) {
                return;
            }
            if( this.account == null ) {
                this.SetStatus( "Sign in to play." );
                return;
            }

            this.SetStatus( "Starting Mineza as " + this.account.PlayerName + "…" );
            PlayTicket ticket;
            // A new binding is created for each launch and sent with the token.
            LaunchBinding binding = LaunchBinding.Create();
            try {
                ticket = await this.site.PlayAsync( this.account.Token, binding, cancel, this.options.DevNoGuardian );
            } catch( InvalidTokenException ) {
                // Signed in somewhere else, signed out, revoked: start over.
                this.log.Info( "the launcher token was refused: signed out" );
                this.ForgetAccount();
                this.SetStatus( "Your sign-in has expired. Sign in again to play.", Tone.Bad );
                return;
            }

            // The token may have been rotated by the server: keep the new one.
            this.SaveAccount( ticket.Account );
            this.log.Info( $"launch code issued for {ticket.Account.Handle}, valid {ticket.ExpiresInSeconds} s" );

            // Parse accepts --dev-no-guardian only with a loopback site.
            if( this.options.DevNoGuardian ) {
                this.log.Warn( "--dev-no-guardian: starting the game host directly, without the Blackbeard Guardian" );
                Process game = Game.Start( this.updater.InstallDir, ticket, this.site.Site );
                this.SetStatus( "Development run: Mineza started WITHOUT the Blackbeard Guardian.", Tone.Bad );
                // Not awaited: the watcher carries on after the operation ends, and the buttons
                // return to idle while the game runs.
                this.WatchGameAsync( game, started: true );
                return;
            }

            // The guarded start receives the manifest from the plan that was just checked.
            GuardianLaunch launch = GuardianProtocol.Start( this.updater.InstallDir, plan.Manifest, ticket, this.site.Site );
            this.log.Info( $"protected game started (process {launch.GamePid})" );
            this.SetStatus( "Mineza is protected by BBSS and signs you in by itself.", Tone.Good );
            this.WatchProtectedGameAsync( launch );
        }

        /// <summary>
        /// The using block disposes launch even when a game is already being followed, in which
        /// case this one isn't supervised.
        /// </summary>
        private async Task WatchProtectedGameAsync( GuardianLaunch launch ) {
            using( launch ) {
                if( this.watchingGame ) {
                    return;
                }
                this.watchingGame = true;
                try {
                    this.GameStarted?.Invoke();
                    // Supervise blocks, so it runs on a worker thread; its result only chooses the
                    // log line.
                    Boolean closed = await Task.Run( () => launch.Supervise() );
                    this.log.Info( closed ? "protected game session closed" : "protected game session ended fail-closed" );
                } finally {
                    this.watchingGame = false;
                }
            }

            // After the exit come GameExited, an unawaited ping and an update check, which is also
            // where a launcher update deferred during play gets applied. If another operation is
            // running, RunAsync just returns it.
            this.GameExited?.Invoke();
            this.RefreshServerAsync();
            await this.RunAsync( true, "Update check stopped.", cancel => this.CheckAsync( false, cancel ) );
        }

        private async Task WatchGameAsync( Process game, Boolean started ) {
            using( game ) {
                if( this.watchingGame ) {
                    return; // A game is being followed already.
                }
                this.watchingGame = true;
                try {
                    if( started ) {
                        this.GameStarted?.Invoke();
                    }
                    await Game.WaitForExitAsync( game );
                    // The exit code is logged only for a game this launcher started.
                    this.log.Info( started ? $"game closed (exit code {game.ExitCode})" : "game closed" );
                } catch( Exception error ) when( error is InvalidOperationException || error is System.ComponentModel.Win32Exception ) {
                    this.log.Warn( "can't follow the game", error );
                    return;
                } finally {
                    this.watchingGame = false;
                }
            }

            this.GameExited?.Invoke();
            this.RefreshServerAsync();
            await this.RunAsync( true, "Update check stopped.", cancel => this.CheckAsync( false, cancel ) );
        }

        private async Task SignOutCoreAsync( CancellationToken cancel ) {
            this.SetStatus( "Signing out…" );
            try {
                // Only a SiteException is swallowed; any other exception skips ForgetAccount and
                // keeps the saved token.
                await this.site.SignOutAsync( this.account.Token, cancel );
            } catch( SiteException error ) {
                // The token is forgotten locally whatever the server said.
                this.log.Warn( "the sign-out call failed; the token is forgotten anyway", error );
            }
            this.ForgetAccount();
            this.log.Info( "signed out" );
            this.SetStatus( "Signed out." );
        }

        private void SaveAccount( Account signedIn ) {
            // Saved to disk first; if Save throws, the in-memory account is unchanged.
            this.tokens.Save( signedIn );
            this.account = signedIn;
        }

        private void ForgetAccount() {
            // Deleted from disk first; if Delete throws, the account stays signed in in memory.
            this.tokens.Delete();
            this.account = null;
        }

        /// <summary>Puts the buttons back for the current state.</summary>
        private void SetIdle() {
            this.View.CanCancel = false;
            this.View.Indeterminate = false;
            this.View.Progress = null;
            this.View.ProgressText = null;
            this.View.PlayerName = this.account?.PlayerName;

            UpdatePlan plan = this.lastCheck?.Plan;
            // Checked in order: first install, not installed, update needed, not signed in, then
            // play. An installed, outdated game with no account therefore shows Update, and SignIn
            // appears only once it is up to date.
            if( this.View.IsFirstInstall ) {
                this.View.Action = PrimaryAction.FirstInstall;
                this.View.ButtonNote = "Desktop and Start Menu shortcuts";
            } else if( !this.GameInstalled ) {
                this.View.Action = PrimaryAction.Install;
                this.View.ButtonNote = plan != null ? Format.Bytes( plan.DownloadBytes ) + " download" : "";
            } else if( plan != null && plan.NeedsUpdate ) {
                this.View.Action = PrimaryAction.Update;
                this.View.ButtonNote = Format.Count( plan.Fetch.Count, "file" ) + " · " + Format.Bytes( plan.DownloadBytes );
            } else if( this.account == null ) {
                this.View.Action = PrimaryAction.SignIn;
                this.View.ButtonNote = "with your Belralor ID";
            } else {
                this.View.Action = PrimaryAction.Play;
                this.View.ButtonNote = "as " + this.account.PlayerName;
            }
            this.Changed?.Invoke();
        }

        private void ShowVersions() {
            this.View.InstalledText = this.GameInstalled ? ( this.updater.InstalledVersion ?? "Unknown" ) : "Not installed";
            // Shows "Checking…" before any check, and "Couldn't check" when a check exists but has
            // no latest release.
            this.View.LatestText = this.lastCheck != null ? ( this.lastCheck.Latest?.Version ?? "Couldn't check" ) : "Checking…";
        }

        private void SetStatus( String text, Tone tone = Tone.Normal ) {
            this.View.Status = text;
            this.View.StatusTone = tone;
            this.Changed?.Invoke();
        }

        private static String Percent( Double fraction ) {
            // Floors instead of rounding: 0.999 shows 99%, so 100% appears only when the fraction
            // reaches 1.
            return String.Format( "{0:0}%", Math.Floor( fraction * 100 ) );
        }

        private String Describe( Exception error ) {
            switch( error ) {
                case NotEnoughSpaceException _:
                    return error.Message;
                case SignInClosedException _:
                    return "Sign-in is closed on the server right now. Try again later.";
                case SiteUnreachableException _:
                    return "Couldn't reach " + this.site.Host + ". Check your connection and try again.";
                case DownloadInterruptedException _:
                    return "The download from " + this.site.Host + " kept breaking off. Try again.";
                case DamagedDownloadException _:
                    return "A file from " + this.site.Host + " arrived damaged. Try again later.";
                // Cases match from top to bottom, so this 404 case must stay above the general
                // SiteException one.
                case SiteException site when site.Status == 404:
                    return "A file is missing on " + this.site.Host + ". Try again later.";
                case SiteException _:
                    return this.site.Host + " had a problem. Try again later.";
                case FormatException _:
                    return this.site.Host + " answered something the launcher can't read. Try again later.";
                case UnauthorizedAccessException _:
                    return "Windows refused access to a file. Close Mineza and try again, or choose another folder.";
                case IOException io:
                    // The low 16 bits of HResult hold the Windows error code; 112 and 39 are the
                    // two codes treated here as a full disk.
                    return ( io.HResult & 0xFFFF ) == 112 || ( io.HResult & 0xFFFF ) == 39
                        ? "The disk is full."
                        : "A game file couldn't be read or written. Close Mineza and try again.";
                case System.ComponentModel.Win32Exception _:
                    return "Windows couldn't start the game. The details are in launcher.log.";
                default:
                    return "Something went wrong. The details are in launcher.log.";
            }
        }
    }
}
