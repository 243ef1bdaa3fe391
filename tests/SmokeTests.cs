using Xunit;
namespace Mineza.Launcher.Tests { public class SmokeTests { [Fact] public void Runs() { Assert.Equal("1 file", Format.Count(1, "file")); } } }
