using System;
using System.Globalization;
using System.IO;
using System.Text;

// A small file log: what the launcher did, with the details an error
// screen doesn't have room for.
//
// The file is kept small by starting a new one once it reaches
// a set size: only the current file and one previous one are kept.
namespace Mineza.Launcher {
    public sealed class Log {
        public const Int64 MaxBytes = 1024 * 1024;

        private readonly String path;
        private readonly Object gate = new Object();

        public Log( String path ) {
            this.path = path;
        }

        /// <summary>When set, every line is also written here.</summary>
        public TextWriter Echo { get; set; }

        public void Info( String message ) {
            this.Write( "INFO", message, null );
        }

        public void Warn( String message, Exception error = null ) {
            this.Write( "WARN", message, error );
        }

        public void Error( String message, Exception error = null ) {
            this.Write( "ERROR", message, error );
        }

        private void Write( String level, String message, Exception error ) {
            var line = new StringBuilder()
                .Append( DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture ) )
                .Append( ' ' ).Append( level ).Append( ' ' ).Append( message );
            if( error != null ) {
                // The exception's full text, stack included, goes on the lines below the message.
                line.Append( Environment.NewLine ).Append( error );
            }
            line.Append( Environment.NewLine );

            // The lock keeps lines from different threads whole and makes the size check and the
            // rotation one step.
            lock( this.gate ) {
                this.Echo?.Write( line.ToString() );
                if( this.path == null ) {
                    return;
                }
                // Logging must never be what breaks the launcher.
                try {
                    var info = new FileInfo( this.path );
                    // Rotation happens before writing, so the file can go a little over MaxBytes
                    // by one line; the previous ".1" is removed first, since Move fails if the
                    // target exists.
                    if( info.Exists && info.Length >= MaxBytes ) {
                        File.Delete( this.path + ".1" );
                        File.Move( this.path, this.path + ".1" );
                    }
                    // UTF-8 without a byte order mark, so files joined by appending never carry a
                    // BOM in the middle.
                    File.AppendAllText( this.path, line.ToString(), new UTF8Encoding( false ) );
                } catch( Exception writeError ) when( writeError is IOException || writeError is UnauthorizedAccessException ) {
                    // the log is the last thing worth failing over
                }
            }
        }
    }
}
