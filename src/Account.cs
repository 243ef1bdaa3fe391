namespace Mineza.Launcher
{
    // Who is signed in, and the launcher token that proves it.
    public sealed class Account
    {
        public Account(string playerName, string token, string handle)
        {
            PlayerName = playerName;
            Token = token;
            Handle = handle;
        }

        public string PlayerName { get; }
        public string Token { get; }
        public string Handle { get; }
    }
}
