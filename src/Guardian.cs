using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Mineza.Launcher
{
    public sealed class GuardianException : Exception
    {
        public GuardianException(string message) : base(message) { }
        public GuardianException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// The guardian process with its three standard streams, and the pipe it writes the local
    /// channel secret into: the write end is inherited by the child, the read end stays here.
    /// </summary>
    public sealed class GuardianChild : IDisposable
    {
        GuardianChild(Process process, AnonymousPipeServerStream secret, ulong childSecretWriteHandle)
        {
            Process = process;
            Stdin = process.StandardInput.BaseStream;
            Stdout = process.StandardOutput.BaseStream;
            Stderr = process.StandardError.BaseStream;
            Secret = secret;
            ChildSecretWriteHandle = childSecretWriteHandle;
        }

        public static GuardianChild Start(string exe, string workingDirectory, IDictionary<string, string> environment)
        {
            var secret = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            try
            {
                var info = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                foreach (KeyValuePair<string, string> pair in environment)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
                ulong handle = (ulong)secret.ClientSafePipeHandle.DangerousGetHandle().ToInt64();
                Process process = Process.Start(info);
                // Only the child holds the write end from now on, so its exit ends the launcher's
                // read.
                secret.DisposeLocalCopyOfClientHandle();
                return new GuardianChild(process, secret, handle);
            }
            catch
            {
                secret.Dispose();
                throw;
            }
        }

        public Process Process { get; }
        public Stream Stdin { get; }
        public Stream Stdout { get; }
        public Stream Stderr { get; }
        public Stream Secret { get; }
        public ulong ChildSecretWriteHandle { get; }

        public void Dispose()
        {
            Secret.Dispose();
            Stdin.Dispose();
            Stdout.Dispose();
            Stderr.Dispose();
            Process.Dispose();
        }
    }

    /// <summary>
    /// The launcher's end of the guardian's local channel: the named pipe "bbss-" + the suffix in
    /// hex. The launcher proves itself with HMAC-SHA256 of the agent instance id under the key, and
    /// the guardian answers one byte, 1, when the proof holds.
    /// </summary>
    public sealed class GuardianChannel : IDisposable
    {
        readonly NamedPipeClientStream pipe;
        readonly byte[] key;

        GuardianChannel(NamedPipeClientStream pipe, byte[] key)
        {
            this.pipe = pipe;
            this.key = key;
        }

        /// <summary>Takes over key: it is wiped when the channel is disposed.</summary>
        public static GuardianChannel Connect(byte[] suffix, byte[] key, string agentInstanceId)
        {
            var pipe = new NamedPipeClientStream(".", "bbss-" + BitConverter.ToString(suffix).Replace("-", "").ToLowerInvariant(),
                // Asynchronous, so that disposing the channel ends a read still waiting on it.
                PipeDirection.InOut, PipeOptions.Asynchronous);
            var channel = new GuardianChannel(pipe, key);
            try
            {
                pipe.Connect(10000);
                byte[] proof;
                using (var hmac = new HMACSHA256(key))
                    proof = hmac.ComputeHash(Encoding.UTF8.GetBytes(agentInstanceId));
                pipe.Write(proof, 0, proof.Length);
                pipe.Flush();
                Array.Clear(proof, 0, proof.Length);
                if (pipe.ReadByte() != 1)
                    throw new GuardianException("Blackbeard Guardian refused the local channel.");
                return channel;
            }
            catch
            {
                channel.Dispose();
                throw;
            }
        }

        /// <summary>Blocks until the guardian closes its end, or this channel is disposed.</summary>
        internal void WaitUntilClosed()
        {
            byte[] buffer = new byte[256];
            try
            {
                while (pipe.Read(buffer, 0, buffer.Length) > 0) { }
            }
            catch (Exception error) when (error is IOException || error is ObjectDisposedException
                || error is InvalidOperationException || error is OperationCanceledException)
            {
            }
        }

        public void Dispose()
        {
            Array.Clear(key, 0, key.Length);
            pipe.Dispose();
        }
    }

    /// <summary>A protected game session: the guardian, the game it started, and the channel to it.</summary>
    public sealed class GuardianLaunch : IDisposable
    {
        readonly GuardianChild child;
        readonly Process game;
        readonly GuardianChannel channel;

        public GuardianLaunch(GuardianChild child, Process gameProcess, GuardianChannel channel)
        {
            this.child = child;
            game = gameProcess;
            this.channel = channel;
            GamePid = gameProcess.Id;
        }

        public int GamePid { get; }

        /// <summary>
        /// Blocks until the game, the guardian or the channel ends. True when the game closed;
        /// otherwise the game is killed, since it must not go on unprotected.
        /// </summary>
        public bool Supervise()
        {
            using (var ended = new ManualResetEvent(false))
            {
                EventHandler exited = delegate { SetQuietly(ended); };
                game.EnableRaisingEvents = true;
                game.Exited += exited;
                child.Process.EnableRaisingEvents = true;
                child.Process.Exited += exited;
                var watcher = new Thread(delegate () { channel.WaitUntilClosed(); SetQuietly(ended); });
                watcher.IsBackground = true;
                watcher.Start();
                // Checked after subscribing, so an exit just before cannot be missed.
                if (!game.HasExited && !child.Process.HasExited) ended.WaitOne();
                game.Exited -= exited;
                child.Process.Exited -= exited;
            }
            if (game.HasExited) return true;
            try
            {
                game.Kill();
                game.WaitForExit(5000);
            }
            catch (Exception error) when (error is InvalidOperationException || error is System.ComponentModel.Win32Exception)
            {
                // It exited meanwhile.
            }
            return false;
        }

        static void SetQuietly(ManualResetEvent ended)
        {
            // The channel watcher may end after Supervise has returned and disposed the event.
            try { ended.Set(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            channel.Dispose();
            game.Dispose();
            child.Dispose();
        }
    }
}
