/*
 * Parses the launcher's command line into read-only options and keeps the raw arguments so a
 * restarted launcher can receive them again. Flags with values take the next argument, unknown
 * flags are rejected, and the site address is checked and normalised by ParseSite. The two
 * development flags are allowed only when the site is on this computer.
 */
using System;
using System.Collections.Generic;

// The launcher's own command line.
namespace Mineza.Launcher {
    public sealed class LauncherOptions {
        public const String DefaultSite = "https://play.game.example";

        public const String SiteFlag = "--site";
        public const String InstallDirFlag = "--install-dir";
        public const String DataDirFlag = "--data-dir";
        public const String InstallFlag = "--install";
        public const String UpdatedFlag = "--updated";
        public const String HeadlessUpdateFlag = "--headless-update";
        public const String DevNoGuardianFlag = "--dev-no-guardian";
        public const String SignInWithFlag = "--sign-in-with";

        public Uri Site { get; private set; } = new Uri( DefaultSite );
        public Boolean SiteGiven { get; private set; }
        public String InstallDir { get; private set; }
        public String DataDir { get; private set; }
        public Boolean Install { get; private set; }
        public Boolean Updated { get; private set; }
        public Boolean HeadlessUpdate { get; private set; }
        public Boolean DevNoGuardian { get; private set; }
        public String SignInWith { get; private set; }
        /// <summary>
        /// Holds the full original list, which the controller passes on when it starts the copied
        /// or updated launcher.
        /// </summary>
        public IReadOnlyList<String> Arguments { get; private set; } = new String[0];

        public static LauncherOptions Parse( IList<String> args ) {
            // The arguments are copied into a new list, so later changes to args don't affect
            // Arguments.
            var parsed = new LauncherOptions { Arguments = new List<String>( args ) };
            for( Int32 i = 0; i < args.Count; i++ ) {
                // A repeated flag overwrites the earlier value, so the last occurrence wins;
                // anything that isn't a known flag, including a stray value, throws.
                switch( args[i] ) {
                    case SiteFlag:
                        parsed.Site = ParseSite( Value( args, ref i ) );
                        parsed.SiteGiven = true;
                        break;
                    case InstallDirFlag:
                        parsed.InstallDir = Value( args, ref i );
                        break;
                    case DataDirFlag:
                        parsed.DataDir = Value( args, ref i );
                        break;
                    // Internal: used by the launcher when it copies itself
                    // into the Mineza folder on first install.
                    case InstallFlag:
                        parsed.Install = true;
                        break;
                    case UpdatedFlag:
                        parsed.Updated = true;
                        break;
                    case HeadlessUpdateFlag:
                        parsed.HeadlessUpdate = true;
                        break;
                    case DevNoGuardianFlag:
                        parsed.DevNoGuardian = true;
                        break;
                    case SignInWithFlag:
                        parsed.SignInWith = Value( args, ref i );
                        break;
                    default:
                        throw new ArgumentException( "Unknown option: " + args[i] );
                }
            }
            // Checked after the loop, so the order of --site and the development flags doesn't
            // matter; without --site the default site is tested and fails.
            if( ( parsed.DevNoGuardian || parsed.SignInWith != null ) && !parsed.Site.IsLoopback ) {
                throw new ArgumentException( "--dev-no-guardian and --sign-in-with are for a site on this computer only" );
            }
            return parsed;
        }

        /// <summary>
        /// The one accepted form: an https address, without a query, fragment
        /// or credentials. Plain http is only allowed for this computer itself,
        /// for testing against a local copy of the site.
        /// </summary>
        public static Uri ParseSite( String value ) {
            // Rejects relative addresses, schemes other than http and https, and any query,
            // fragment or user info.
            if( !Uri.TryCreate( value, UriKind.Absolute, out Uri uri )
                    || ( uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp )
                    || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0 ) {
                throw new ArgumentException( "--site needs a web address like " + DefaultSite );
            }
            if( uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback ) {
                throw new ArgumentException( "--site must use https (plain http only for localhost)" );
            }
            return new Uri( uri.GetLeftPart( UriPartial.Path ).TrimEnd( '/' ) );
        }

        private static String Value( IList<String> args, ref Int32 i ) {
            // A missing value or a following flag both count as no value: "--site --install"
            // throws "--site needs a value".
            if( i + 1 >= args.Count || args[i + 1].StartsWith( "--", StringComparison.Ordinal ) ) {
                throw new ArgumentException( args[i] + " needs a value" );
            }
            // Advances i past the value so the parse loop doesn't treat it as a flag.
            return args[++i];
        }
    }
}
