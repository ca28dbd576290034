// STAND-IN, not part of the Windows program: compiled only into non-Windows builds (StandIns).
// The stand-in machine is the current folder; its machine.txt describes the battery, the power
// capabilities, the active power plan and the clock that stubs/*.cs serve in place of Windows.
using System;
using System.Collections.Generic;
using System.IO;

namespace LanmeLio.SleepDrain
{
    internal static class StandInMachine
    {
        public const string FileName = "machine.txt";

        /// <summary>The machine's "key = value" lines (# starts a comment); null when the folder
        /// has no machine.txt.</summary>
        public static Dictionary<string, string> Read()
        {
            if (!File.Exists(FileName)) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(FileName))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        public static string Get(string key) { return Get(Read(), key); }

        /// <summary>The value of key among values that Read gave; null when either is missing.</summary>
        public static string Get(Dictionary<string, string> values, string key)
        {
            string v;
            return values != null && values.TryGetValue(key, out v) ? v : null;
        }
    }
}
