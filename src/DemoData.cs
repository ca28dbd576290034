/*
 * Builds a fixed, fully populated ScanResult for demo mode, so the rest of the app can render a
 * believable two-week report without reading any log. Create fills the machine, power capability,
 * power plan and wake-device sections with constants, then calls Add once per sleep session to
 * append it to the result. Session times are computed relative to DateTime.Today on every call, so
 * the demo always looks recent. Nothing here reads from or writes to the system.
 */
using System;
using LanmeLio.Kit;

namespace LanmeLio.SleepDrain
{
    /// <summary>
    /// Sample data so the app can be shown without a readable log.
    /// The result is flagged as demo and never touches the system.
    /// </summary>
    internal static class DemoData
    {
        public static ScanResult Create()
        {
            var r = new ScanResult();
            r.Demo = true;
            // Days is 14 to match the sessions below, which start from today minus 13 through
            // today minus 1.
            r.Days = 14;
            r.LogReadable = true;
            r.HasBattery = true;
            r.BatteryNow = 64.0;
            r.OnAcNow = false;
            r.BatteryHistoryUsed = true;

            r.Machine = new MachineInfo();
            r.Machine.Manufacturer = "LENOVO";
            r.Machine.Model = "20W000Q4US";
            r.Machine.Family = "ThinkPad T14 Gen 2i";
            r.Machine.ProductCode = "20W000Q4US";
            r.Machine.ProductVersion = "ThinkPad T14 Gen 2i";
            r.Machine.IsLaptop = true;
            r.Machine.HasBattery = true;
            r.Machine.OsName = "Microsoft Windows 11 Pro";
            r.Machine.OsBuild = 22631;
            r.Machine.OsDisplayVersion = "23H2";
            r.Machine.CpuName = "11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz";
            r.Machine.CpuCores = 4;
            r.Machine.CpuThreads = 8;
            // 17179869184 is 16 × 1024 × 1024 × 1024, so the demo machine reports 16 GiB of RAM.
            r.Machine.TotalRamBytes = 17179869184;

            r.Caps = new PowerCaps();
            r.Caps.Known = true;
            r.Caps.ModernStandby = true;
            r.Caps.S3 = false;
            r.Caps.S4 = true;
            r.Caps.HiberFile = true;
            r.Caps.Lid = true;
            r.Caps.Batteries = true;

            r.Settings = new PowerSettings();
            r.Settings.PlanName = "Balanced";
            r.Settings.SleepAfterDc = 900;
            r.Settings.HibernateAfterDc = 0;
            r.Settings.HibernateAfterAc = 0;
            r.Settings.LidActionDc = 1;
            r.Settings.LidActionAc = 1;
            r.Settings.WakeTimersDc = 1;
            r.Settings.WakeTimersAc = 1;
            r.Settings.NetworkStandbyDc = 2;

            r.WakeDevicesKnown = true;
            r.WakeDevices.Add("HID Keyboard Device");
            r.WakeDevices.Add("HID-compliant mouse");
            r.WakeDevices.Add("Intel(R) Wi-Fi 6 AX201 160MHz");

            // The current local date is the anchor for every session, so the dates shift forward
            // each day the demo is opened while the shape of the data stays the same.
            DateTime today = DateTime.Today;

            // Two weeks of modern-standby sessions. DeepSleep is the share of
            // time spent in a low-power state while asleep.
            Add(r, today.AddDays(-13), 23.2, 8.1, 96, 81, false, 0.62, "Lid", "Lid", WakeCategory.User);
            // Starts are listed in chronological order, and some days have two sessions: a short
            // daytime nap followed by the overnight one. For example, the two sessions at today
            // minus 12 start at 13:00 and 22:48.
            Add(r, today.AddDays(-12), 13.0, 1.2, 74, 72, false, 0.88, "Idle timeout", "Power button", WakeCategory.User);
            Add(r, today.AddDays(-12), 22.8, 8.6, 92, 70, false, 0.41, "Lid", @"Wake timer: UpdateOrchestrator\Reboot_DC", WakeCategory.Timer);
            Add(r, today.AddDays(-11), 23.5, 7.4, 100, 100, true, 0.93, "Lid", "Lid", WakeCategory.User);
            Add(r, today.AddDays(-10), 22.9, 8.3, 88, 79, false, 0.79, "Power button", "Power button", WakeCategory.User);
            Add(r, today.AddDays(-9),  18.4, 2.5, 66, 61, false, 0.70, "Lid", "Lid", WakeCategory.User);
            Add(r, today.AddDays(-9),  23.6, 7.9, 90, 66, false, 0.36, "Lid", "Device: Intel(R) Wi-Fi 6 AX201 160MHz", WakeCategory.Device);
            Add(r, today.AddDays(-8),  23.1, 8.0, 97, 85, false, 0.74, "Lid", "Keyboard input", WakeCategory.User);
            // A start hour of 0.4 places this session just after midnight (00:24) rather than on
            // the previous evening.
            Add(r, today.AddDays(-7),  0.4,  6.9, 83, 74, false, 0.81, "Lid", "Lid", WakeCategory.User);
            Add(r, today.AddDays(-6),  22.5, 9.1, 94, 62, false, 0.29, "Lid", @"Wake timer: UpdateOrchestrator\Universal Orchestrator Start", WakeCategory.Timer);
            Add(r, today.AddDays(-5),  12.7, 0.8, 58, 57, false, 0.90, "Idle timeout", "Mouse input", WakeCategory.User);
            Add(r, today.AddDays(-5),  23.3, 7.6, 100, 100, true, 0.95, "Lid", "Lid", WakeCategory.User);
            Add(r, today.AddDays(-4),  23.0, 8.2, 91, 77, false, 0.66, "Lid", "Lid", WakeCategory.User);
            Add(r, today.AddDays(-3),  22.7, 8.4, 95, 72, false, 0.44, "Lid", "Device: Intel(R) Wi-Fi 6 AX201 160MHz", WakeCategory.Device);
            Add(r, today.AddDays(-2),  23.4, 7.7, 89, 80, false, 0.83, "Power button", "Power button", WakeCategory.User);
            Add(r, today.AddDays(-1),  15.2, 1.6, 71, 68, false, 0.77, "Lid", "Lid", WakeCategory.User);
            Add(r, today.AddDays(-1),  23.0, 8.0, 93, 71, false, 0.38, "Lid", @"Wake timer: UpdateOrchestrator\Reboot_DC", WakeCategory.Timer);

            return r;
        }

        /// <summary>
        /// Turns compact arguments into one SleepSession and appends it to r.Sessions. Every
        /// session is marked ModernStandby. The end is the start plus a fractional number of hours.
        /// For the first call, 23.2 and 8.1 give a start of 23:12 on today minus 13 and an end of
        /// 07:18 the next morning. p0 and p1 are the battery percentages at start and end, deep is
        /// the DeepSleep share, and enter and wake are stored as given.
        /// </summary>
        private static void Add(ScanResult r, DateTime day, double startHour, double hours,
            double p0, double p1, bool ac, double deep, string enter, string wake, WakeCategory cat)
        {
            var s = new SleepSession();
            s.Kind = SleepKind.ModernStandby;
            s.Start = day.AddHours(startHour);
            // End is derived from Start rather than passed in, so a session can run past midnight
            // without the caller working out the next day.
            s.End = s.Start.AddHours(hours);
            s.PctStart = p0;
            s.PctEnd = p1;
            s.OnAc = ac;
            s.DeepSleep = deep;
            s.EnterReason = enter;
            s.WakeSource = wake;
            s.WakeCategory = cat;
            r.Sessions.Add(s);
        }
    }
}
