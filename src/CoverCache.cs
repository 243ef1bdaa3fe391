using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // The cover art behind the window: the copy saved in the data folder shows at once, and the
    // site's current one replaces it once fetched.
    public sealed class CoverCache
    {
        private readonly SiteClient site;
        private readonly DataFolder data;

        public CoverCache(SiteClient site, DataFolder data)
        {
            this.site = site;
            this.data = data;
        }

        // The art last saved, or null.
        public byte[] Load()
        {
            return File.Exists(data.CoverFile) ? File.ReadAllBytes(data.CoverFile) : null;
        }

        // The site's art, saved for the next start; null when there is none or it can't be had,
        // which only leaves the saved art in place.
        public async Task<byte[]> RefreshAsync()
        {
            try
            {
                byte[] bytes = await site.GetCoverAsync(CancellationToken.None);
                if (bytes == null) { return null; }
                FileOps.WriteAllBytes(data.CoverFile, bytes);
                return bytes;
            }
            catch (Exception e) when (e is SiteException || e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
