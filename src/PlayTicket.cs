using System;

namespace Mineza.Launcher
{
    // What the site hands out for one launch: the rotated sign-in, and what the guardian (or, on a
    // development run, the game itself) needs to start.
    public sealed class PlayTicket
    {
        public Account Account { get; internal set; }
        public long ExpiresInSeconds { get; internal set; }
        public LaunchBinding Binding { get; internal set; }
        public string LaunchGrant { get; internal set; }
        public bool BbssRequired { get; internal set; }
        public string BbssProfile { get; internal set; }
        public string BbssMode { get; internal set; }
        public string BbssApiOrigin { get; internal set; }
        public string BbssBuildId { get; internal set; }
        public string BbssExpiresAt { get; internal set; }
        // Only on a development run: the code the game signs in with by itself.
        public string LaunchCode { get; internal set; }
    }

    // Ties a ticket to one start of the guardian's agent.
    public sealed class LaunchBinding
    {
        LaunchBinding(string agentInstanceId, string agentChallenge)
        {
            AgentInstanceId = agentInstanceId;
            AgentChallenge = agentChallenge;
        }

        public string AgentInstanceId { get; }
        public string AgentChallenge { get; }

        // 16 random bytes give a 22-character id, 32 a 43-character challenge.
        public static LaunchBinding Create()
        {
            return new LaunchBinding(Random(16), Random(32));
        }

        static string Random(int length)
        {
            var bytes = new byte[length];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Pkce.Base64Url(bytes);
        }
    }
}
