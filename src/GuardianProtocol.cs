/*
 * Hands a launch bootstrap to a guardian helper process and checks what it started. Start first
 * checks that the ticket and manifest agree and hashes both executables. It then starts the child,
 * writes the frame from BuildFrame to the child's stdin and closes it, reads a 60-byte secret
 * frame from a separate stream, and connects a channel with that secret. Next it waits up to 30
 * seconds for one ready line on stdout and checks the named game process before returning a
 * GuardianLaunch. Any failure disposes the channel, kills and disposes the child, and surfaces as
 * GuardianException, and secret byte buffers are zeroed on the way.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Mineza.Launcher
{
    // Launcher-side protocol endpoint for Blackbeard Guardian: builds the
    // bootstrap frame, reads the local channel secret, checks the ready line
    // and the game process the guardian started.
    public static class GuardianProtocol
    {
        /// <summary>
        /// Strict UTF-8 with no byte-order mark: throwOnInvalidBytes makes an unpaired surrogate
        /// throw EncoderFallbackException during encoding, which Field turns into a
        /// GuardianException.
        /// </summary>
        private static readonly UTF8Encoding Utf8 =
            new UTF8Encoding(false, true);
        /// <summary>
        /// Anchored at both ends, so the whole line must match. Each number may be up to 10 digits,
        /// which can exceed uint, so Start still parses it and caps it at int.MaxValue:
        /// game_pid=9999999999 matches here but fails uint.TryParse.
        /// </summary>
        private static readonly Regex Ready = new Regex(
            "^BBSS_READY_V1 game_pid=([1-9][0-9]{0,9}) " +
            "windows_session_id=([0-9]{1,10}) protocol=1 " +
            "mode=legacy_launcher_authenticated$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Limit on the whole frame, including its 12-byte header.
        /// </summary>
        private const int MaxFrame = 65536;
        /// <summary>
        /// BuildFrame compares this with the UTF-16 length, while Field compares it with the
        /// encoded byte count, so non-ASCII arguments can pass the first check and still be
        /// rejected by the second.
        /// </summary>
        private const int MaxGameArguments = 8192;

        /// <summary>
        /// Validates every input up front, then writes fields tagged 1 to 12 in fixed order. Each
        /// field is a ushort tag, a ushort zero, a uint length and the payload, little-endian as
        /// BinaryWriter always writes. The result is wrapped in a 12-byte header. The caller owns
        /// the returned array and should clear it; the intermediate body is zeroed here.
        /// </summary>
        public static byte[] BuildFrame(
            string apiOrigin, string grant, LaunchBinding binding,
            string gameExe, string gameSha256, string workingDirectory,
            string gameArguments, string buildId, uint launcherPid,
            ulong secretWriteHandle)
        {
            // One combined check with one message. Null grant, gameExe or workingDirectory become
            // "" so they fail the regex or IsPathRooted instead of throwing
            // NullReferenceException.
            if (apiOrigin != "https://api.bbss.cloud"
                || binding == null
                || !ValidBase64Url(binding.AgentInstanceId, 22)
                || !ValidBase64Url(binding.AgentChallenge, 43)
                || !Regex.IsMatch(grant ?? "",
                    "^bbg1_[A-Za-z0-9_-]{43}$",
                    RegexOptions.CultureInvariant)
                || !Path.IsPathRooted(gameExe ?? "")
                || !Path.IsPathRooted(workingDirectory ?? "")
                || !IsLowerHex(gameSha256, 64)
                || !IsLowerHex(buildId, 64)
                || launcherPid == 0
                || secretWriteHandle == 0)
                throw new GuardianException(
                    "The server sent an invalid protected-launch bootstrap.");
            // Null arguments are allowed and are sent as an empty field.
            if ((gameArguments ?? "").Length > MaxGameArguments)
                throw new GuardianException(
                    "The protected-launch command is too long.");

            byte[] unframed;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Utf8))
            {
                // Paths are sent as GetFullPath results. Field rejects null, NUL, CR or LF, and
                // payloads over each byte limit, so a bad value aborts the frame partway through.
                Field(w, 1, apiOrigin, 256);
                Field(w, 2, grant, 128);
                Field(w, 3, binding.AgentInstanceId, 128);
                Field(w, 4, binding.AgentChallenge, 128);
                Field(w, 5, Path.GetFullPath(gameExe), 32768);
                Field(w, 6, gameSha256, 64);
                Field(w, 7, Path.GetFullPath(workingDirectory), 32768);
                Field(w, 8, gameArguments ?? "", MaxGameArguments);
                Field(w, 9, buildId, 64);
                // Tag 10 is written inline in the same tag, zero, length, payload layout, with a
                // length of 1 and a single byte.
                w.Write((ushort)10); w.Write((ushort)0); w.Write((uint)1);
                w.Write((byte)2); // legacy_launcher_authenticated
                // BitConverter follows the machine's byte order while BinaryWriter is always
                // little-endian; the two agree on little-endian hosts.
                RawField(w, 11, BitConverter.GetBytes(launcherPid), 4);
                RawField(w, 12, BitConverter.GetBytes(secretWriteHandle), 8);
                w.Flush();
                unframed = ms.ToArray();
            }
            // Example: a 65,530-byte body plus the 12-byte header is 65,542, over 65,536, so it is
            // rejected after the body is zeroed.
            if (unframed.Length + 12 > MaxFrame)
            {
                Array.Clear(unframed, 0, unframed.Length);
                throw new GuardianException(
                    "The protected-launch bootstrap is too large.");
            }
            // Header: four magic bytes, ushort 1, ushort 12 (the header's own size), then the body
            // length as a uint, for 4 + 2 + 2 + 4 = 12 bytes.
            using (MemoryStream ms = new MemoryStream(unframed.Length + 12))
            using (BinaryWriter w = new BinaryWriter(ms, Utf8))
            {
                w.Write(new byte[] { (byte)'B', (byte)'B', (byte)'G',
                    (byte)'1' });
                w.Write((ushort)1); w.Write((ushort)12);
                w.Write((uint)unframed.Length);
                w.Write(unframed);
                w.Flush();
                byte[] frame = ms.ToArray();
                Array.Clear(unframed, 0, unframed.Length);
                return frame;
            }
        }

        /// <summary>
        /// Blocks until the guardian reports ready, or for at most about 30 seconds for the ready
        /// line plus up to 15 seconds on each secret read. On success, the returned GuardianLaunch
        /// owns the child, the game Process and the channel, and the caller must dispose them.
        /// </summary>
        public static GuardianLaunch Start(
            string installDirectory, FilesManifest manifest,
            PlayTicket ticket, Uri site)
        {
            DateTimeOffset ticketExpiry;
            // Runs before anything is started. The expiry is parsed as UTC with the invariant
            // culture, and an unparseable or already-past expiry fails the same way as a mismatch.
            if (manifest == null || ticket == null
                || !ticket.BbssRequired
                || ticket.BbssProfile != "driverless-v1"
                || ticket.BbssMode != "legacy_launcher_authenticated"
                || manifest.BbssApiOrigin != ticket.BbssApiOrigin
                || manifest.BuildId != ticket.BbssBuildId
                || !DateTimeOffset.TryParse(ticket.BbssExpiresAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal
                    | DateTimeStyles.AssumeUniversal, out ticketExpiry)
                || ticketExpiry <= DateTimeOffset.UtcNow)
                throw new GuardianException(
                    "The signed release and protected login ticket do not agree.");
            string guardian = ManifestPath.Resolve(
                installDirectory, manifest.Guardian.Path);
            // Returns null when the manifest lists no such file; VerifyFile then reports the game
            // as missing or damaged, so gameManifest is non-null from here on.
            ManifestFile gameManifest = FindFile(manifest, "Game/Mineza.exe");
            string game = InstallFolder.GameExePath(installDirectory);
            // Both files are checked against the manifest before any process starts.
            VerifyFile(guardian, manifest.Guardian,
                "Blackbeard Guardian");
            VerifyFile(game, gameManifest, "game executable");

            // Kept null until created so the catch and finally blocks know which resources exist.
            GuardianChild child = null;
            GuardianChannel channel = null;
            byte[] frame = null;
            byte[] localSecret = null;
            byte[] localSuffix = null;
            try
            {
                child = GuardianChild.Start(
                    guardian, Path.GetFullPath(installDirectory),
                    Game.LaunchEnvironment(ticket, site, true));
                uint launcherPid;
                using (Process current = Process.GetCurrentProcess())
                    launcherPid = (uint)current.Id;
                frame = BuildFrame(ticket.BbssApiOrigin, ticket.LaunchGrant,
                    ticket.Binding, game, gameManifest.Sha256,
                    Path.GetDirectoryName(game), "", manifest.BuildId,
                    launcherPid, child.ChildSecretWriteHandle);
                // Neither reader detects byte-order marks, and both leave the child's streams open
                // when they are disposed.
                StreamReader error = new StreamReader(
                    child.Stderr, Utf8, false, 1024, true);
                StreamReader output = new StreamReader(
                    child.Stdout, Utf8, false, 1024, true);
                // Stderr is drained from before the frame is written, so the child's stderr pipe
                // keeps being read while Start waits on other streams.
                Thread errorDrainer = new Thread(delegate () { Drain(error); });
                errorDrainer.IsBackground = true; errorDrainer.Start();
                // Disposing stdin after the full frame gives the child end-of-input; the secret is
                // read only afterwards.
                child.Stdin.Write(frame, 0, frame.Length);
                child.Stdin.Flush();
                child.Stdin.Dispose();
                Array.Clear(frame, 0, frame.Length);
                // If this throws after the key was assigned, the out variables still hold it, so
                // the finally below can clear it.
                ReadLocalSecret(child.Secret, out localSecret, out localSuffix);
                child.Secret.Dispose();
                // The key is handed to the channel and is not cleared here; the finally clears it
                // only when no channel was made.
                channel = GuardianChannel.Connect(
                    localSuffix, localSecret, ticket.Binding.AgentInstanceId);
                Array.Clear(localSuffix, 0, localSuffix.Length);
                string ready = null;
                Exception readError = null;
                // The read runs on a background thread so that Join can bound the wait; a read
                // that never returns leaves a thread that does not keep the process alive.
                Thread reader = new Thread(delegate ()
                {
                    try { ready = ReadLine(output, 512); }
                    catch (Exception ex) { readError = ex; }
                });
                reader.IsBackground = true; reader.Start();
                if (!reader.Join(30000))
                    throw new GuardianException(
                        "Blackbeard Guardian did not become ready in time.");
                // ReadLine throws InvalidDataException for non-printable bytes or a line over 512
                // characters, which is reported as an invalid response.
                if (readError != null)
                    throw new GuardianException(
                        "Blackbeard Guardian returned an invalid readiness response.");
                // A null line means the stream ended before any character, and matching "" fails.
                Match match = Ready.Match(ready ?? "");
                uint pid;
                uint session;
                if (!match.Success
                    || !uint.TryParse(match.Groups[1].Value, out pid)
                    || pid > int.MaxValue
                    || !uint.TryParse(match.Groups[2].Value, out session)
                    || session > int.MaxValue)
                    throw new GuardianException(
                        "Blackbeard Guardian returned an invalid readiness response.");
                // Throws when no such process exists; that exception is not a GuardianException,
                // so it is wrapped as "Protected launch failed."
                Process gameProcess = Process.GetProcessById((int)pid);
                try
                {
                    // The guardian, the game and this launcher must all be alive in the session
                    // named by the ready line, and the game's main module must be the verified
                    // executable, compared case-insensitively. MainModule can throw when access is
                    // denied, which also lands in the catch below.
                    using (Process current = Process.GetCurrentProcess())
                    if (child.Process.HasExited || gameProcess.HasExited
                        || gameProcess.SessionId != session
                        || child.Process.SessionId != gameProcess.SessionId
                        || current.SessionId != gameProcess.SessionId
                        || !string.Equals(Path.GetFullPath(
                            gameProcess.MainModule.FileName),
                            Path.GetFullPath(game),
                            StringComparison.OrdinalIgnoreCase))
                        throw new GuardianException(
                            "Blackbeard Guardian launched an unexpected game process.");
                }
                catch
                {
                    // The process handle is not yet owned by a GuardianLaunch, so it is released
                    // here before rethrowing.
                    gameProcess.Dispose();
                    throw;
                }
                // Stdout is drained only after the ready line, so nothing else reads it while
                // ReadLine is running.
                Thread outputDrainer = new Thread(delegate ()
                {
                    Drain(output);
                });
                outputDrainer.IsBackground = true; outputDrainer.Start();
                return new GuardianLaunch(child, gameProcess, channel);
            }
            catch (GuardianException)
            {
                // A GuardianException keeps its message and passes through after cleanup; any
                // other exception is wrapped with the generic message below.
                if (channel != null) channel.Dispose();
                TryKill(child == null ? null : child.Process);
                if (child != null) child.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                if (channel != null) channel.Dispose();
                TryKill(child == null ? null : child.Process);
                if (child != null) child.Dispose();
                throw new GuardianException("Protected launch failed.", ex);
            }
            finally
            {
                // Runs on success as well: the frame and suffix are always cleared, and the key
                // survives only when a channel now owns it.
                if (frame != null) Array.Clear(frame, 0, frame.Length);
                if (localSuffix != null)
                    Array.Clear(localSuffix, 0, localSuffix.Length);
                if (channel == null && localSecret != null)
                    Array.Clear(localSecret, 0, localSecret.Length);
            }
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the first matching entry.
        /// </summary>
        private static ManifestFile FindFile(
            FilesManifest manifest, string path)
        {
            foreach (ManifestFile file in manifest.Files)
                if (string.Equals(file.Path, path,
                    StringComparison.OrdinalIgnoreCase))
                    return file;
            return null;
        }

        /// <summary>
        /// Writes one text field. The encoded copy is zeroed after writing, although the bytes
        /// remain in the writer's stream.
        /// </summary>
        private static void Field(BinaryWriter writer, ushort tag,
            string value, int maximumBytes)
        {
            if (value == null || value.IndexOfAny(
                new char[] { '\0', '\r', '\n' }) >= 0)
                throw new GuardianException(
                    "The protected-launch bootstrap contains invalid text.");
            byte[] bytes;
            try { bytes = Utf8.GetBytes(value); }
            catch (EncoderFallbackException ex)
            {
                throw new GuardianException(
                    "The protected-launch bootstrap contains invalid text.", ex);
            }
            if (bytes.Length > maximumBytes)
                throw new GuardianException(
                    "The protected-launch bootstrap contains an oversized field.");
            writer.Write(tag); writer.Write((ushort)0);
            writer.Write((uint)bytes.Length); writer.Write(bytes);
            Array.Clear(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes one binary field whose payload must be exactly exactLength bytes.
        /// </summary>
        private static void RawField(BinaryWriter writer, ushort tag,
            byte[] value, int exactLength)
        {
            if (value == null || value.Length != exactLength)
                throw new GuardianException(
                    "The protected-launch bootstrap contains an invalid binary field.");
            writer.Write(tag); writer.Write((ushort)0);
            writer.Write((uint)value.Length); writer.Write(value);
        }

        /// <summary>
        /// Accepts only the URL-safe base64 alphabet without '=' padding, from minimum to 128
        /// characters. Example: a 21-character agent instance id fails the minimum of 22.
        /// </summary>
        private static bool ValidBase64Url(string value, int minimum)
        {
            if (value == null || value.Length < minimum
                || value.Length > 128) return false;
            foreach (char c in value)
            {
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9') || c == '_' || c == '-'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Exact length and lowercase only, so an uppercase SHA-256 string is rejected.
        /// </summary>
        private static bool IsLowerHex(string value, int length)
        {
            if (value == null || value.Length != length) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            return true;
        }

        /// <summary>
        /// The frame is 60 bytes: four magic bytes, uint 1, uint 48 (the payload size), then a
        /// 32-byte key at offset 12 and a 16-byte suffix at offset 44, and 32 + 16 = 48. The stream
        /// must then close with no more bytes.
        /// </summary>
        private static void ReadLocalSecret(Stream stream, out byte[] key,
            out byte[] suffix)
        {
            key = null;
            suffix = null;
            byte[] header = new byte[60];
            try
            {
                ReadExact(stream, header, 15000);
                if (header[0] != 'B' || header[1] != 'B'
                    || header[2] != 'L' || header[3] != '1'
                    || header[4] != 1 || header[5] != 0 || header[6] != 0
                    || header[7] != 0
                    || header[8] != 48 || header[9] != 0 || header[10] != 0
                    || header[11] != 0)
                    throw new GuardianException(
                        "Blackbeard Guardian returned an invalid local secret frame.");
                key = new byte[32]; suffix = new byte[16];
                Buffer.BlockCopy(header, 12, key, 0, 32);
                Buffer.BlockCopy(header, 44, suffix, 0, 16);
                RequireEndOfStream(stream, 15000);
            }
            finally { Array.Clear(header, 0, header.Length); }
        }

        private static void RequireEndOfStream(Stream stream, int timeoutMs)
        {
            byte[] extra = new byte[1];
            try
            {
                Task<int> read = stream.ReadAsync(extra, 0, 1);
                if (!read.Wait(timeoutMs))
                    throw new GuardianException(
                        "Blackbeard Guardian did not close its local secret channel.");
                if (read.Result != 0)
                    throw new GuardianException(
                        "Blackbeard Guardian returned an invalid local secret frame.");
            }
            finally { Array.Clear(extra, 0, extra.Length); }
        }

        /// <summary>
        /// One 15-second budget covers all reads: if 9,000 ms have passed, the next read may wait
        /// at most 6,000 ms. A zero-byte read means the stream closed early.
        /// </summary>
        private static void ReadExact(Stream stream, byte[] buffer,
            int timeoutMs)
        {
            int offset = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (offset < buffer.Length)
            {
                // Math.Min keeps the cast from overflowing int after very long waits.
                int remaining = timeoutMs - (int)Math.Min(timeoutMs,
                    watch.ElapsedMilliseconds);
                if (remaining <= 0)
                    throw new GuardianException(
                        "Blackbeard Guardian did not provide its local channel secret in time.");
                Task<int> r = stream.ReadAsync(buffer, offset,
                    buffer.Length - offset);
                if (!r.Wait(remaining))
                    throw new GuardianException(
                        "Blackbeard Guardian did not provide its local channel secret in time.");
                if (r.Result <= 0)
                    throw new GuardianException(
                        "Blackbeard Guardian closed its local secret channel.");
                offset += r.Result;
            }
        }

        /// <summary>
        /// The size check runs before hashing, so a size mismatch skips the hash. The hash is
        /// compared ordinally, so its case must match the manifest value.
        /// </summary>
        private static void VerifyFile(string path, ManifestFile expected,
            string label)
        {
            FileInfo info = new FileInfo(path);
            if (expected == null || !info.Exists
                || info.Length != expected.Size
                || FileHash.Sha256(path, CancellationToken.None, null)
                != expected.Sha256)
                throw new GuardianException(
                    "The " + label + " is missing or damaged. "
                    + "Repair Mineza before launching.");
        }

        /// <summary>
        /// LF ends the line and CR is skipped; any other character must be printable ASCII from 32
        /// to 126. End of stream gives null when nothing was read, otherwise the partial line. With
        /// maximum 512, a 512-character line is accepted, and a 513th character throws at the loop
        /// check.
        /// </summary>
        private static string ReadLine(TextReader reader, int maximum)
        {
            StringBuilder line = new StringBuilder();
            while (line.Length <= maximum)
            {
                int value = reader.Read();
                if (value < 0)
                    return line.Length == 0 ? null : line.ToString();
                if (value == 10) return line.ToString();
                if (value == 13) continue;
                if (value < 32 || value > 126)
                    throw new InvalidDataException();
                line.Append((char)value);
            }
            throw new InvalidDataException();
        }

        /// <summary>
        /// Reads and discards until end of stream. Read errors, such as a stream closed by
        /// disposal, end it silently.
        /// </summary>
        private static void Drain(TextReader reader)
        {
            char[] buffer = new char[1024];
            try
            {
                while (reader.Read(buffer, 0, buffer.Length) > 0) { }
            }
            catch (Exception)
            {
            }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }

        /// <summary>
        /// Errors are swallowed because the process may exit between the check and Kill.
        /// </summary>
        private static void TryKill(Process process)
        {
            try { if (process != null && !process.HasExited) process.Kill(); }
            catch (Exception) { }
        }
    }
}
