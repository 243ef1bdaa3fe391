// Stand-in for the game's website, run as a program:
//   mono SiteStandIn.exe --release DIR --port N [--version V] [--keep PATH]... [--refuse-sign-in] [--player NAME]
// Serves DIR at http://127.0.0.1:N until it is stopped (Ctrl+C). See SiteServer.cs.
using System;
using System.Threading;

namespace Mineza.StandIn.Site
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string release = null;
            int port = 0;
            string version = null, player = null;
            bool refuse = false;
            var keep = new System.Collections.Generic.List<string>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--release": release = args[++i]; break;
                        case "--port": port = int.Parse(args[++i]); break;
                        case "--version": version = args[++i]; break;
                        case "--keep": keep.Add(args[++i]); break;
                        case "--refuse-sign-in": refuse = true; break;
                        case "--player": player = args[++i]; break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
                if (release == null || port == 0) { throw new ArgumentException("--release and --port are needed"); }
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: SiteStandIn.exe --release DIR --port N [--version V] [--keep PATH]... [--refuse-sign-in] [--player NAME]");
                return 2;
            }

            var server = new SiteServer(release) { RefuseSignIn = refuse };
            if (version != null) { server.Version = version; }
            if (player != null) { server.PlayerName = player; }
            foreach (string path in keep) { server.Keep.Add(path); }
            Uri address = server.Start(port);
            Console.WriteLine("Website stand-in serving " + release + " at " + address);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
