// Stand-in for the game's website: its launcher API and its sign-in service, just enough for the
// launcher to run against. It serves one release folder over HTTP on 127.0.0.1: it makes the
// signed latest.json and files manifest from the folder's files on each request, serves every file
// gzip-compressed, signs a fixed player in through the browser redirect (with the PKCE check),
// hands out play tickets and revokes tokens. The paths are those listed at the top of
// src/SiteClient.cs. Nothing is stored: tokens live as long as the process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Mineza.StandIn.Site
{
    public sealed class SiteServer : IDisposable
    {
        // The private half of the key whose public half is in src/SiteClient.cs (ManifestSignature).
        const string PrivateKey = "<RSAKeyValue><Modulus>iZg/buRQnj+H5qEmS3xawLYkokAzsFwbQsgrdkP06yIlYLfWeu9A92NOsnmysEujKkXBuGCBbx92+9h5OnmahDEEUSc6LXAjLjsE1eaLOrsAEV0yffpxveiVfllAFZVaxRqAYYFr7ZZNZZf/19Aj6TqHUkGVnqhaK/9a2KIkEmPoKPkpgBsEeq36d73KbK7oeITthvG/oWMitTecj1nnFZGoe7VQX5gHp7htg25HkWiV1VZzx1/X4Vfpm81UK+geDVe/26SHDjU+pH+IIIg5/x6OlftoD1FkN/odLpN/ahKaDZ5CiXpFOwnXm9lVcYVrozX9G63sbH44N8CEvL129Q==</Modulus><Exponent>AQAB</Exponent><P>ppPQn/3MyynU0FVFpRid+qyL7CCsaf5yQk99AJYQGqM+ksCByxt9HrIQJ6PihgcpPXhglXAdLHflPAUxJKYHz428vV1JhntPwfKF4nq7qlopaUMdVqj8gmHtEK3mreq1Pmddjtso1B6fiBQIS1t6eoczisHO9U2xjkEo4OHdP20=</P><Q>03VwEnPI9XPuP9R2BzNnaCIM7ImFjpows3eTUUgNbPC2f8O4KTJtSO9bE2mpZ0+ZCG488I6hDZArhtq9/5K9/y7/L4qfQs/bto/wArC6mcbZnu0JCF5z7bU6Djf4Ko661H8n6AYinDHgmc+4zxVAcnKBu6DIEoQD6Bk9xK4R+Kk=</Q><DP>GAWbAWeNYAMBUKXrbDqXla3KY9v2YTazbYKfCTWazuyZunoOfabSLVoKYF0O7rsbpGS2sPZBDsefhD9PbfSPjcvn2vsX/k/MGbEKw7VlWNS1whtOoM+v0nGiyVP6vzvotT4czNwoECb2ZJ5W798aU48pzKnUWaXBpD0bUwrfaCU=</DP><DQ>RI0n3fOHTHte23aHJOJ3PXz8b5pNn+NAso2rRohzQcPvhg/vHfvpDeH6xppUfteBJwiF3P6AG6OHWNqFCduKmLWlqMXpx4EXG2IiTtz4QW4DktAJQ5tLPd6oiX9/hlxrGQR37XI/uh85TuPWZ9vd3rxcbnU7JzWBBrdYHPDJhrE=</DQ><InverseQ>C1jg38XTJyUzYaZ6PUMxaWM3MxE7PUP+35/Grv6waMZ3HbtrceIBHt5tt/Uvla+2MgCs+5oonD1leovZFx5WNqZ1GWqe1DrnSfN12TH+pzmf0eUoVEBH3q8LMetCZ7W4Kw9xQ9YdD4pdPMnswWJWoIOMHtPdVhF0oPf0Dq3OsY0=</InverseQ><D>E8gNppWweW/My/1zEfso2PfWwHTWeY5kZO9+QBx5A6z/Dq6faUEoZ+ihEcupQus85ADvXuCQ+zbc1kxC8YM2EbcyVbB8DrhGdokJou7oKWNlGRn6/l2ZKKJdi7KtIe09BYVP27TNnXS0X9zAbXiBETDW7556Mjsl65lkqCx3XyVDi8/rXe0O2p3zXY+0YSG+E7XbMfloVfu6+eowNNbnLC0k6lWT4P7DOOS0UnpeWnw6lamElgmWNfyitvO0lRHjsUUVyPC+0WGAWLhl8zHH1UzDv7Qm/jj7IBT1deJy9bmIELjh3qYM+kMeGv9wzCZQm3Hj0yxVZWNja71V9o0YQQ==</D></RSAKeyValue>";

        static readonly string[] CoverNames = { "cover.png", "cover.jpg", "cover.jpeg" };

        readonly string root;
        readonly object gate = new object();
        // Per path: the file's sha256 and the gzip bytes made from it, so what is served matches
        // the manifest that listed it.
        readonly Dictionary<string, Packed> packed = new Dictionary<string, Packed>(StringComparer.Ordinal);
        // Sign-in codes not yet exchanged, with their PKCE challenge.
        readonly Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Launcher tokens in force, with their player.
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        HttpListener listener;

        public SiteServer(string releaseFolder)
        {
            root = Path.GetFullPath(releaseFolder);
        }

        public string Version { get; set; } = "1.0.0";
        public ICollection<string> Keep { get; } = new List<string>();
        public bool RefuseSignIn { get; set; }
        public string PlayerName { get; set; } = "Ada";
        public ICollection<string> Damaged { get; } = new List<string>();
        public bool TamperManifest { get; set; }

        public Uri Start(int port = 0)
        {
            // HttpListener can't take port 0, so a free port is found first; another server started
            // at the same moment may take it, so a few are tried.
            for (int attempt = 1; ; attempt++)
            {
                int chosen = port != 0 ? port : FreePort();
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + chosen + "/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    listener.Close();
                    continue;
                }
                Task.Run(AcceptAsync);
                return new Uri("http://127.0.0.1:" + chosen);
            }
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            if (listener != null && listener.IsListening) { listener.Close(); }
        }

        async Task AcceptAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string raw = context.Request.RawUrl;
                int mark = raw.IndexOf('?');
                string path = Uri.UnescapeDataString(mark < 0 ? raw : raw.Substring(0, mark));
                var query = Query(mark < 0 ? "" : raw.Substring(mark + 1));
                Answer answer = Route(context.Request.HttpMethod, path, query, context.Request);
                response.StatusCode = answer.Status;
                if (answer.Location != null) { response.RedirectLocation = answer.Location; }
                response.ContentType = answer.ContentType;
                response.ContentLength64 = answer.Body.Length;
                response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("site stand-in: " + e);
                try { response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        Answer Route(string method, string path, Dictionary<string, string> query, HttpListenerRequest request)
        {
            const string Api = "/api/launcher/";
            if (method == "GET" && path == Api + "ping") { return Answer.Json(200, new Dictionary<string, object> { { "status", "online" } }); }
            if (method == "GET" && path == Api + "latest.json")
            {
                var release = Build();
                return release == null ? Answer.NotFound() : Answer.Text(release.Latest);
            }
            if (method == "GET" && path.StartsWith(Api + "manifests/", StringComparison.Ordinal))
            {
                var release = Build();
                return release != null && path.Substring(Api.Length + 10) == release.ManifestName ? Answer.Text(release.Manifest) : Answer.NotFound();
            }
            if (method == "GET" && path.StartsWith(Api + "files/", StringComparison.Ordinal))
            {
                return File(path.Substring(Api.Length + 6));
            }
            if (method == "GET" && path == Api + "cover")
            {
                string cover = CoverNames.Select(name => Path.Combine(root, name)).FirstOrDefault(System.IO.File.Exists);
                return cover == null ? Answer.NotFound() : new Answer(200, cover.EndsWith(".png") ? "image/png" : "image/jpeg", System.IO.File.ReadAllBytes(cover));
            }
            if (method == "GET" && path == "/auth/launcher") { return SignIn(query); }
            // Unlike the site as src/SiteClient.cs lists it, this never answers 503 for sign-in
            // closed; RefuseSignIn refuses in the browser redirect instead.
            if (method == "POST" && path == Api + "token") { return Exchange(Body(request)); }
            if (method == "POST" && path == Api + "play") { return Play(Bearer(request), Body(request)); }
            if (method == "POST" && path == Api + "sign-out")
            {
                lock (gate)
                {
                    return tokens.Remove(Bearer(request) ?? "") ? new Answer(204, "text/plain", new byte[0]) : Refused();
                }
            }
            return Answer.NotFound();
        }

        // The real site would ask the player to sign in here; the stand-in signs its one player in
        // at once and sends the browser back to the launcher's loopback port.
        Answer SignIn(Dictionary<string, string> query)
        {
            string port, state, challenge;
            if (!query.TryGetValue("port", out port) || !int.TryParse(port, out int number)
                || !query.TryGetValue("state", out state) || !query.TryGetValue("challenge", out challenge))
            {
                return Answer.Json(400, new Dictionary<string, object> { { "error", "invalid_request" } });
            }
            string back = "http://127.0.0.1:" + number + "/callback?";
            if (RefuseSignIn)
            {
                back += "error=access_denied&state=" + Uri.EscapeDataString(state);
            }
            else
            {
                string code = RandomValue(32);
                lock (gate) { codes[code] = challenge; }
                back += "code=" + code + "&state=" + Uri.EscapeDataString(state);
            }
            return new Answer(302, "text/plain", Encoding.UTF8.GetBytes("Signed in. Back to the launcher...")) { Location = back };
        }

        Answer Exchange(Dictionary<string, object> body)
        {
            string code = body.TryGetValue("code", out object c) ? c as string : null;
            string verifier = body.TryGetValue("verifier", out object v) ? v as string : null;
            string challenge;
            lock (gate)
            {
                // A code is good for one exchange, whether that one succeeds or not.
                if (code == null || !codes.TryGetValue(code, out challenge)) { return Answer.Json(400, Error("invalid_grant")); }
                codes.Remove(code);
            }
            if (verifier == null || Challenge(verifier) != challenge) { return Answer.Json(400, Error("invalid_grant")); }
            string player = PlayerName;
            string token = RandomValue(32);
            lock (gate) { tokens[token] = player; }
            return Answer.Json(200, Player(player, token));
        }

        Answer Play(string token, Dictionary<string, object> body)
        {
            string player;
            lock (gate)
            {
                if (token == null || !tokens.TryGetValue(token, out player)) { return Refused(); }
            }
            var release = Build();
            if (release == null) { return Answer.NotFound(); }
            string rotated = RandomValue(32);
            lock (gate)
            {
                // The old token stops working once the new one is handed out.
                tokens.Remove(token);
                tokens[rotated] = player;
            }
            var ticket = Player(player, rotated);
            ticket["expires_in"] = 300L;
            ticket["launch_grant"] = "bbg1_" + RandomValue(32);
            ticket["binding"] = new Dictionary<string, object>
            {
                { "agent_instance_id", body.TryGetValue("agent_instance_id", out object id) ? id : null },
                { "agent_challenge", body.TryGetValue("agent_challenge", out object ch) ? ch : null },
            };
            ticket["bbss"] = new Dictionary<string, object>
            {
                { "required", true },
                { "profile", "driverless-v1" },
                { "mode", "legacy_launcher_authenticated" },
                { "api_origin", "https://api.bbss.cloud" },
                { "build_id", release.BuildId },
                { "expires_at", DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
            };
            if (body.TryGetValue("dev_no_guardian", out object dev) && dev is bool && (bool)dev)
            {
                ticket["launch_code"] = RandomValue(24);
            }
            return Answer.Json(200, ticket);
        }

        Answer File(string path)
        {
            string full = Path.GetFullPath(Path.Combine(root, path));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !System.IO.File.Exists(full))
            {
                return Answer.NotFound();
            }
            byte[] gz = Pack(path, full).Gz;
            if (Damaged.Contains(path))
            {
                // The gzip header's time stamp is changed: the bytes still unpack to the right file,
                // so only the compressed size and hash in the manifest can tell.
                gz = (byte[])gz.Clone();
                gz[4] ^= 0x5a;
            }
            return new Answer(200, "application/gzip", gz);
        }

        // The release as the folder holds it now, or null when it holds no game.
        Release Build()
        {
            if (!System.IO.File.Exists(Path.Combine(root, "Game", "Mineza.exe"))) { return null; }
            var files = new List<object>();
            var sizes = new Dictionary<string, long>();
            var hashes = new Dictionary<string, string>();
            foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string path = full.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                if (CoverNames.Contains(path)) { continue; }
                var item = Pack(path, full);
                sizes[path] = item.Size;
                hashes[path] = item.Sha256;
                files.Add(new Dictionary<string, object>
                {
                    { "path", path }, { "size", item.Size }, { "sha256", item.Sha256 },
                    { "gzSize", (long)item.Gz.Length }, { "gzSha256", item.GzSha256 },
                });
            }
            string version = Version;
            string buildId = hashes["Game/Mineza.exe"];
            string name = "files-" + version + ".json";
            var manifest = new Dictionary<string, object>
            {
                { "format", 2L }, { "product", "mineza" }, { "version", version }, { "build_id", buildId },
                { "files", files }, { "keep", Keep.ToList<object>() },
                { "bbss", new Dictionary<string, object>
                    {
                        { "required", true }, { "profile", "driverless-v1" }, { "mode", "legacy_launcher_authenticated" },
                        { "api_origin", "https://api.bbss.cloud" },
                        { "guardian", new Dictionary<string, object>
                            {
                                { "path", "BlackbeardGuardian.exe" }, { "size", sizes["BlackbeardGuardian.exe"] },
                                { "sha256", hashes["BlackbeardGuardian.exe"] },
                            } },
                    } },
            };
            var latest = new Dictionary<string, object>
            {
                { "format", 2L }, { "product", "mineza" }, { "version", version }, { "build_id", buildId }, { "manifest", name },
            };
            return new Release { BuildId = buildId, ManifestName = name, Latest = Sign(latest), Manifest = Sign(manifest) };
        }

        Packed Pack(string path, string full)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(full);
            string sha = Hex(bytes);
            lock (gate)
            {
                if (packed.TryGetValue(path, out Packed known) && known.Sha256 == sha) { return known; }
            }
            var buffer = new MemoryStream();
            using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, true)) { gzip.Write(bytes, 0, bytes.Length); }
            byte[] gz = buffer.ToArray();
            var made = new Packed { Size = bytes.Length, Sha256 = sha, Gz = gz, GzSha256 = Hex(gz) };
            lock (gate) { packed[path] = made; }
            return made;
        }

        // The signature covers the object without its "signature" field, with keys sorted
        // ordinally at every level, as JavaScriptSerializer writes it, in UTF-8; ManifestSignature
        // computes the same bytes from the parsed object.
        string Sign(Dictionary<string, object> obj)
        {
            byte[] canonical = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Sorted(obj, true)));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PrivateKey);
                obj["signature"] = Convert.ToBase64String(rsa.SignData(canonical, CryptoConfig.MapNameToOID("SHA256")));
            }
            // TamperManifest changes the version after signing, so the served object no longer
            // matches its signature.
            if (TamperManifest) { obj["version"] = Version + "-tampered"; }
            return new JavaScriptSerializer().Serialize(obj);
        }

        static object Sorted(object value, bool top)
        {
            var obj = value as IDictionary<string, object>;
            if (obj != null)
            {
                var sorted = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in obj)
                {
                    if (!(top && pair.Key == "signature")) { sorted[pair.Key] = Sorted(pair.Value, false); }
                }
                return sorted;
            }
            var list = value as IList;
            return list != null ? list.Cast<object>().Select(item => Sorted(item, false)).ToArray() : value;
        }

        Answer Refused()
        {
            return Answer.Json(401, Error("invalid_token"));
        }

        static Dictionary<string, object> Error(string code)
        {
            return new Dictionary<string, object> { { "error", code } };
        }

        static Dictionary<string, object> Player(string player, string token)
        {
            return new Dictionary<string, object> { { "player", player }, { "handle", player.ToLowerInvariant() }, { "token", token } };
        }

        static string Bearer(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
        }

        static Dictionary<string, object> Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>
                    ?? new Dictionary<string, object>();
            }
        }

        static Dictionary<string, string> Query(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = pair.IndexOf('=');
                string name = Uri.UnescapeDataString(split < 0 ? pair : pair.Substring(0, split));
                if (!result.ContainsKey(name)) { result[name] = split < 0 ? "" : Uri.UnescapeDataString(pair.Substring(split + 1)); }
            }
            return result;
        }

        static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create()) { return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))); }
        }

        static string RandomValue(int bytes)
        {
            var buffer = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(buffer); }
            return Base64Url(buffer);
        }

        static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
            }
        }

        sealed class Packed
        {
            public long Size;
            public string Sha256;
            public byte[] Gz;
            public string GzSha256;
        }

        sealed class Release
        {
            public string BuildId;
            public string ManifestName;
            public string Latest;
            public string Manifest;
        }

        sealed class Answer
        {
            public Answer(int status, string contentType, byte[] body)
            {
                Status = status;
                ContentType = contentType;
                Body = body;
            }

            public int Status { get; }
            public string ContentType { get; }
            public byte[] Body { get; }
            public string Location { get; set; }

            public static Answer Json(int status, Dictionary<string, object> value)
            {
                return new Answer(status, "application/json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)));
            }

            public static Answer Text(string json)
            {
                return new Answer(200, "application/json", Encoding.UTF8.GetBytes(json));
            }

            public static Answer NotFound()
            {
                return Answer.Json(404, Error("not_found"));
            }
        }
    }
}
