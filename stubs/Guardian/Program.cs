// Stand-in for the Blackbeard Guardian anti-cheat, BlackbeardGuardian.exe: the real one isn't
// rebuilt here. It speaks the guardian's side of src/GuardianProtocol.cs:
//   - reads the BBG1 frame from standard input, up to its end;
//   - writes the 60-byte BBL1 local secret frame (a fresh key and suffix) to the inherited pipe
//     handle of tag 12 and closes it;
//   - opens the named pipe "bbss-<suffix in hex>" and checks the launcher's proof there,
//     HMAC-SHA256 of the agent instance id (tag 3) under the key, answering the byte 1;
//   - starts the game of tag 5 (after checking it against tag 6) in the folder of tag 7 with the
//     arguments of tag 8 and its own environment;
//   - prints the BBSS_READY_V1 line and stays until the game exits, passing the game's output on
//     to its standard error.
// Any failure goes to standard error with a non-zero exit code. Under Mono the handle of tag 12
// never reaches this process (the runtime closes it), so there it ends at that step.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Mineza.StandIn.Guardian
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<int, byte[]> fields;
            try
            {
                fields = ReadFrame(Console.OpenStandardInput());
            }
            catch (Exception error) when (error is InvalidDataException || error is IOException)
            {
                return Fail("bad bootstrap frame: " + error.Message);
            }

            byte[] key = new byte[32];
            byte[] suffix = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
                random.GetBytes(suffix);
            }
            string name = "bbss-" + BitConverter.ToString(suffix).Replace("-", "").ToLowerInvariant();
            try
            {
                WriteSecret(BitConverter.ToUInt64(fields[12], 0), key, suffix);
            }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is UnauthorizedAccessException)
            {
                return Fail("can't write the local secret to handle " + BitConverter.ToUInt64(fields[12], 0) + ": " + error.Message);
            }
            // The launcher's Connect waits for this pipe to appear.
            using (var channel = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                IAsyncResult waiting = channel.BeginWaitForConnection(null, null);
                if (!waiting.AsyncWaitHandle.WaitOne(30000)) return Fail("the launcher didn't connect");
                channel.EndWaitForConnection(waiting);
                byte[] proof = new byte[32];
                int read = 0;
                while (read < proof.Length)
                {
                    int n = channel.Read(proof, read, proof.Length - read);
                    if (n == 0) return Fail("the launcher closed the channel before its proof");
                    read += n;
                }
                byte[] expected;
                using (var hmac = new HMACSHA256(key))
                    expected = hmac.ComputeHash(fields[3]);
                if (!Same(proof, expected)) return Fail("the launcher's proof is wrong");
                channel.WriteByte(1);
                channel.Flush();

                string gameExe = Text(fields[5]);
                string sha256;
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(gameExe))
                    sha256 = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (sha256 != Text(fields[6])) return Fail("the game is not the one the launcher named");

                // The game's output goes to standard error: standard output carries only the
                // ready line the launcher reads.
                var info = new ProcessStartInfo(gameExe, Text(fields[8]))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Text(fields[7]),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (Process game = Process.Start(info))
                {
                    game.OutputDataReceived += (sender, line) => { if (line.Data != null) Console.Error.WriteLine(line.Data); };
                    game.ErrorDataReceived += (sender, line) => { if (line.Data != null) Console.Error.WriteLine(line.Data); };
                    game.BeginOutputReadLine();
                    game.BeginErrorReadLine();
                    Console.Out.WriteLine("BBSS_READY_V1 game_pid=" + game.Id + " windows_session_id=" + game.SessionId
                        + " protocol=1 mode=legacy_launcher_authenticated");
                    Console.Out.Flush();
                    game.WaitForExit();
                }
            }
            return 0;
        }

        // Header "BBG1", version 1, header length 12, body length; then tags 1 to 12 in order, each
        // tag (ushort), zero (ushort), length (uint) and the bytes, little-endian.
        static Dictionary<int, byte[]> ReadFrame(Stream input)
        {
            var all = new MemoryStream();
            input.CopyTo(all);
            var reader = new BinaryReader(new MemoryStream(all.ToArray()));
            try
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BBG1" || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 12)
                    throw new InvalidDataException("not a BBG1 frame");
                if (reader.ReadUInt32() != all.Length - 12) throw new InvalidDataException("the body length is wrong");
                var fields = new Dictionary<int, byte[]>();
                for (int tag = 1; tag <= 12; tag++)
                {
                    if (reader.ReadUInt16() != tag || reader.ReadUInt16() != 0) throw new InvalidDataException("tag " + tag + " expected");
                    uint length = reader.ReadUInt32();
                    if (length > all.Length) throw new InvalidDataException("field " + tag + " is too long");
                    fields[tag] = reader.ReadBytes((int)length);
                    if (fields[tag].Length != length) throw new InvalidDataException("field " + tag + " is cut short");
                }
                if (reader.BaseStream.Position != all.Length) throw new InvalidDataException("data after tag 12");
                if (fields[12].Length != 8) throw new InvalidDataException("tag 12 is not a handle");
                return fields;
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException("the frame is cut short");
            }
        }

        static void WriteSecret(ulong handle, byte[] key, byte[] suffix)
        {
            using (var pipe = new AnonymousPipeClientStream(PipeDirection.Out, new SafePipeHandle(new IntPtr((long)handle), true)))
            {
                var frame = new MemoryStream();
                var writer = new BinaryWriter(frame);
                writer.Write(Encoding.ASCII.GetBytes("BBL1"));
                writer.Write(1u);
                writer.Write(48u);
                writer.Write(key);
                writer.Write(suffix);
                writer.Flush();
                pipe.Write(frame.ToArray(), 0, (int)frame.Length);
                pipe.Flush();
            }
        }

        static string Text(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        static bool Same(byte[] a, byte[] b)
        {
            int difference = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) difference |= a[i] ^ b[i];
            return difference == 0;
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine("BlackbeardGuardian (stand-in): " + message);
            return 2;
        }
    }
}
