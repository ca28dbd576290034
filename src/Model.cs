using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.SleepDrain
{
    internal enum SleepKind { Sleep, ModernStandby, HybridSleep, Hibernate }

    internal enum WakeCategory { Unknown, User, Timer, Device, UsbHost, Battery, Other }

    // The Windows page or action a finding's button opens (Launcher.Open).
    internal enum SettingsPage { None, PowerSleep, BatterySaver, AdvancedPower, LidButtons, DeviceManager, CopyHibernateCommand }

    // Everything one scan (or the demo) found.
    internal sealed class ScanResult
    {
        public ScanResult()
        {
            WakeDevices = new List<string>();
            Notes = new List<string>();
            Sessions = new List<SleepSession>();
        }

        public bool Demo { get; set; }
        public int Days { get; set; }
        public bool LogReadable { get; set; }
        public string LogError { get; set; }
        public bool HasBattery { get; set; }
        public double? BatteryNow { get; set; }  // 0..100
        public bool? OnAcNow { get; set; }
        public bool BatteryHistoryUsed { get; set; }
        public MachineInfo Machine { get; set; }
        public PowerCaps Caps { get; set; }
        public PowerSettings Settings { get; set; }
        public bool WakeDevicesKnown { get; set; }
        public List<string> WakeDevices { get; private set; }
        public List<string> Notes { get; private set; }
        public List<SleepSession> Sessions { get; private set; }
    }

    // One sleep, standby or hibernate period.
    internal sealed class SleepSession
    {
        public SleepKind Kind { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public double? PctStart { get; set; }
        public double? PctEnd { get; set; }
        public bool? OnAc { get; set; }
        public double? DeepSleep { get; set; }   // 0..1 share of time in the lowest-power state
        public string EnterReason { get; set; }
        public string WakeSource { get; set; }
        public WakeCategory WakeCategory { get; set; }
        public bool HibernatedLater { get; set; }

        public TimeSpan Length { get { return End - Start; } }
        public double Hours { get { return Length.TotalHours; } }
        public bool HasBattery { get { return PctStart.HasValue && PctEnd.HasValue; } }
        public double? Drain { get { return HasBattery ? PctStart - PctEnd : null; } }
        public double? DrainPerHour { get { return Drain.HasValue && Hours > 0 ? Drain / Hours : null; } }
        // Every measurable session has a Drain: Analysis relies on it.
        public bool Measurable { get { return HasBattery && OnAc != true; } }
    }

    internal sealed class WakeStat
    {
        public string Source { get; set; }
        public WakeCategory Category { get; set; }
        public int Count { get; set; }
        public DateTime Last { get; set; }
    }

    internal sealed class Finding
    {
        public Tone Tone { get; set; }
        public string Glyph { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Value { get; set; }
        public string ActionText { get; set; }
        public SettingsPage Page { get; set; }
    }

    internal sealed class Summary
    {
        public List<SleepSession> Measured { get; set; }
        public double TotalHours { get; set; }
        public double? AvgPerHour { get; set; }
        public double? PerNight { get; set; }
        public double? AvgDeepSleep { get; set; }
        public SleepSession Worst { get; set; }
        public Tone Tone { get; set; }
        public string Verdict { get; set; }
    }

    internal sealed class PowerCaps
    {
        public bool Known { get; set; }
        public bool ModernStandby { get; set; }
        public bool S3 { get; set; }
        public bool S4 { get; set; }
        public bool HiberFile { get; set; }
        public bool Lid { get; set; }
        public bool Batteries { get; set; }
        public bool HibernateAvailable { get { return S4 && HiberFile; } }
    }

    // Values of the active power plan; null where Windows didn't report one.
    internal sealed class PowerSettings
    {
        public string PlanName { get; set; }
        public uint? SleepAfterDc { get; set; }
        public uint? HibernateAfterDc { get; set; }
        public uint? HibernateAfterAc { get; set; }
        public uint? LidActionDc { get; set; }
        public uint? LidActionAc { get; set; }
        public uint? WakeTimersDc { get; set; }
        public uint? WakeTimersAc { get; set; }
        public uint? NetworkStandbyDc { get; set; }
        public uint? HybridSleepAc { get; set; }
    }
}
