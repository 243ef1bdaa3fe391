/*
 * Holds the result of a sign-in callback: Success fills Code and Failure fills Error, leaving the
 * other null. The private constructor means these two factories are the only way to create one.
 */
using System;

namespace Mineza.Launcher {
    public sealed class CallbackResult {
        public static CallbackResult Success( String code ) {
            return new CallbackResult( code, null );
        }
        public static CallbackResult Failure( String error ) {
            return new CallbackResult( null, error );
        }

        private CallbackResult( String code, String error ) {
            this.Code = code;
            this.Error = error;
        }

        public String Code { get; }
        public String Error { get; }
    }
}
