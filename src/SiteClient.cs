using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // SKELETON: to be written.
    public sealed class SiteClient
    {
        public SiteClient(Uri site) { Site = site; }
        public Uri Site { get; }
        public string Host { get { return Site.Authority; } }
        public Uri Url(string pathAndQuery) { throw new NotImplementedException(); }
        public Task PingAsync(CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<LatestRelease> GetLatestAsync(CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<string> GetManifestJsonAsync(string name, CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<FilesManifest> GetManifestAsync(string name, CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<Account> ExchangeCodeAsync(string code, string verifier, string deviceName, CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<PlayTicket> PlayAsync(string token, LaunchBinding binding, CancellationToken cancel, bool devNoGuardian) { throw new NotImplementedException(); }
        public Task SignOutAsync(string token, CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<Stream> OpenFileAsync(string path, CancellationToken cancel) { throw new NotImplementedException(); }
        public Task<byte[]> GetCoverAsync(CancellationToken cancel) { throw new NotImplementedException(); }
    }

    public sealed class TokenStore
    {
        public TokenStore(string file) { }
        public Account Load() { throw new NotImplementedException(); }
        public void Save(Account account) { throw new NotImplementedException(); }
        public void Delete() { throw new NotImplementedException(); }
    }

    public static class ManifestSignature
    {
        public static void Verify(System.Collections.Generic.Dictionary<string, object> obj) { throw new NotImplementedException(); }
    }
}
