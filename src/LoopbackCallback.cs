/*
 * Waits for a browser to report a sign-in result over plain HTTP on the loopback interface, and
 * answers each request with a small page. The constructor binds and starts listening at once, so
 * Port can be put into a sign-in address before WaitAsync runs. WaitAsync starts an accept loop
 * that serves each connection on its own task. The first request whose path, method and state all
 * check out, and that carries an error or a code, completes a shared task completion source.
 * Stopping the listener then ends the loop. Answer and its helpers work only on the request text
 * and need no socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
  // Receives the browser's single GET on a port only this computer can reach.
  public sealed class LoopbackCallback : IDisposable
  {
    static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(10);
    const int MaxHeadBytes = 16384;

    readonly TcpListener listener;

    /// <summary>
    /// Port 0 lets the operating system pick a free port; the chosen one is read back from the
    /// bound endpoint.
    /// </summary>
    public LoopbackCallback()
    {
      listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    /// <summary>
    /// Cancellation, including a caller's timeout, cancels the shared task. The finally block stops
    /// the listener on every exit, which makes the pending accept throw and ends AcceptAsync.
    /// Continuations run asynchronously, so a connection task that sets the result does not go on
    /// to run the caller's code inline.
    /// </summary>
    public async Task<CallbackResult> WaitAsync(string state, CancellationToken cancel)
    {
      var result = new TaskCompletionSource<CallbackResult>(TaskCreationOptions.RunContinuationsAsynchronously);
      using (cancel.Register(() => result.TrySetCanceled(cancel)))
      {
        // Not awaited: the accept loop runs alongside and reports only through the completion
        // source.
        AcceptAsync(state, result);
        try { return await result.Task.ConfigureAwait(false); }
        finally { listener.Stop(); }
      }
    }

    async Task AcceptAsync(string state, TaskCompletionSource<CallbackResult> result)
    {
      // The loop stops after a connection once the result is set. An accept already pending ends
      // only when the listener stops and throws, and that exception is caught as the normal exit.
      while (!result.Task.IsCompleted)
      {
        TcpClient client;
        try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
        catch (Exception e) when (e is ObjectDisposedException || e is SocketException || e is InvalidOperationException)
        {
          break;
        }
        // Each connection runs unawaited, so one slow or silent client cannot hold up the next
        // one.
        ServeAsync(client, state, result);
      }
    }

    /// <summary>
    /// The timeout registration closes the client after 10 seconds, which makes a blocked read or
    /// write throw. Those errors, and a peer that hangs up, end the connection without an answer.
    /// </summary>
    static async Task ServeAsync(TcpClient client, string state, TaskCompletionSource<CallbackResult> result)
    {
      using (client)
      using (var timeout = new CancellationTokenSource(ConnectionTimeout))
      using (timeout.Token.Register(client.Close))
      {
        try
        {
          var stream = client.GetStream();
          string head = await ReadHeadAsync(stream).ConfigureAwait(false);
          if (head == null) { return; }
          var answer = Answer(head, state);
          // The result is set before the page is written, so sign-in completes even if the browser
          // drops the connection before reading the response.
          if (answer.Result != null) { result.TrySetResult(answer.Result); }
          byte[] response = answer.ToBytes();
          await stream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
          // Half-closing the send side marks the end of the response; the using blocks then close
          // the socket.
          client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
        }
      }
    }

    // Enough to see the request line; a head that doesn't end within
    // 16384 bytes gets no answer.
    static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
      var buffer = new byte[MaxHeadBytes];
      int length = 0;
      while (length < buffer.Length)
      {
        // Reads only into the space still free. A read of 0 means the peer closed before the head
        // ended, which yields null and no answer.
        int read = await stream.ReadAsync(buffer, length, buffer.Length - length).ConfigureAwait(false);
        if (read == 0) { return null; }
        length += read;
        // Decodes the whole received prefix again after every read, so a blank-line terminator
        // split across two reads is still found.
        string head = Encoding.ASCII.GetString(buffer, 0, length);
        if (head.Contains("\r\n\r\n") || head.Contains("\n\n")) { return head; }
      }
      return null;
    }

    // GET /callback?code=...&state=...   the site reporting how sign-in went
    // Anything else is answered and ignored, so a probe can't end sign-in.
    public static CallbackAnswer Answer(string head, string state)
    {
      string method, target;
      // Only the first line is parsed and headers are ignored. A line that is not a method, an
      // origin-form target and HTTP/1.x gets 400 without a result.
      if (!TryParseRequestLine(head.Split(new[] { "\r\n", "\n" }, 2, StringSplitOptions.None)[0], out method, out target))
      {
        return CallbackAnswer.Text(400, "Bad request");
      }
      int mark = target.IndexOf('?');
      // The path must be exactly /callback, compared case-sensitively, and is checked before the
      // method. So POST /other gets 404 while POST /callback gets 405.
      if ((mark < 0 ? target : target.Substring(0, mark)) != "/callback")
      {
        return CallbackAnswer.Text(404, "Not found");
      }
      if (method != "GET") { return CallbackAnswer.Text(405, "Method not allowed"); }

      var query = ParseQuery(mark < 0 ? "" : target.Substring(mark + 1));
      string foundState;
      // State is checked before error and code, so neither is accepted from a request that lacks
      // the expected state; such a request gets a page but completes nothing.
      if (!query.TryGetValue("state", out foundState) || !SameSecret(foundState, state))
      {
        return CallbackAnswer.Page(400, false, "Sign-in expired",
          "This page belongs to another sign-in. Go back to the Mineza launcher and sign in again.");
      }

      string error;
      // An error wins when both an error and a code are present. It completes the sign-in as a
      // failure, even though the page is sent with status 200.
      if (query.TryGetValue("error", out error) && error.Length > 0)
      {
        return CallbackAnswer.Page(200, false, "Sign-in didn't finish",
          SignInErrors.Describe(error) + " Go back to the Mineza launcher to try again.",
          CallbackResult.Failure(error));
      }

      string code;
      // For example, GET /callback?code=abc&state=S HTTP/1.1 with expected state S arrives here
      // and completes the sign-in with code abc.
      if (query.TryGetValue("code", out code) && code.Length > 0)
      {
        return CallbackAnswer.Page(200, true, "Signed in",
          "The Mineza launcher starts the game now. You can close this tab.",
          CallbackResult.Success(code));
      }

      // A matching state with neither a non-empty error nor a non-empty code gets a page, but the
      // wait keeps running.
      return CallbackAnswer.Page(400, false, "Sign-in didn't finish",
        "The website sent no sign-in code. Go back to the Mineza launcher and sign in again.");
    }

    // origin-form only ("GET /callback?... HTTP/1.1"); no "*", no "CONNECT"
    public static bool TryParseRequestLine(string line, out string method, out string target)
    {
      // Splits on single spaces, so exactly three parts are needed: GET /callback?x HTTP/1.1
      // passes, while a double space or a missing version fails. Both outputs are null unless
      // there are three parts.
      var parts = line.Split(' ');
      method = parts.Length == 3 ? parts[0] : null;
      target = parts.Length == 3 ? parts[1] : null;
      return parts.Length == 3 && method.Length > 0 && target.StartsWith("/", StringComparison.Ordinal)
        && parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits on &amp; and then on the first =. Empty pairs are skipped, a name without = maps to
    /// an empty string, and for a repeated name the first value is kept, so state=a&amp;state=b
    /// yields a. Lookups are case-sensitive.
    /// </summary>
    public static Dictionary<string, string> ParseQuery(string query)
    {
      var result = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (string pair in query.Split('&'))
      {
        if (pair.Length == 0) { continue; }
        int split = pair.IndexOf('=');
        string name = Decode(split < 0 ? pair : pair.Substring(0, split));
        if (!result.ContainsKey(name))
        {
          result[name] = split < 0 ? "" : Decode(pair.Substring(split + 1));
        }
      }
      return result;
    }

    static string Decode(string value)
    {
      // Turns + into a space before percent-decoding, so a literal plus survives only when sent as
      // %2B.
      return Uri.UnescapeDataString(value.Replace('+', ' '));
    }

    // Fixed-shape comparison, so a probe learns the same nothing either way
    static bool SameSecret(string a, string b)
    {
      // Unequal lengths return at once. Equal-length strings always run the full loop, which ORs
      // together the XOR of every character pair and ends at zero only when all pairs match.
      if (a.Length != b.Length) { return false; }
      int diff = 0;
      for (int i = 0; i < a.Length; i++) { diff |= a[i] ^ b[i]; }
      return diff == 0;
    }

    public void Dispose()
    {
      listener.Stop();
    }
  }

  /// <summary>
  /// Holds the status, content type and body of one HTTP response, plus the result that response
  /// reports, if any; only the two factories build it.
  /// </summary>
  public sealed class CallbackAnswer
  {
    CallbackAnswer(int status, string contentType, string body, CallbackResult result)
    {
      Status = status;
      ContentType = contentType;
      Body = body;
      Result = result;
    }

    public int Status { get; }
    public string ContentType { get; }
    public string Body { get; }
    public CallbackResult Result { get; }

    public static CallbackAnswer Text(int status, string text)
    {
      return new CallbackAnswer(status, "text/plain; charset=utf-8", text, null);
    }

    public static CallbackAnswer Page(int status, bool ok, string title, string message, CallbackResult result = null)
    {
      // Title and message are HTML-encoded before insertion. Replace fills every occurrence, so
      // the title appears in both the tab title and the heading. The tone selects the ok or bad
      // class that colours the heading.
      string body = PageTemplate
        .Replace("{tone}", ok ? "ok" : "bad")
        .Replace("{title}", System.Net.WebUtility.HtmlEncode(title))
        .Replace("{message}", System.Net.WebUtility.HtmlEncode(message));
      return new CallbackAnswer(status, "text/html; charset=utf-8", body, result);
    }

    public byte[] ToBytes()
    {
      // Content-Length counts the UTF-8 bytes of the body, not its characters, so non-ASCII text
      // is sized correctly.
      byte[] body = Encoding.UTF8.GetBytes(Body);
      string head = "HTTP/1.1 " + Status + " " + Reason(Status) + "\r\n"
        + "Content-Type: " + ContentType + "\r\n"
        + "Content-Length: " + body.Length + "\r\n"
        + "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n"
        + "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'\r\n"
        + "Connection: close\r\n\r\n";
      // The head is ASCII only. The buffer holds the head followed by the body, which is copied
      // into its last body-length bytes.
      byte[] response = new byte[Encoding.ASCII.GetByteCount(head) + body.Length];
      Encoding.ASCII.GetBytes(head, 0, head.Length, response, 0);
      Buffer.BlockCopy(body, 0, response, response.Length - body.Length, body.Length);
      return response;
    }

    /// <summary>
    /// The default covers 405, the only status Answer uses besides 200, 400 and 404.
    /// </summary>
    static string Reason(int status)
    {
      switch (status)
      {
        case 200: return "OK";
        case 400: return "Bad Request";
        case 404: return "Not Found";
        default: return "Method Not Allowed";
      }
    }

    /// <summary>
    /// The content security policy sent with this page allows only inline styles, so it cannot load
    /// scripts or any outside resource.
    /// </summary>
    const string PageTemplate = @"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>{title} | Mineza</title>
<style>
html { background: #03070d; }
body { margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
  background: linear-gradient(180deg, #081627, #03070d 75%); color: #e3eef9;
  font: 15px/1.6 ""Segoe UI"", system-ui, sans-serif; }
.glow { width: min(520px, calc(100% - 32px)); filter: drop-shadow(0 0 7px rgba(58, 169, 239, .55)); }
.frame { padding: 2px; background: linear-gradient(180deg, #4cb6f6, #1d6db0);
  clip-path: polygon(12px 0, 100% 0, 100% calc(100% - 12px), calc(100% - 12px) 100%, 0 100%, 0 12px); }
.in { padding: 30px 32px; text-align: center; background: linear-gradient(180deg, #071c33, #030f1d);
  clip-path: polygon(11px 0, 100% 0, 100% calc(100% - 11px), calc(100% - 11px) 100%, 0 100%, 0 11px); }
.brand { margin: 10px 0 18px; font-weight: 700; font-size: 12px; letter-spacing: .38em; color: #9ee3ff; }
h1 { margin: 0 0 8px; font-size: 22px; letter-spacing: .08em; text-transform: uppercase; }
.ok h1 { color: #4be08a; }
.bad h1 { color: #ff6b5e; }
p { margin: 0; color: #a9bfd4; }
</style>
</head>
<body>
<div class=""glow""><div class=""frame""><div class=""in {tone}"">
<svg width=""44"" height=""44"" viewBox=""0 0 32 32"" aria-hidden=""true""><path d=""M16 1.5 29 9v14l-13 7.5L3 23V9z"" fill=""#0d131c"" stroke=""#ffb12e"" stroke-width=""2"" stroke-linejoin=""round""/><path d=""M9 11.5 16 21l7-9.5"" fill=""none"" stroke=""#ffb12e"" stroke-width=""3""/><path d=""M11 8h10"" stroke=""#61d6ff"" stroke-width=""2""/></svg>
<div class=""brand"">MINEZA</div>
<h1>{title}</h1>
<p>{message}</p>
</div></div></div>
</body>
</html>";
  }

  public static class SignInErrors
  {
    public static string Describe(string error)
    {
      // Known error codes get fixed wording. Any other code is shown as sent, cut to 64 characters
      // plus an ellipsis, so a 70-character code shows only its first 64.
      switch (error)
      {
        case "access_denied": return "Sign-in was cancelled.";
        case "invalid_grant": return "The sign-in expired or was already used.";
        case "temporarily_unavailable": return "Sign-in is closed on the server right now.";
        default:
          string shown = error.Length <= 64 ? error : error.Substring(0, 64) + "...";
          return "Sign-in failed (" + shown + ").";
      }
    }
  }
}
