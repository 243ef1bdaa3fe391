using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // Compares the install folder with the site's signed release and fetches what differs.
    public sealed class Updater
    {
        // The launcher's own entry in the release; it is replaced by UpdateLauncherAsync, never fetched.
        const string LauncherPath = "Mineza Launcher.exe";
        // Tries of one file before a transfer that keeps breaking off is given up.
        const int Attempts = 3;

        readonly SiteClient site;
        readonly string launcherExe;
        readonly DataFolder data;
        readonly Log log;
        readonly HashCache cache;

        public Updater(SiteClient site, string installDir, string launcherExe, DataFolder data, Log log)
        {
            this.site = site;
            this.launcherExe = launcherExe;
            this.data = data;
            this.log = log;
            InstallDir = installDir;
            cache = HashCache.Load(data.HashCacheFile, installDir);
        }

        public string InstallDir { get; }

        // The release the folder last matched in full, or null.
        public string InstalledVersion { get { return cache.InstalledVersion; } }

        public async Task<UpdateCheck> CheckAsync(bool rehashAll = false, IProgress<double> progress = null,
            CancellationToken cancel = default(CancellationToken), bool allowStaleOnOffline = true)
        {
            LatestRelease latest;
            FilesManifest manifest;
            try
            {
                latest = await site.GetLatestAsync(cancel).ConfigureAwait(false);
                if (latest.Manifest == null) { return new UpdateCheck(latest, null, null); }
                string json = await site.GetManifestJsonAsync(latest.Manifest, cancel).ConfigureAwait(false);
                manifest = FilesManifest.Parse(json);
                // Kept for the checks that can't reach the site.
                FileOps.WriteAllBytes(data.ManifestFile, new UTF8Encoding(false).GetBytes(json));
            }
            catch (Exception error) when (error is SiteException || error is FormatException)
            {
                log.Warn("updates not checked: " + error.Message);
                FilesManifest stale = allowStaleOnOffline ? LastManifest() : null;
                UpdatePlan plan = stale == null ? null
                    : await Task.Run(() => Compare(stale, rehashAll, progress, cancel), cancel).ConfigureAwait(false);
                return new UpdateCheck(null, plan, error);
            }
            UpdatePlan fresh = await Task.Run(() => Compare(manifest, rehashAll, progress, cancel), cancel).ConfigureAwait(false);
            log.Info("release " + manifest.Version + ": " + Format.Count(fresh.Fetch.Count, "file") + " to fetch"
                + (fresh.Launcher != null ? ", the launcher differs" : ""));
            return new UpdateCheck(latest, fresh, null);
        }

        public UpdatePlan Replan(FilesManifest manifest)
        {
            return Compare(manifest, false, null, CancellationToken.None);
        }

        public async Task InstallAsync(UpdatePlan plan, IProgress<DownloadProgress> progress = null,
            CancellationToken cancel = default(CancellationToken))
        {
            Directory.CreateDirectory(InstallDir);
            CheckFreeSpace(plan.Fetch);

            long total = plan.DownloadBytes;
            long done = 0;
            int filesDone = 0;
            // Reports within a file are spaced out; each finished file is always reported.
            var sinceReport = Stopwatch.StartNew();
            try
            {
                foreach (ManifestFile file in plan.Fetch)
                {
                    cancel.ThrowIfCancellationRequested();
                    string target = ManifestPath.Resolve(InstallDir, file.Path);
                    long before = done;
                    await FetchAsync(file, target, read =>
                    {
                        if (sinceReport.ElapsedMilliseconds < 100) { return; }
                        sinceReport.Restart();
                        progress?.Report(new DownloadProgress(before + read, total, filesDone, plan.Fetch.Count));
                    }, cancel).ConfigureAwait(false);

                    var info = new FileInfo(target);
                    cache.Store(file.Path, info.Length, info.LastWriteTimeUtc.Ticks, file.Sha256);
                    done = before + file.GzSize;
                    filesDone++;
                    sinceReport.Restart();
                    progress?.Report(new DownloadProgress(done, total, filesDone, plan.Fetch.Count));
                }
                // Records the installed version when nothing differs any more.
                Compare(plan.Manifest, false, null, CancellationToken.None);
            }
            finally
            {
                // Files already in place stay known after a cancel or a failure.
                cache.Save(data.HashCacheFile);
            }
        }

        public async Task UpdateLauncherAsync(ManifestFile launcher, CancellationToken cancel = default(CancellationToken))
        {
            string next = SelfUpdate.NewPath(launcherExe);
            await FetchAsync(launcher, next, read => { }, cancel).ConfigureAwait(false);
            SelfUpdate.Swap(launcherExe);
            log.Info("launcher replaced by the release's copy");
        }

        UpdatePlan Compare(FilesManifest manifest, bool rehashAll, IProgress<double> progress, CancellationToken cancel)
        {
            var fetch = new List<ManifestFile>();
            ManifestFile launcher = null;
            long total = manifest.Files.Sum(f => f.Size);
            long done = 0;
            int shown = -1;
            Action<long> report = extra =>
            {
                // Whole percents only, so hashing a large file doesn't flood the window.
                int percent = total == 0 ? 100 : (int)((done + extra) * 100 / total);
                if (progress == null || percent == shown) { return; }
                shown = percent;
                progress.Report(percent / 100.0);
            };

            foreach (ManifestFile file in manifest.Files)
            {
                cancel.ThrowIfCancellationRequested();
                if (string.Equals(file.Path, LauncherPath, StringComparison.OrdinalIgnoreCase))
                {
                    // The running launcher, wherever it is, is what would be replaced.
                    if (!Matches(launcherExe, null, file, rehashAll, report, cancel)) { launcher = file; }
                }
                else
                {
                    string target = ManifestPath.Resolve(InstallDir, file.Path);
                    // A kept file (settings and the like) is the player's once it exists.
                    bool kept = file.Keep && File.Exists(target);
                    if (!kept && !Matches(target, file.Path, file, rehashAll, report, cancel)) { fetch.Add(file); }
                }
                done += file.Size;
                report(0);
            }

            bool gameInstalled = InstallFolder.GameInstalled(InstallDir);
            cache.Retain(manifest.Files.Select(f => f.Path));
            if (fetch.Count == 0 && gameInstalled) { cache.InstalledVersion = manifest.Version; }
            cache.Save(data.HashCacheFile);
            return new UpdatePlan(manifest, launcher, fetch, gameInstalled);
        }

        // Size first, then the hash, taken from the cache while size and write time are unchanged.
        bool Matches(string path, string cacheKey, ManifestFile file, bool rehashAll, Action<long> report,
            CancellationToken cancel)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != file.Size) { return false; }
            long ticks = info.LastWriteTimeUtc.Ticks;
            string sha256 = rehashAll || cacheKey == null ? null : cache.Lookup(cacheKey, info.Length, ticks);
            if (sha256 == null)
            {
                sha256 = FileHash.Sha256(path, cancel, new InlineProgress(report));
                if (cacheKey != null) { cache.Store(cacheKey, info.Length, ticks, sha256); }
            }
            return sha256 == file.Sha256;
        }

        FilesManifest LastManifest()
        {
            try
            {
                return FilesManifest.Parse(File.ReadAllText(data.ManifestFile, Encoding.UTF8));
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is FormatException)
            {
                return null;
            }
        }

        // Files are replaced one at a time, so the most the drive must hold at once is what the
        // earlier files added plus the whole of the file being written.
        void CheckFreeSpace(IReadOnlyList<ManifestFile> fetch)
        {
            long added = 0;
            long needed = 0;
            foreach (ManifestFile file in fetch)
            {
                var old = new FileInfo(ManifestPath.Resolve(InstallDir, file.Path));
                long oldSize = old.Exists ? old.Length : 0;
                needed = Math.Max(needed, added + file.Size);
                added += file.Size - oldSize;
            }
            DriveInfo drive = DriveOf(InstallDir);
            if (drive == null || needed <= 0) { return; }
            long free = drive.AvailableFreeSpace;
            if (free < needed)
            {
                throw new NotEnoughSpaceException("Not enough free space on " + drive.Name + ": Mineza needs "
                    + Format.Bytes(needed) + " and " + Format.Bytes(free) + " is free. Free some space and try again.");
            }
        }

        // The drive whose root is the longest prefix of the folder; null when none is (a network path).
        static DriveInfo DriveOf(string folder)
        {
            string full = Path.GetFullPath(folder);
            return DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
        }

        // Downloads one file into place through "<target>.part"; read gets the compressed bytes
        // received so far in the current try.
        async Task FetchAsync(ManifestFile file, string target, Action<long> read, CancellationToken cancel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string part = target + ".part";
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (Stream body = await site.OpenFileAsync(file.Path, cancel).ConfigureAwait(false))
                    // Closing the body is what stops a read that waits for the network.
                    using (cancel.Register(body.Dispose))
                    {
                        await Task.Run(() => Unpack(body, file, part, read, cancel), cancel).ConfigureAwait(false);
                    }
                    break;
                }
                catch (Exception) when (cancel.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancel);
                }
                catch (Exception error) when ((error is DownloadInterruptedException || error is SiteUnreachableException)
                    && attempt < Attempts)
                {
                    log.Warn(file.Path + ": try " + attempt + " broke off, trying again", error);
                    read(0);
                    await Task.Delay(TimeSpan.FromSeconds(attempt), cancel).ConfigureAwait(false);
                }
            }
            FileOps.MoveIntoPlace(part, target);
            // Under Mono a new file has no executable bit, and the game (a native program there)
            // couldn't be started.
            if (Path.DirectorySeparatorChar == '/' && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { chmod(target, 0x1ED); }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int chmod(string path, uint mode);

        // Unpacks into part while checking the compressed bytes (gzSize, gzSha256) and the
        // unpacked ones (size, sha256); part is removed unless both match.
        static void Unpack(Stream body, ManifestFile file, string part, Action<long> read, CancellationToken cancel)
        {
            bool ok = false;
            try
            {
                using (var source = new CheckedStream(body, file, read))
                using (var sha256 = new SHA256Cng())
                {
                    long size = 0;
                    using (var gzip = new GZipStream(source, CompressionMode.Decompress, true))
                    using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                    {
                        var buffer = new byte[1 << 16];
                        int n;
                        while ((n = gzip.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            size += n;
                            if (size > file.Size) { throw Damaged(file, "unpacks to more than its size"); }
                            sha256.TransformBlock(buffer, 0, n, null, 0);
                            output.Write(buffer, 0, n);
                        }
                        sha256.TransformFinalBlock(buffer, 0, 0);
                        // The compressed hash covers every byte sent, including any after the gzip end.
                        while (source.Read(buffer, 0, buffer.Length) > 0) { }
                    }
                    if (source.Length < file.GzSize)
                    {
                        throw new DownloadInterruptedException(file.Path + ": the transfer ended after "
                            + source.Length + " of " + file.GzSize + " bytes");
                    }
                    if (source.Length != file.GzSize || source.Sha256() != file.GzSha256)
                    {
                        throw Damaged(file, "the compressed bytes don't match the manifest");
                    }
                    if (size != file.Size || FileHash.Hex(sha256.Hash) != file.Sha256)
                    {
                        throw Damaged(file, "the unpacked bytes don't match the manifest");
                    }
                }
                ok = true;
            }
            catch (InvalidDataException error)
            {
                throw Damaged(file, "it doesn't unpack (" + error.Message + ")");
            }
            finally
            {
                if (!ok) { FileOps.TryDelete(part); }
            }
        }

        static DamagedDownloadException Damaged(ManifestFile file, string why)
        {
            return new DamagedDownloadException(file.Path + " arrived damaged: " + why);
        }

        // The compressed bytes as they arrive: counted, hashed, and a network failure told apart
        // from a local one.
        sealed class CheckedStream : Stream
        {
            readonly Stream inner;
            readonly ManifestFile file;
            readonly Action<long> read;
            readonly SHA256Cng sha = new SHA256Cng();
            long length;

            public CheckedStream(Stream inner, ManifestFile file, Action<long> read)
            {
                this.inner = inner;
                this.file = file;
                this.read = read;
            }

            public override long Length { get { return length; } }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Position { get { return length; } set { throw new NotSupportedException(); } }

            public string Sha256()
            {
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return FileHash.Hex(sha.Hash);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n;
                try
                {
                    n = inner.Read(buffer, offset, count);
                }
                catch (IOException error)
                {
                    throw new DownloadInterruptedException(file.Path + ": the transfer broke off", error);
                }
                length += n;
                // More than the manifest's size can't be the right file; stop reading it.
                if (length > file.GzSize) { throw Damaged(file, "more compressed bytes than its gzSize"); }
                sha.TransformBlock(buffer, offset, n, null, 0);
                read(length);
                return n;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) { sha.Dispose(); }
                base.Dispose(disposing);
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        // Reports on the calling thread; FileHash's byte counts go straight to the check's own report.
        sealed class InlineProgress : IProgress<long>
        {
            readonly Action<long> report;

            public InlineProgress(Action<long> report)
            {
                this.report = report;
            }

            public void Report(long value)
            {
                report(value);
            }
        }
    }

    public sealed class UpdateCheck
    {
        public UpdateCheck(LatestRelease latest, UpdatePlan plan, Exception error)
        {
            Latest = latest;
            Plan = plan;
            Error = error;
        }

        public LatestRelease Latest { get; }
        // Null when the site has no release published, or when it couldn't be reached and no
        // earlier manifest is known.
        public UpdatePlan Plan { get; }
        public Exception Error { get; }
        public bool Succeeded { get { return Error == null; } }
    }

    // What the install folder needs to match one release.
    public sealed class UpdatePlan
    {
        public UpdatePlan(FilesManifest manifest, ManifestFile launcher, IReadOnlyList<ManifestFile> fetch, bool gameInstalled)
        {
            Manifest = manifest;
            Launcher = launcher;
            Fetch = fetch;
            GameInstalled = gameInstalled;
        }

        public FilesManifest Manifest { get; }
        // The release's launcher when the running one differs from it, else null.
        public ManifestFile Launcher { get; }
        public IReadOnlyList<ManifestFile> Fetch { get; }
        public bool GameInstalled { get; }
        public bool NeedsUpdate { get { return Fetch.Count > 0; } }
        // Compressed, as it comes over the network.
        public long DownloadBytes { get { return Fetch.Sum(f => f.GzSize); } }
    }
}
