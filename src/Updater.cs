using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // SKELETON: to be written.
    public sealed class Updater
    {
        public Updater(SiteClient site, string installDir, string launcherExe, DataFolder data, Log log) { InstallDir = installDir; }
        public string InstallDir { get; }
        public string InstalledVersion { get { throw new NotImplementedException(); } }
        public Task<UpdateCheck> CheckAsync(bool rehashAll = false, IProgress<double> progress = null, CancellationToken cancel = default(CancellationToken), bool allowStaleOnOffline = true) { throw new NotImplementedException(); }
        public UpdatePlan Replan(FilesManifest manifest) { throw new NotImplementedException(); }
        public Task InstallAsync(UpdatePlan plan, IProgress<DownloadProgress> progress = null, CancellationToken cancel = default(CancellationToken)) { throw new NotImplementedException(); }
        public Task UpdateLauncherAsync(ManifestFile launcher, CancellationToken cancel = default(CancellationToken)) { throw new NotImplementedException(); }
    }

    public sealed class UpdateCheck
    {
        public UpdateCheck(LatestRelease latest, UpdatePlan plan, Exception error) { Latest = latest; Plan = plan; Error = error; }
        public LatestRelease Latest { get; }
        public UpdatePlan Plan { get; }
        public Exception Error { get; }
        public bool Succeeded { get { return Error == null; } }
    }

    public sealed class UpdatePlan
    {
        public FilesManifest Manifest { get; }
        public ManifestFile Launcher { get; }
        public IReadOnlyList<ManifestFile> Fetch { get; }
        public bool GameInstalled { get; }
        public bool NeedsUpdate { get; }
        public long DownloadBytes { get; }
    }
}
