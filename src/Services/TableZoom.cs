/*
 * Keeps one zoom factor per string key in a JSON file under the app data folder. The file is read
 * on first use and the result is cached in a static dictionary that Gate guards. Get returns the
 * stored value clamped, or 1.0 for an unknown key. Set clamps the value, skips values that are
 * effectively unchanged, rewrites the whole file and then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CalnoLor.Native.Services
{
    /// <summary>
    /// Per-screen UI zoom levels, persisted locally so each machine remembers
    /// its own size across restarts. Subscribers to Changed are told which
    /// key moved.
    /// </summary>
    public static class TableZoom
    {
        /// <summary>
        /// Min and Max bound every value that Get returns and that Set stores.
        /// </summary>
        public const double Min = 0.70, Max = 1.80, Step = 0.05;
        private static readonly object Gate = new();
        private static Dictionary<string, double>? _levels;
        public static event Action<string>? Changed;

        private static string FilePath => System.IO.Path.Combine(App.AppDataFolder, "ui-zoom.json");

        // Caller must hold Gate.
        private static Dictionary<string, double> Levels()
        {
            // If the file is missing, unreadable or unparsable, an empty dictionary is cached
            // instead, so the file is read at most once per process and every key falls back to
            // 1.0.
            if (_levels != null) return _levels;
            try
            {
                if (File.Exists(FilePath))
                    _levels = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(FilePath));
            }
            catch { }
            return _levels ?? (_levels = new());
        }

        public static double Get(string key)
        {
            // Stored values are clamped again on read, so a hand-edited 2.5 comes back as 1.8.
            lock (Gate) return Levels().TryGetValue(key, out var z) ? Clamp(z) : 1.0;
        }

        public static void Set(string key, double value)
        {
            value = Clamp(value);
            lock (Gate)
            {
                var levels = Levels();
                // Clamp has already rounded to two decimals, so a 0.001 tolerance means an equal
                // value. Example: with 1.0 stored, Set("x", 1.004) clamps to 1.0, returns here,
                // and skips both the file write and Changed.
                if (levels.TryGetValue(key, out var cur) && Math.Abs(cur - value) < 0.001) return;
                levels[key] = value;
                try
                {
                    Directory.CreateDirectory(App.AppDataFolder);
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(levels));
                }
                catch { }
            }
            // Raised outside the lock, so handlers run without holding Gate. It still fires when
            // the file write failed, because the in-memory level was already updated.
            Changed?.Invoke(key);
        }

        public static double Clamp(double v)
        {
            // Examples: 1.834 → 1.8, 0.123 → 0.7, 1.234 → 1.23.
            return Math.Round(Math.Max(Min, Math.Min(Max, v)), 2);
        }

        public static string Label(double level)
        {
            // Label(1.25) gives "125%". The invariant culture keeps the digit format the same
            // whatever the current culture is.
            return Math.Round(level * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }
}
