using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

namespace LanmeLio.Kit
{
    // How good or bad something is; picks the colour it is drawn in.
    public enum Tone { Neutral, Info, Good, Warn, Bad }

    public enum ButtonKind { Primary, Secondary }

    public enum ChartKind { Bars }

    public static class Palette
    {
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color Red = Color.FromArgb(220, 38, 38);
        // The other tone colours; only the theme needs them.
        internal static readonly Color Blue = Color.FromArgb(37, 99, 235);
        internal static readonly Color Amber = Color.FromArgb(217, 119, 6);
        internal static readonly Color Grey = Color.FromArgb(107, 114, 128);
    }

    // Short text for numbers and times. Always invariant, so "." is the decimal point whatever
    // the system locale.
    public static class Fmt
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static string Plural(int n, string one, string many)
        {
            return n.ToString(C) + " " + (n == 1 ? one : many);
        }

        public static string Plural(uint n, string one, string many)
        {
            return n.ToString(C) + " " + (n == 1 ? one : many);
        }

        // At most max characters, the last one an ellipsis when the text was cut.
        public static string Short(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            int cut = Math.Max(0, max - 1);
            // Never split a surrogate pair.
            if (cut > 0 && char.IsHighSurrogate(s[cut - 1])) cut--;
            return s.Substring(0, cut).TrimEnd() + "…";
        }

        public static string Percent(double fraction, int decimals)
        {
            return (fraction * 100).ToString("F" + Math.Max(0, decimals), C) + "%";
        }

        // "45 min", "8 h 06 min" or "3 h": whole minutes, hours past 24 are not turned into days.
        public static string Duration(TimeSpan t)
        {
            long min = (long)Math.Round(Math.Max(0, t.TotalMinutes));
            if (min < 60) return min.ToString(C) + " min";
            long m = min % 60;
            return (min / 60).ToString(C) + " h" + (m == 0 ? "" : " " + m.ToString("00", C) + " min");
        }
    }

    public static class AppInfo
    {
        static string name;

        // The product name the project file sets; the assembly name when there is none.
        public static string ProductName
        {
            get
            {
                if (name == null)
                {
                    Assembly a = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                    AssemblyProductAttribute p = a.GetCustomAttribute<AssemblyProductAttribute>();
                    name = p != null && !string.IsNullOrWhiteSpace(p.Product) ? p.Product : a.GetName().Name;
                }
                return name;
            }
        }
    }

    public static class KitProgram
    {
        public static bool HasFlag(string[] args, string flag)
        {
            return args != null && args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        // Appends the error to LocalAppData\LanmeLio\(product)\error.log. A log that can't be
        // written is skipped: logging must never cause a second error.
        public static void LogError(Exception ex)
        {
            if (ex == null) return;
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(root)) return;
                string dir = Path.Combine(root, "LanmeLio", AppInfo.ProductName);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + ex +
                    Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
        }
    }
}
