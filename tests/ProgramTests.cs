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
            TextWriter before = Console.Error;
            Console.SetError(error);
            try { Assert.NotEqual(0, Program.Main(arguments.Split(' '))); }
            finally { Console.SetError(before); }
            Assert.Contains(message, error.ToString());
        }
    }
}
