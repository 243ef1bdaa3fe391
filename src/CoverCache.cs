using System;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // SKELETON: to be written.
    public sealed class CoverCache
    {
        public CoverCache(SiteClient site, DataFolder data) { }
        public byte[] Load() { throw new NotImplementedException(); }
        public Task<byte[]> RefreshAsync() { throw new NotImplementedException(); }
    }
}
