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
        [Fact]
        public async Task SignInIsKeptForTheNextStart()
        {
            using (var site = new TestSite())
            {
                string dir = Installed(site);
                var seen = await SignInAsync(site, dir);
                // The Changed handler records every status with its tone, so this checks that the
                // success message appeared at some point, not that it was the final status.
                Assert.Contains(("Signed in as Ada.", Tone.Good), seen);

                // A new controller on the same install and data folder must restore the player
                // name from the saved token during StartAsync alone, without pressing the button.
                var next = site.Controller(dir);
                await next.StartAsync();
                Assert.Equal("Ada", next.View.PlayerName);
            }
        }

        [Fact]
        public async Task RefusedSignInSaysSo()
        {
            using (var site = new TestSite())
            {
                site.Server.RefuseSignIn = true;
                var controller = site.Controller(Installed(site));
                await controller.StartAsync();
                await controller.PrimaryAsync();
                Assert.Equal("Sign-in was cancelled. Try again.", controller.View.Status);
                Assert.Equal(Tone.Bad, controller.View.StatusTone);
                Assert.Null(controller.View.PlayerName);
            }
        }

        [Fact]
        public async Task SignOutForgetsAndRevokesTheToken()
        {
            using (var site = new TestSite())
            {
                string dir = Installed(site);
                await SignInAsync(site, dir);
                // The raw token is read before sign-out so it can be tried against the site
                // afterwards.
                string token = new TokenStore(site.Data.TokenFile).Load().Token;

                var controller = site.Controller(dir);
                await controller.StartAsync();
                await controller.SignOutAsync();

                Assert.Equal("Signed out.", controller.View.Status);
                Assert.Null(new TokenStore(site.Data.TokenFile).Load());
                // The call must fail with InvalidTokenException, which shows the site no longer
                // accepts the token and not only that the launcher deleted its file.
                await Assert.ThrowsAsync<InvalidTokenException>(() =>
                    new SiteClient(site.Address).PlayAsync(token, LaunchBinding.Create(), CancellationToken.None, true));
            }
        }

        [Fact]
        public async Task TamperedManifestIsRefused()
        {
            using (var site = new TestSite())
            {
                string dir = Installed(site);
                var before = site.Controller(dir);
                await before.StartAsync();
                // A first start against the untouched manifest shows the install is current, so
                // the later message comes from the tampering alone.
                Assert.Equal("Mineza is up to date.", before.View.Status);
                site.Server.TamperManifest = true;
                var controller = site.Controller(dir);
                await controller.StartAsync();
                Assert.Equal(site.Address.Authority + " sent update information the launcher can't read, so updates weren't checked. You can still play.",
                    controller.View.Status);
                Assert.Equal(Tone.Bad, controller.View.StatusTone);
                // The files manifest is checked by itself too, not only through latest.json.
                await Assert.ThrowsAsync<FormatException>(() => new SiteClient(site.Address).GetManifestAsync("files-1.0.0.json", CancellationToken.None));
            }
        }

        [Fact]
        public async Task WrongVerifierIsRefusedAndTheCodeIsSpent()
        {
            using (var site = new TestSite())
            {
                // Plays the browser's part by hand: AllowAutoRedirect is off, so the redirect
                // toward port 1 is read for its code instead of being followed.
                var pkce = Pkce.Create();
                var client = new SiteClient(site.Address);
                string code;
                using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                using (var answer = await browser.GetAsync(client.Url("/auth/launcher?port=1&state=" + pkce.State + "&challenge=" + pkce.Challenge)))
                {
                    code = LoopbackCallback.ParseQuery(answer.Headers.Location.Query.TrimStart('?'))["code"];
                }
                // A fresh, unrelated verifier must be refused with invalid_grant, and the later
                // exchange with the matching verifier must fail too, showing that a failed attempt
                // uses up the code.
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
                // With null, Controller creates no install folder or launcher copy; only the
                // server status is read.
                var controller = site.Controller(null);
                await controller.RefreshServerAsync();
                Assert.Equal("SERVER ONLINE", controller.View.ServerText);
                site.Server.Dispose();
                await controller.RefreshServerAsync();
                Assert.Equal("SERVER OFFLINE", controller.View.ServerText);
            }
        }

        // An install folder holding the release as it is served: up to date, so the button signs in.
        static string Installed(TestSite site)
        {
            // ReleaseFolder has no trailing separator, so each Substring keeps its leading
            // separator and appending it to dir forms the matching path inside the install.
            string dir = site.Temp("install");
            foreach (string file in Directory.GetFiles(site.ReleaseFolder, "*", SearchOption.AllDirectories))
            {
                string target = dir + file.Substring(site.ReleaseFolder.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return dir;
        }

        // Signs in through the button; the launch that follows a sign-in is cancelled before it starts.
        static async Task<List<(string, Tone)>> SignInAsync(TestSite site, string dir)
        {
            var controller = site.Controller(dir);
            var seen = new List<(string, Tone)>();
            // The handler runs on every status change and compares the exact success text; if that
            // text changed, Cancel would never be called and the launch would go ahead.
            controller.Changed += () =>
            {
                seen.Add((controller.View.Status, controller.View.StatusTone));
                if (controller.View.Status == "Signed in as Ada.") { controller.Cancel(); }
            };
            await controller.StartAsync();
            // Guards the premise: on an install that isn't current the button would install or
            // update instead of signing in.
            Assert.Equal("Mineza is up to date.", controller.View.Status);
            Assert.Equal(PrimaryAction.SignIn, controller.View.Action);
            await controller.PrimaryAsync();
            return seen;
        }
    }
}
