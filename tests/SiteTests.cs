using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mineza.Launcher.Tests
{
    public class SiteTests
    {
        // Until main has the Updater and Game, these drive SignInFlow and SiteClient directly; the
        // controller versions replace them then.
        [Fact]
        public async Task SignInIsKeptForTheNextStart()
        {
            using (var site = new TestSite())
            {
                var account = await new SignInFlow(new SiteClient(site.Address)).RunAsync(Browse, CancellationToken.None);
                new TokenStore(site.Data.TokenFile).Save(account);
                Assert.Equal("Ada", new TokenStore(site.Data.TokenFile).Load().PlayerName);
            }
        }

        [Fact]
        public async Task RefusedSignInSaysSo()
        {
            using (var site = new TestSite())
            {
                site.Server.RefuseSignIn = true;
                var refused = await Assert.ThrowsAsync<SignInFailedException>(() => new SignInFlow(new SiteClient(site.Address)).RunAsync(Browse, CancellationToken.None));
                Assert.Equal("Sign-in was cancelled.", refused.Message);
            }
        }

        [Fact]
        public async Task SignOutForgetsAndRevokesTheToken()
        {
            using (var site = new TestSite())
            {
                var client = new SiteClient(site.Address);
                var account = await new SignInFlow(client).RunAsync(Browse, CancellationToken.None);
                await client.SignOutAsync(account.Token, CancellationToken.None);
                await Assert.ThrowsAsync<InvalidTokenException>(() => client.PlayAsync(account.Token, LaunchBinding.Create(), CancellationToken.None, true));
            }
        }

        [Fact]
        public async Task TamperedManifestIsRefused()
        {
            using (var site = new TestSite())
            {
                site.Server.TamperManifest = true;
                var client = new SiteClient(site.Address);
                await Assert.ThrowsAsync<FormatException>(() => client.GetLatestAsync(CancellationToken.None));
                await Assert.ThrowsAsync<FormatException>(() => client.GetManifestAsync("files-1.0.0.json", CancellationToken.None));
            }
        }

        static void Browse(Uri address)
        {
            Task.Run(async () => { using (var browser = new HttpClient()) { (await browser.GetAsync(address)).Dispose(); } });
        }

        [Fact]
        public async Task WrongVerifierIsRefusedAndTheCodeIsSpent()
        {
            using (var site = new TestSite())
            {
                var pkce = Pkce.Create();
                var client = new SiteClient(site.Address);
                string code;
                using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                using (var answer = await browser.GetAsync(client.Url("/auth/launcher?port=1&state=" + pkce.State + "&challenge=" + pkce.Challenge)))
                {
                    code = LoopbackCallback.ParseQuery(answer.Headers.Location.Query.TrimStart('?'))["code"];
                }
                var wrong = await Assert.ThrowsAsync<SignInRejectedException>(() => client.ExchangeCodeAsync(code, Pkce.Create().Verifier, "test", CancellationToken.None));
                Assert.Equal("invalid_grant", wrong.Error);
                await Assert.ThrowsAsync<SignInRejectedException>(() => client.ExchangeCodeAsync(code, pkce.Verifier, "test", CancellationToken.None));
            }
        }

        [Fact]
        public async Task ServerStatusFollowsTheSite()
        {
            using (var site = new TestSite())
            {
                var controller = site.Controller(null);
                await controller.RefreshServerAsync();
                Assert.Equal("SERVER ONLINE", controller.View.ServerText);
                site.Server.Dispose();
                await controller.RefreshServerAsync();
                Assert.Equal("SERVER OFFLINE", controller.View.ServerText);
            }
        }
    }
}
