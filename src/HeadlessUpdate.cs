using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // The launcher's update work, without a window: check the release,
    // replace the launcher or fetch what differs, then confirm the folder
    // matches the release.
    public static class HeadlessUpdate
    {
        public static async Task<HeadlessOutcome> RunAsync(
            Updater updater, bool restartedByUpdate, Log log)
        {
            // A running game would hold its files open, so the update stops here.
            if (Game.IsRunning(updater.InstallDir))
            {
                log.Error("Mineza is running: close it to update");
                return HeadlessOutcome.Failed;
            }
            // Offline, this fails instead of using an older release.
            UpdateCheck check = await updater.CheckAsync(
                allowStaleOnOffline: false).ConfigureAwait(false);
            if (!check.Succeeded)
            {
                log.Error("updates couldn't be checked: "
                    + check.Error.Message);
                return HeadlessOutcome.Failed;
            }
            if (check.Plan == null)
            {
                // Nothing to fetch: up to date only if the game is there.
                return InstallFolder.GameInstalled(updater.InstallDir)
                    ? HeadlessOutcome.UpToDate : HeadlessOutcome.Failed;
            }
            if (check.Plan.Launcher != null)
            {
                // Only once per run: if the replaced copy still differs,
                // replacing it again reaches nothing.
                if (restartedByUpdate)
                    log.Warn("the launcher still differs from the release"
                        + " right after replacing itself; not trying again");
                else
                {
                    // The launcher is replaced before game files; the caller restarts and the new
                    // launcher does the rest.
                    await updater.UpdateLauncherAsync(check.Plan.Launcher)
                        .ConfigureAwait(false);
                    return HeadlessOutcome.Restart;
                }
            }
            if (check.Plan.Fetch.Count > 0)
                await updater.InstallAsync(check.Plan).ConfigureAwait(false);
            // What's at the folder now, judged against the same release.
            UpdatePlan after = updater.Replan(check.Plan.Manifest);
            // Counts as success only if nothing is left to fetch and the game is installed.
            if (after.Fetch.Count > 0 || !after.GameInstalled)
            {
                log.Error("the folder still differs from "
                    + check.Plan.Manifest.Version);
                return HeadlessOutcome.Failed;
            }
            log.Info("up to date: " + check.Plan.Manifest.Version);
            return HeadlessOutcome.UpToDate;
        }
    }
}
