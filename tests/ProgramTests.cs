/*
 * Checks that Program.Main returns 2 and writes the matching message to standard error for a
 * --site address that isn't a web address and for an unknown option.
 */
using System;
using System.IO;
using Xunit;

namespace Mineza.Launcher.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("--site ftp://x", "--site needs a web address")]
        [InlineData("--colour blue", "Unknown option: --colour")]
        public void ABadOptionEndsWithItsMessage(string arguments, string message)
        {
            var error = new StringWriter();
            // Standard error is captured and restored in finally, so later tests write to the real
            // stream even if Main throws.
            TextWriter before = Console.Error;
            Console.SetError(error);
            Environment.SetEnvironmentVariable("DISPLAY", null); // no screen, so Program.Tell's error box cannot wait for a click
            try { Assert.Equal(2, Program.Main(arguments.Split(' '))); }
            finally { Console.SetError(before); }
            Assert.Contains(message, error.ToString());
        }
    }
}
