/*
 * Runs one browser sign-in. It opens a loopback listener and sends the browser to the site's
 * launcher sign-in page with the listener's port, a random state and a challenge. It then waits up
 * to ten minutes for the callback and trades the returned code, plus the secret verifier, for an
 * account. Failures meant for the user are raised as SignInFailedException.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
  public sealed class SignInFailedException : Exception
  {
    public SignInFailedException(string message) : base(message) { }
  }

  // The native launcher opens the browser and waits for the website's callback
  public sealed class SignInFlow
  {
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    readonly SiteClient site;

    public SignInFlow(SiteClient site)
    {
      this.site = site;
    }

    // The machine's own name, cut to 64 characters.
    public static string DeviceName
    {
      get
      {
        string name = Environment.MachineName;
        return name.Length <= 64 ? name : name.Substring(0, 64);
      }
    }

    public async Task<Account> RunAsync(Action<Uri> openBrowser, CancellationToken cancel)
    {
      var pkce = Pkce.Create();
      CallbackResult outcome;
      using (var callback = new LoopbackCallback())
      using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel))
      {
        // The linked source cancels the wait after ten minutes or as soon as the caller cancels.
        limit.CancelAfter(Timeout);
        try
        {
          openBrowser(site.Url("/auth/launcher?port=" + callback.Port
            + "&state=" + pkce.State + "&challenge=" + pkce.Challenge));
        }
        catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is System.IO.FileNotFoundException)
        {
          throw new SignInFailedException("Windows couldn't open a web browser (" + e.Message + ").");
        }

        try
        {
          // A cancellation the caller did not request can only come from the time limit, so it
          // becomes a sign-in failure; a caller's own cancellation passes through unchanged.
          outcome = await callback.WaitAsync(pkce.State, limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
          throw new SignInFailedException("Sign-in timed out: nothing came back from the browser in 10 minutes.");
        }
      }
      // The listener is already closed here. A reported error ends the flow without contacting the
      // site; only a code leads to the exchange.
      if (outcome.Error != null) { throw new SignInFailedException(SignInErrors.Describe(outcome.Error)); }
      return await site.ExchangeCodeAsync(outcome.Code, pkce.Verifier, DeviceName, cancel).ConfigureAwait(false);
    }
  }
}
