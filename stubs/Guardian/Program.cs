// SKELETON: to be written.
namespace Mineza.StandIn.Guardian { public static class Program { public static int Main(string[] args) { return 0; } } }
