/*
 * Checks that cover art served by a TestSite ends up saved in the data folder and survives an
 * unreachable site. Each test builds a site, a SiteClient and a CoverCache, then compares what
 * Load and RefreshAsync return byte for byte, with Png making small real images.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Mineza.Launcher.Tests
{
    // The cover art as MainForm uses it: Load() at start, RefreshAsync() once shown, both decoded.
    public class CoverTests
    {
        [Fact]
        public async Task TheServedArtIsSavedAndShownAtTheNextStartEvenOffline()
        {
            using (var site = new TestSite())
            {
                byte[] art = Png(5, 3);
                File.WriteAllBytes(Path.Combine(site.ReleaseFolder, "cover.png"), art);
                var first = new CoverCache(new SiteClient(site.Address), site.Data);
                // Nothing is saved yet, so Load gives null before any refresh.
                Assert.Null(first.Load());
                Assert.Equal(art, await first.RefreshAsync());

                // The next start finds it in the data folder before any refresh, and a site
                // that can't be reached takes nothing away.
                site.Server.Dispose();
                var next = new CoverCache(new SiteClient(site.Address), site.Data);
                // Width 5 comes from Png(5, 3), so the saved bytes still decode as that image.
                Assert.Equal(5, Decoded(next.Load()).Width);
                // An unreachable site makes RefreshAsync give null.
                Assert.Null(await next.RefreshAsync());
                Assert.Equal(art, next.Load());
            }
        }

        [Fact]
        public async Task NoArtServedKeepsTheSavedArt()
        {
            using (var site = new TestSite())
            {
                byte[] saved = Png(2, 2);
                // Written straight to CoverFile as if an earlier run had saved it, while the
                // release folder holds no cover.png.
                File.WriteAllBytes(site.Data.CoverFile, saved);
                var cover = new CoverCache(new SiteClient(site.Address), site.Data);
                Assert.Null(await cover.RefreshAsync());
                Assert.Equal(saved, cover.Load());
            }
        }

        static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.SetPixel(0, 0, Color.OrangeRed);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        // As MainForm.Decode reads the bytes.
        static Bitmap Decoded(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var image = Image.FromStream(stream))
            {
                // Copying into a new Bitmap lets the result outlive the stream and image disposed
                // here.
                return new Bitmap(image);
            }
        }
    }
}
