using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LanmeLio.SleepDrain.Tests
{
    // A stand-in machine written for one test: a fresh folder with its System log, machine.txt,
    // battery report, armed devices and stubs/host's powercfg.exe, scanned as the current folder.
    internal static class Machine
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        static int record = 1000;

        // Event times are hours after T0, which lies inside the scan's last 14 days.
        public static readonly DateTime T0 = DateTime.UtcNow.Date.AddDays(-6);

        public const string OnBattery = "BatteryChargeStatus = High\nBatteryLifePercent = 0.5\nPowerLineStatus = Offline\n";

        public static string Utc(double hours)
        {
            return T0.AddHours(hours).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        }

        // The hours after T0 of a local time the scan gave.
        public static double H(DateTime local) { return Math.Round((local.ToUniversalTime() - T0).TotalHours, 4); }

        /// <summary>One record of the System log: Kernel-Power, or the Power-Troubleshooter for id 1,
        /// created at the given hour, with its data as "Name=value" and its message (null for none).</summary>
        public static string Ev(int id, double hours, string message, params string[] data)
        {
            var ev = new XElement(Ns + "Event",
                new XElement(Ns + "System",
                    new XElement(Ns + "Provider", new XAttribute("Name", id == 1
                        ? "Microsoft-Windows-Power-Troubleshooter" : "Microsoft-Windows-Kernel-Power")),
                    new XElement(Ns + "EventID", id),
                    new XElement(Ns + "TimeCreated", new XAttribute("SystemTime", Utc(hours))),
                    new XElement(Ns + "EventRecordID", ++record)),
                new XElement(Ns + "EventData", data.Select(d => new XElement(Ns + "Data",
                    new XAttribute("Name", d.Substring(0, d.IndexOf('='))), d.Substring(d.IndexOf('=') + 1)))));
            if (message != null)
                ev.Add(new XElement(Ns + "RenderingInfo", new XElement(Ns + "Message", message)));
            return ev.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>A troubleshooter record of a sleep from one hour to another, written just after the wake.</summary>
        public static string Pt(double from, double to, string message, params string[] data)
        {
            return Ev(1, to + 0.0025, message, new[] { "SleepTime=" + Utc(from), "WakeTime=" + Utc(to) }.Concat(data).ToArray());
        }

        /// <summary>A usage entry of the battery report.</summary>
        public static string Use(double hours, string type, int charge, int full)
        {
            return "<UsageEntry Timestamp=\"" + Utc(hours) + "\" Ac=\"0\" EntryType=\"" + type + "\" ChargeCapacity=\"" +
                   charge + "\" FullChargeCapacity=\"" + full + "\" />";
        }

        public static ScanResult Scan(IEnumerable<string> events, string machine = OnBattery,
            string report = null, string wake = "NONE")
        {
            return On(Collector.Scan, events, machine, report, wake);
        }

        /// <summary>Runs body in the machine: events null means no System log; report and wake null
        /// mean no battery report and no list of armed devices.</summary>
        public static T On<T>(Func<T> body, IEnumerable<string> events, string machine = OnBattery,
            string report = null, string wake = "NONE")
        {
            string dir = Path.Combine(Path.GetTempPath(), "sleepdrain-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string old = Environment.CurrentDirectory;
            try
            {
                if (events != null) File.WriteAllText(Path.Combine(dir, "System.xml"), "<Events>" + string.Concat(events) + "</Events>");
                File.WriteAllText(Path.Combine(dir, "machine.txt"), machine);
                if (report != null)
                    File.WriteAllText(Path.Combine(dir, "batteryreport.xml"),
                        "<BatteryReport xmlns=\"http://schemas.microsoft.com/battery/2012\"><RecentUsage>" + report + "</RecentUsage></BatteryReport>");
                if (wake != null) File.WriteAllText(Path.Combine(dir, "wake_armed.txt"), wake);
                File.Copy(Path.Combine(Root, "stubs", "host", "powercfg.exe"), Path.Combine(dir, "powercfg.exe"));
                // An empty registry: no battery device unless machine.txt reports one.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
                Environment.CurrentDirectory = dir;
                return body();
            }
            finally
            {
                Environment.CurrentDirectory = old;
                Directory.Delete(dir, true);
            }
        }

        // The repository: the first folder above the test assembly that holds stubs/host.
        static string Root
        {
            get
            {
                var d = new DirectoryInfo(Path.GetDirectoryName(typeof(Machine).Assembly.Location));
                while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "host"))) d = d.Parent;
                return d.FullName;
            }
        }
    }
}
