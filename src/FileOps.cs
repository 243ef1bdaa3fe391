using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Mineza.Launcher
{
    public static class FileHash
    {
        // Lowercase hex SHA-256 of a file's bytes; progress gets the bytes hashed so far.
        public static string Sha256(string path, CancellationToken cancel, IProgress<long> progress)
        {
            using (var sha = new SHA256Cng())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 16))
            {
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    done += read;
                    progress?.Report(done);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static string Hex(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) { text.Append(b.ToString("x2")); }
            return text.ToString();
        }
    }

    public static class FileOps
    {
        // False when the file is still there afterwards (in use, or refused).
        public static bool TryDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Writes beside the file and moves it into place, so a reader finds the old bytes or the
        // new ones, never half of them.
        public static void WriteAllBytes(string path, byte[] bytes)
        {
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            MoveIntoPlace(temporary, path);
        }

        // Takes the place of path, whether or not a file is there yet.
        public static void MoveIntoPlace(string source, string path)
        {
            if (File.Exists(path)) { File.Replace(source, path, null); }
            else { File.Move(source, path); }
        }
    }
}
