using System;
using System.Collections.Generic;
using System.Globalization;

namespace Mineza.Launcher
{
    // The numbers the launcher shows, in its own words.
    public static class Format
    {
        static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB" };

        // 1000-based units: 1500000 shows "1.5 MB"; under 1000 it is a count of bytes.
        public static string Bytes(long bytes)
        {
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1000 && unit < Units.Length - 1) { value /= 1000; unit++; }
            if (unit == 0) { return Count(bytes, "byte"); }
            return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        // "1 file", "3 files", "1,024 files".
        public static string Count(long count, string noun)
        {
            return count.ToString("N0", CultureInfo.InvariantCulture) + " " + noun + (count == 1 ? "" : "s");
        }

        // "12 MB of 300 MB".
        public static string Progress(long done, long total)
        {
            return Bytes(done) + " of " + Bytes(total);
        }

        // "2.4 MB/s".
        public static string Speed(double bytesPerSecond)
        {
            if (bytesPerSecond < 1000) { return Math.Round(bytesPerSecond).ToString(CultureInfo.InvariantCulture) + " B/s"; }
            return Bytes((long)bytesPerSecond) + "/s";
        }
    }

    // Bytes per second over a sliding window of (time, total bytes) samples.
    public sealed class TransferRate
    {
        readonly TimeSpan window;
        readonly List<KeyValuePair<double, long>> samples = new List<KeyValuePair<double, long>>();

        public TransferRate(TimeSpan window)
        {
            this.window = window;
        }

        public void Reset()
        {
            samples.Clear();
        }

        public void Add(double seconds, long bytes)
        {
            samples.Add(new KeyValuePair<double, long>(seconds, bytes));
            // The oldest sample kept is the last one at or before the window's start.
            while (samples.Count > 2 && seconds - samples[1].Key >= window.TotalSeconds) { samples.RemoveAt(0); }
        }

        public double BytesPerSecond
        {
            get
            {
                if (samples.Count < 2) { return 0; }
                var first = samples[0];
                var last = samples[samples.Count - 1];
                double seconds = last.Key - first.Key;
                return seconds <= 0 ? 0 : Math.Max(0, (last.Value - first.Value) / seconds);
            }
        }
    }
}
