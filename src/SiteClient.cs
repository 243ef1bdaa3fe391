// The game's website, as the launcher uses it. Paths under the site's address:
//   GET  /api/launcher/ping                       answers 2xx while the site is up
//   GET  /api/launcher/latest.json                the signed release summary; 404 while none is published
//   GET  /api/launcher/manifests/<name>           the signed files manifest that latest.json names
//   GET  /api/launcher/files/<path>               one release file, gzip-compressed (each path segment escaped)
//   GET  /api/launcher/cover                      the cover art; 404 when there is none
//   GET  /auth/launcher?port=&state=&challenge=   in the browser: sign-in, then a redirect to
//                                                 http://127.0.0.1:<port>/callback?code=&state= (or ?error=&state=)
//   POST /api/launcher/token                      {code, verifier, device} -> {player, handle, token};
//                                                 400 {error} refused, 503 sign-in closed
//   POST /api/launcher/play                       Bearer token; {agent_instance_id, agent_challenge, dev_no_guardian}
//                                                 -> {player, handle, token (rotated), expires_in, launch_grant,
//                                                 binding, bbss, launch_code (development runs only)}; 401 unknown token
//   POST /api/launcher/sign-out                   Bearer token; revokes it; 401 unknown token
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Mineza.Launcher
{
    /// <summary>
    /// One HttpClient serves every call, each limited to 30 seconds. Non-2xx answers become
    /// SiteException; no answer at all, or a time-out, becomes SiteUnreachableException.
    /// </summary>
    public sealed class SiteClient
    {
        const string Api = "/api/launcher/";

        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public SiteClient(Uri site) { Site = site; }

        public Uri Site { get; }
        public string Host { get { return Site.Authority; } }

        public Uri Url(string pathAndQuery)
        {
            // pathAndQuery must start with '/'. The trim stops a site given with a path from
            // doubling the slash: ".../game/" plus "/api/launcher/ping" gives
            // ".../game/api/launcher/ping".
            return new Uri(Site.AbsoluteUri.TrimEnd('/') + pathAndQuery);
        }

        public async Task PingAsync(CancellationToken cancel)
        {
            // Any 2xx counts as up; the body isn't looked at.
            using (var response = await SendAsync(HttpMethod.Get, Api + "ping", null, null, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                Check(response);
            }
        }

        public async Task<LatestRelease> GetLatestAsync(CancellationToken cancel)
        {
            using (var response = await SendAsync(HttpMethod.Get, Api + "latest.json", null, null, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                // Nothing published yet: a release with no fields.
                if (response.StatusCode == HttpStatusCode.NotFound) { return new LatestRelease(); }
                Check(response);
                return LatestRelease.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        public async Task<string> GetManifestJsonAsync(string name, CancellationToken cancel)
        {
            // The name is escaped as one segment, so a '/' in it is sent as %2F.
            using (var response = await SendAsync(HttpMethod.Get, Api + "manifests/" + Uri.EscapeDataString(name), null, null, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                Check(response);
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        public async Task<FilesManifest> GetManifestAsync(string name, CancellationToken cancel)
        {
            return FilesManifest.Parse(await GetManifestJsonAsync(name, cancel).ConfigureAwait(false));
        }

        public async Task<Account> ExchangeCodeAsync(string code, string verifier, string deviceName, CancellationToken cancel)
        {
            var body = new Dictionary<string, object> { { "code", code }, { "verifier", verifier }, { "device", deviceName } };
            using (var response = await SendAsync(HttpMethod.Post, Api + "token", null, body, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                // 503 and 400 are checked before Check, which would otherwise turn them into a
                // plain SiteException.
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    throw new SignInClosedException(503, Host + " has sign-in closed");
                }
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new SignInRejectedException(Json.String(await ReadObjectAsync(response).ConfigureAwait(false), "error"));
                }
                Check(response);
                var obj = await ReadObjectAsync(response).ConfigureAwait(false);
                // Account takes player, token and handle in that order, not the order the JSON
                // lists them.
                return new Account(Json.String(obj, "player"), Json.String(obj, "token"), Json.String(obj, "handle"));
            }
        }

        public async Task<PlayTicket> PlayAsync(string token, LaunchBinding binding, CancellationToken cancel, bool devNoGuardian)
        {
            var body = new Dictionary<string, object>
            {
                { "agent_instance_id", binding.AgentInstanceId },
                { "agent_challenge", binding.AgentChallenge },
                { "dev_no_guardian", devNoGuardian },
            };
            // The site rotates the token sent here, so the ticket's Account carries the token to
            // keep.
            using (var response = await SendAsync(HttpMethod.Post, Api + "play", token, body, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                // 401 becomes InvalidTokenException before any body is read.
                CheckToken(response);
                var obj = await ReadObjectAsync(response).ConfigureAwait(false);
                // The ticket is only good for the binding it was asked for.
                var echoed = Json.Object(obj, "binding");
                if (Json.String(echoed, "agent_instance_id") != binding.AgentInstanceId
                    || Json.String(echoed, "agent_challenge") != binding.AgentChallenge)
                {
                    throw new FormatException("the play ticket is for another launch binding");
                }
                var bbss = Json.Object(obj, "bbss");
                return new PlayTicket
                {
                    Account = new Account(Json.String(obj, "player"), Json.String(obj, "token"), Json.String(obj, "handle")),
                    ExpiresInSeconds = Json.Long(obj, "expires_in"),
                    Binding = binding,
                    LaunchGrant = Json.String(obj, "launch_grant"),
                    BbssRequired = Json.Boolean(bbss, "required"),
                    BbssProfile = Json.String(bbss, "profile"),
                    BbssMode = Json.String(bbss, "mode"),
                    BbssApiOrigin = Json.String(bbss, "api_origin"),
                    BbssBuildId = Json.String(bbss, "build_id"),
                    BbssExpiresAt = Json.String(bbss, "expires_at"),
                    LaunchCode = Json.OptionalString(obj, "launch_code"),
                };
            }
        }

        public async Task SignOutAsync(string token, CancellationToken cancel)
        {
            // An empty object is sent so the POST still carries a JSON body.
            using (var response = await SendAsync(HttpMethod.Post, Api + "sign-out", token, new Dictionary<string, object>(), HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                CheckToken(response);
            }
        }

        // The caller reads the stream; breaks while reading come from it as IOException.
        public async Task<Stream> OpenFileAsync(string path, CancellationToken cancel)
        {
            // Each segment is escaped and the slashes are kept: "Game/My File.dll" becomes
            // "Game/My%20File.dll".
            string escaped = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
            // Reading only the headers lets the file stream instead of being buffered. The
            // response is disposed here only on failure; on success it stays open behind the
            // returned stream.
            var response = await SendAsync(HttpMethod.Get, Api + "files/" + escaped, null, null, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            try
            {
                Check(response);
                return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }

        public async Task<byte[]> GetCoverAsync(CancellationToken cancel)
        {
            using (var response = await SendAsync(HttpMethod.Get, Api + "cover", null, null, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false))
            {
                // null means the site has no cover.
                if (response.StatusCode == HttpStatusCode.NotFound) { return null; }
                Check(response);
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string token, Dictionary<string, object> body,
            HttpCompletionOption completion, CancellationToken cancel)
        {
            using (var request = new HttpRequestMessage(method, Url(path)))
            {
                if (token != null) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token); }
                if (body != null) { request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json"); }
                // A cancel the caller asked for passes through as OperationCanceledException.
                try
                {
                    return await http.SendAsync(request, completion, cancel).ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    // HttpRequestException here means the request got no answer, not an error
                    // status; statuses are left to Check.
                    throw new SiteUnreachableException("couldn't reach " + Host + ": " + e.Message, e);
                }
                // HttpClient's own time-out ends the request as cancelled, though the caller didn't cancel.
                catch (OperationCanceledException e) when (!cancel.IsCancellationRequested)
                {
                    throw new SiteUnreachableException(Host + " didn't answer in time", e);
                }
            }
        }

        static async Task<Dictionary<string, object>> ReadObjectAsync(HttpResponseMessage response)
        {
            return Json.ReadObject(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        void Check(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The message reads like "<host> answered 502 Bad Gateway for
                // /api/launcher/cover".
                throw new SiteException((int)response.StatusCode,
                    Host + " answered " + (int)response.StatusCode + " " + response.ReasonPhrase + " for " + response.RequestMessage.RequestUri.AbsolutePath);
            }
        }

        // On the calls that carry the launcher token, 401 means the site no longer accepts it.
        void CheckToken(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new InvalidTokenException(401, Host + " refused the launcher token");
            }
            Check(response);
        }
    }
}
