using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Mineza.Launcher.Tests
{
    public class SiteTests
    {
        [Fact]
        public async Task SignsIn()
        {
            using (var site = new TestSite())
            {
                var account = await new SignInFlow(new SiteClient(site.Address)).RunAsync(u => System.Threading.Tasks.Task.Run(async () => { using (var b = new System.Net.Http.HttpClient()) await b.GetAsync(u); }), default(System.Threading.CancellationToken));
                Assert.Equal("Ada", account.PlayerName);
            }
        }
    }
}
