using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Mineza.Launcher
{
    // SKELETON: to be written.
    public sealed class GuardianException : Exception
    {
        public GuardianException(string message) : base(message) { }
        public GuardianException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class GuardianChild : IDisposable
    {
        public static GuardianChild Start(string exe, string workingDirectory, IDictionary<string, string> environment) { throw new NotImplementedException(); }
        public Process Process { get; }
        public Stream Stdin { get; }
        public Stream Stdout { get; }
        public Stream Stderr { get; }
        public Stream Secret { get; }
        public ulong ChildSecretWriteHandle { get; }
        public void Dispose() { }
    }

    public sealed class GuardianChannel : IDisposable
    {
        public static GuardianChannel Connect(byte[] suffix, byte[] key, string agentInstanceId) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public sealed class GuardianLaunch : IDisposable
    {
        public GuardianLaunch(GuardianChild child, Process gameProcess, GuardianChannel channel) { }
        public int GamePid { get; }
        public bool Supervise() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
