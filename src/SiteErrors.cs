using System;

namespace Mineza.Launcher
{
    // The site answered with an error status, or couldn't be used at all.
    public class SiteException : Exception
    {
        public SiteException(int status, string message, Exception inner = null) : base(message, inner)
        {
            Status = status;
        }

        // The HTTP status, or 0 when no answer came.
        public int Status { get; }
    }

    // No connection, or no answer in time.
    public sealed class SiteUnreachableException : SiteException
    {
        public SiteUnreachableException(string message, Exception inner = null) : base(0, message, inner) { }
    }

    // The site has sign-in switched off for now.
    public sealed class SignInClosedException : SiteException
    {
        public SignInClosedException(int status, string message) : base(status, message) { }
    }

    // A transfer that kept breaking off.
    public sealed class DownloadInterruptedException : SiteException
    {
        public DownloadInterruptedException(string message, Exception inner = null) : base(0, message, inner) { }
    }

    // A file whose size or hash isn't the one the signed manifest gives.
    public sealed class DamagedDownloadException : SiteException
    {
        public DamagedDownloadException(string message) : base(0, message) { }
    }

    // The site refused the launcher token: signed out, revoked or unknown.
    public sealed class InvalidTokenException : SiteException
    {
        public InvalidTokenException(int status, string message) : base(status, message) { }
    }

    // The code exchange was refused; Error is the site's error code.
    public sealed class SignInRejectedException : Exception
    {
        public SignInRejectedException(string error) : base("the site refused the sign-in: " + error)
        {
            Error = error;
        }

        public string Error { get; }
    }

    // The install folder's drive can't hold the download; the message is the one the user sees.
    public sealed class NotEnoughSpaceException : Exception
    {
        public NotEnoughSpaceException(string message) : base(message) { }
    }
}
