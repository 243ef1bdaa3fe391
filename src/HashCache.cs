/*
 * Keeps SHA-256 results keyed by relative path in memory and persists them as a tab-separated text
 * file: a header line, a root line, an optional version line, then one line per file. Load skips
 * any malformed line, and each later line for a path overwrites the earlier one. Lookup returns a
 * hash only when the stored size and ticks both match exactly, so any change forces a rehash.
 * Store, Lookup, Retain and the entry loop in Save all take one lock, so they can be called from
 * several threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Mineza.Launcher
{
    // Remembers each file's SHA-256 by size and write time, so unchanged
    // files need not be hashed again. A cache for another root, or one that
    // can't be read, starts empty.
    public sealed class HashCache
    {
        private const string Header = "mineza-files 1";
        private static readonly Regex Sha256Hex = new Regex("^[0-9a-f]{64}$");

        /// <summary>
        /// Case-insensitive keys, so paths that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new object();

        public HashCache(string root)
        {
            // Trailing backslashes are trimmed so "C:\Games\" and "C:\Games" give the same root
            // line; a drive root such as "C:\" becomes "C:".
            Root = Path.GetFullPath(root).TrimEnd('\\');
        }

        public string Root { get; }
        public string InstalledVersion { get; set; }

        public static HashCache Load(string file, string root)
        {
            HashCache cache = new HashCache(root);
            string[] lines;
            try
            {
                // Only I/O and access errors give an empty cache; other exceptions reach the
                // caller.
                lines = File.ReadAllLines(file, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException
                || ex is UnauthorizedAccessException)
            {
                return cache;
            }
            // The root line is compared case-insensitively with this cache's normalized root.
            if (lines.Length < 2 || lines[0] != Header
                || !string.Equals(lines[1], "root\t" + cache.Root,
                    StringComparison.OrdinalIgnoreCase))
                return cache;
            foreach (string line in lines.Skip(2))
            {
                string[] parts = line.Split('\t');
                long size, ticks;
                // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 5" drop the
                // line. Paths must pass ManifestPath.Problem, and hashes must be 64 lowercase hex
                // characters.
                if (parts.Length == 2 && parts[0] == "version"
                    && ManifestVersion.IsValid(parts[1]))
                    cache.InstalledVersion = parts[1];
                else if (parts.Length == 5 && parts[0] == "file"
                    && ManifestPath.Problem(parts[1]) == null
                    && long.TryParse(parts[2], NumberStyles.None,
                        CultureInfo.InvariantCulture, out size)
                    && long.TryParse(parts[3], NumberStyles.None,
                        CultureInfo.InvariantCulture, out ticks)
                    && Sha256Hex.IsMatch(parts[4]))
                    cache.entries[parts[1]] = new Entry(size, ticks, parts[4]);
            }
            return cache;
        }

        public void Save(string file)
        {
            // Root never changes after construction, so it is written before taking the lock.
            StringBuilder text = new StringBuilder()
                .Append(Header).Append('\n')
                .Append("root\t").Append(Root).Append('\n');
            lock (gate)
            {
                if (InstalledVersion != null)
                    text.Append("version\t").Append(InstalledVersion)
                        .Append('\n');
                // Entries are sorted so that the same contents always produce the same file.
                foreach (KeyValuePair<string, Entry> pair in entries
                    .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    text.Append("file\t").Append(pair.Key).Append('\t')
                        .Append(pair.Value.Size.ToString(
                            CultureInfo.InvariantCulture)).Append('\t')
                        .Append(pair.Value.Ticks.ToString(
                            CultureInfo.InvariantCulture)).Append('\t')
                        .Append(pair.Value.Sha256).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            FileOps.WriteAllBytes(file,
                new UTF8Encoding(false).GetBytes(text.ToString()));
        }

        public string Lookup(string path, long size, long ticks)
        {
            lock (gate)
            {
                Entry entry;
                return entries.TryGetValue(path, out entry)
                    && entry.Size == size && entry.Ticks == ticks
                    ? entry.Sha256 : null;
            }
        }

        public void Store(string path, long size, long ticks, string sha256)
        {
            lock (gate)
            {
                entries[path] = new Entry(size, ticks, sha256);
            }
        }

        /// <summary>
        /// Removes every entry whose path is not in paths, compared case-insensitively. The keys
        /// are copied with ToList first because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        public void Retain(IEnumerable<string> paths)
        {
            HashSet<string> keep = new HashSet<string>(paths,
                StringComparer.OrdinalIgnoreCase);
            lock (gate)
            {
                foreach (string path in entries.Keys
                    .Where(p => !keep.Contains(p)).ToList())
                    entries.Remove(path);
            }
        }

        private sealed class Entry
        {
            public Entry(long size, long ticks, string sha256)
            {
                Size = size;
                Ticks = ticks;
                Sha256 = sha256;
            }

            public long Size { get; }
            public long Ticks { get; }
            public string Sha256 { get; }
        }
    }
}
