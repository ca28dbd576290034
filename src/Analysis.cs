/*
 * Turns one scan of sleep sessions, capability flags and power settings into a verdict and a list
 * of plain-language findings, and holds the event record whose fields that scan is parsed from.
 * Summarize reduces the measurable sessions to an hours-weighted drain rate, a worst session and a
 * deep-sleep share. Findings needs that Summary and the scan, so Summarize has to run first; it
 * also calls WakeStats itself to group the wake sources. The small formatters turn rates,
 * durations and setting codes into the text and values the findings show. LogEvent keeps an
 * event's fields by case-insensitive name and parses them on demand as numbers, booleans or UTC
 * times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.SleepDrain
{
    // What sleep costs and what to do about it: plain-language findings, each with the Windows
    // page that fixes it.
    internal static class Analysis
    {
        public const double Healthy = 1d;   // %/h below this is normal
        public const double High = 3d;      // %/h from this on is bad

        /// <summary>
        /// The bands are half-open, so a boundary value goes to the worse tone: 0.6 gives Good,
        /// exactly 1.0 gives Warn and exactly 3.0 gives Bad. NaN fails both comparisons and so
        /// comes out Bad.
        /// </summary>
        public static Tone RateTone(double perHour)
        {
            if (perHour < Healthy) return Tone.Good;
            if (perHour < High) return Tone.Warn;
            return Tone.Bad;
        }

        /// <summary>
        /// Values under 10 in magnitude keep at most one decimal, so 4.27 gives "4.3%" and 4.0
        /// gives "4%", while 12.6 gives "13%". The invariant culture keeps a dot as the separator
        /// whatever the user's locale.
        /// </summary>
        public static string Pct(double v)
        {
            return v.ToString(Math.Abs(v) < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Unlike Pct, this always shows one decimal below 10 and does not take the absolute value,
        /// so 0.42 gives "0.4%/h", 0 gives "0.0%/h", and any negative value takes the one-decimal
        /// branch.
        /// </summary>
        public static string Rate(double v)
        {
            return v.ToString(v < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + "%/h";
        }

        /// <summary>
        /// Any kind other than the three named here falls back to the classic S3 label.
        /// </summary>
        public static string KindName(SleepKind k)
        {
            switch (k)
            {
                case SleepKind.ModernStandby: return "Modern Standby";
                case SleepKind.HybridSleep: return "Hybrid sleep";
                case SleepKind.Hibernate: return "Hibernate";
                default: return "Sleep (S3)";
            }
        }

        public static Summary Summarize(ScanResult r)
        {
            var s = new Summary();
            // Only sessions flagged Measurable feed the rate, but TotalHours counts every session,
            // measurable or not.
            s.Measured = r.Sessions.Where(x => x.Measurable).ToList();
            s.TotalHours = r.Sessions.Sum(x => x.Hours);
            double measuredHours = s.Measured.Sum(x => x.Hours);

            // Both checks together leave AvgPerHour null when nothing was measured, and the
            // verdict below keys on exactly that.
            if (s.Measured.Count > 0 && measuredHours > 0)
            {
                // The rate is total drain over total hours, so sessions are weighted by length,
                // and a negative drain (charge gained) counts as 0. Example: 3% over 2 h plus 3%
                // over 6 h gives 6 / 8 = 0.75%/h and PerNight 6%. This reads Drain.Value, so every
                // measurable session must carry a Drain.
                s.AvgPerHour = s.Measured.Sum(x => Math.Max(0, x.Drain.Value)) / measuredHours;
                s.PerNight = s.AvgPerHour * 8;
                // Sessions of at least an hour are preferred, so a short nap with a steep rate
                // does not become the worst case. Only when none is that long does the highest
                // rate overall win, and a missing DrainPerHour ranks as 0.
                s.Worst = s.Measured.Where(x => x.Hours >= 1).OrderByDescending(x => x.DrainPerHour ?? 0).FirstOrDefault()
                       ?? s.Measured.OrderByDescending(x => x.DrainPerHour ?? 0).First();
            }

            // Deep-sleep share, weighted by length, over standby sessions not on the charger.
            var standby = r.Sessions.Where(x => x.DeepSleep.HasValue && x.OnAc != true && x.Hours >= 0.5).ToList();
            // A session counts here only if it has a deep-sleep share, lasts at least half an hour
            // and is not known to be on the charger (a null OnAc is included). Example: 1 h at 0.9
            // and 3 h at 0.5 gives (0.9 + 1.5) / 4 = 0.6.
            if (standby.Count > 0)
                s.AvgDeepSleep = standby.Sum(x => x.DeepSleep.Value * x.Hours) / Math.Max(0.01, standby.Sum(x => x.Hours));

            // With no measured rate the tone is Neutral and the verdict only tells a battery PC
            // apart from one without a battery.
            if (!s.AvgPerHour.HasValue)
            {
                s.Tone = Tone.Neutral;
                s.Verdict = r.HasBattery ? "No sleep on battery was measured yet" : "No battery to measure";
            }
            else
            {
                s.Tone = RateTone(s.AvgPerHour.Value);
                s.Verdict = s.Tone == Tone.Good ? "Sleep drain is normal"
                          : s.Tone == Tone.Warn ? "Sleep drain is higher than it should be"
                          : "Sleep drain is high";
            }
            return s;
        }

        // Wake sources grouped; timers and devices first, then by count.
        public static List<WakeStat> WakeStats(ScanResult r)
        {
            // Sources are grouped case-insensitively, and the display name and category come from
            // the first session in each group. Timer and device wakes sort ahead of all others,
            // then each block runs by count, highest first; the sort is stable, so equal counts
            // keep their grouping order.
            return r.Sessions
                .Where(x => !string.IsNullOrEmpty(x.WakeSource))
                .GroupBy(x => x.WakeSource, StringComparer.OrdinalIgnoreCase)
                .Select(g => new WakeStat
                {
                    Source = g.First().WakeSource,
                    Category = g.First().WakeCategory,
                    Count = g.Count(),
                    Last = g.Max(x => x.End)
                })
                .OrderBy(w => w.Category == WakeCategory.Timer || w.Category == WakeCategory.Device ? 0 : 1)
                .ThenByDescending(w => w.Count)
                .ToList();
        }

        /// <summary>
        /// Zero seconds reads as "Never". Whole hours are shown as an integer count, e.g. 7200
        /// gives 2 hours, and other spans of an hour or more get one decimal, so 5400 gives "1.5
        /// hours". Anything shorter is rounded down to minutes with a floor of one, so 30 seconds
        /// reads as 1 minute.
        /// </summary>
        public static string Hours(uint seconds)
        {
            if (seconds == 0) return "Never";
            if (seconds % 3600 == 0) return Fmt.Plural(seconds / 3600, "hour", "hours");
            if (seconds >= 3600) return (seconds / 3600d).ToString("0.#", CultureInfo.InvariantCulture) + " hours";
            return Fmt.Plural(Math.Max(1u, seconds / 60), "minute", "minutes");
        }

        /// <summary>
        /// These three code mappers share a pattern: null reads "Not reported" and any code they do
        /// not know is shown as "Option n".
        /// </summary>
        public static string LidName(uint? v)
        {
            if (!v.HasValue) return "Not reported";
            switch (v.Value)
            {
                case 0: return "Do nothing";
                case 1: return "Sleep";
                case 2: return "Hibernate";
                case 3: return "Shut down";
                default: return "Option " + v.Value;
            }
        }

        public static string WakeTimersName(uint? v)
        {
            if (!v.HasValue) return "Not reported";
            switch (v.Value)
            {
                case 0: return "Disabled";
                case 1: return "Enabled";
                case 2: return "Important wake timers only";
                default: return "Option " + v.Value;
            }
        }

        public static string NetworkName(uint? v)
        {
            if (!v.HasValue) return "Not reported";
            switch (v.Value)
            {
                case 0: return "Disconnected";
                case 1: return "Stays connected";
                case 2: return "Managed by Windows";
                default: return "Option " + v.Value;
            }
        }

        /// <summary>
        /// Findings are appended in a fixed order: drain, sleep type, hibernate, network, wake
        /// timers, devices, USB controllers, lid, then drain while hibernated. The UI gets that
        /// order, and each block is independent apart from the shared flags computed here.
        /// </summary>
        public static List<Finding> Findings(ScanResult r, Summary sum)
        {
            var list = new List<Finding>();
            // A battery reported by either the scan or the capability flags counts, so battery
            // advice still appears when no session was measured.
            bool battery = r.HasBattery || r.Caps.Batteries;
            bool modern = r.Caps.ModernStandby || r.Sessions.Any(x => x.Kind == SleepKind.ModernStandby);
            // drains is false when nothing was measured, which keeps the hibernate, network and
            // lid advice at their milder tones.
            bool drains = sum.AvgPerHour.HasValue && sum.AvgPerHour.Value >= Healthy;
            var wakes = WakeStats(r);
            PowerSettings ps = r.Settings;

            // Measured drain
            if (sum.AvgPerHour.HasValue)
            {
                double rate = sum.AvgPerHour.Value;
                var f = new Finding { Tone = RateTone(rate), Glyph = "\uE850", Value = Rate(rate) };
                f.Title = rate < Healthy
                    ? "Your laptop loses about " + Rate(rate) + " asleep: that's normal"
                    : "Your laptop loses about " + Rate(rate) + " asleep";
                // The nightly figure is capped for display only, e.g. 15%/h gives 120, which is
                // shown as "100%".
                f.Detail = "About " + Pct(Math.Min(100, sum.PerNight.Value)) + " over an 8-hour night, measured over "
                         + Fmt.Plural(sum.Measured.Count, "sleep", "sleeps")
                         + " on battery. A healthy laptop loses under 1% per hour in sleep and almost nothing when hibernated.";
                list.Add(f);
            }
            else if (battery)
            {
                // No rate but a battery: the drain slot turns into instructions for producing a
                // measurement, naming the scan window in days.
                list.Add(new Finding
                {
                    Tone = Tone.Info,
                    Glyph = "\uE850",
                    Title = "No sleep on battery in the last " + r.Days + " days",
                    Detail = "Unplug the charger, close the lid for an hour or overnight, then open the app again to see how much the battery dropped."
                });
            }

            // Sleep type
            if (modern)
            {
                var f = new Finding { Glyph = "\uE946", Tone = Tone.Info, Title = "This laptop uses Modern Standby" };
                f.Detail = "In Modern Standby (S0 low power idle) the laptop sleeps like a phone: it stays partly awake to receive mail, updates and notifications. Apps, Wi-Fi and devices can keep it busy and drain the battery with the lid closed.";
                if (sum.AvgDeepSleep.HasValue)
                {
                    double deep = sum.AvgDeepSleep.Value;
                    f.Value = Fmt.Percent(deep, 0) + " deep sleep";
                    // The Info default with the generic text stays whenever the share is 0.8 or
                    // more. From 0.5 up to 0.8 gives Warn, and below 0.5 gives Bad.
                    if (deep < 0.8)
                    {
                        f.Tone = deep < 0.5 ? Tone.Bad : Tone.Warn;
                        f.Title = "Deep sleep only " + Fmt.Percent(deep, 0) + " of the time in standby";
                        f.Detail = "In Modern Standby the processor should be in its lowest-power state at least 80–90% of the time. Something kept it busy: usually network activity, a USB device, Bluetooth, or an app syncing in the background. Disconnecting the network in standby and hibernating sooner help most.";
                    }
                }
                list.Add(f);
            }
            else if (r.Caps.Known && r.Caps.S3)
            {
                list.Add(new Finding
                {
                    Tone = Tone.Good,
                    Glyph = "\uE946",
                    Title = "Classic sleep (S3)",
                    Detail = battery
                        ? "This laptop uses classic sleep: almost everything powers off except the memory, so a healthy battery loses only about 0.5–1% per hour."
                        : "This PC uses classic sleep: almost everything powers off except the memory.",
                    Value = "S3"
                });
            }

            // Hibernate
            if (r.Caps.Known && !r.Caps.HibernateAvailable && battery)
            {
                list.Add(new Finding
                {
                    Tone = drains || modern ? Tone.Warn : Tone.Info,
                    Glyph = "\uE7BA",
                    Title = "Hibernate is turned off",
                    Detail = "A hibernated laptop uses no battery at all. To turn hibernate on, run \"powercfg /hibernate on\" in a Command Prompt opened as administrator, then set \"Hibernate after\" in Advanced power settings.",
                    ActionText = "Copy command",
                    Page = SettingsPage.CopyHibernateCommand
                });
            }
            else if (ps.HibernateAfterDc.HasValue && battery)
            {
                uint after = ps.HibernateAfterDc.Value;
                // Zero means never, and anything over 14400 s (4 hours) counts as too late. For
                // example 10800 s takes the Good branch as "3 hours".
                if (after == 0 || after > 14400)
                {
                    list.Add(new Finding
                    {
                        Tone = drains || modern ? Tone.Warn : Tone.Info,
                        Glyph = "\uE823",
                        Title = after == 0
                            ? "It never switches to hibernate on battery"
                            : "It hibernates only after " + Hours(after) + " on battery",
                        Detail = "Set Sleep > \"Hibernate after\" to 2–3 hours on battery. Short breaks stay instant; overnight the laptop hibernates and stops draining.",
                        Value = Hours(after),
                        ActionText = "Advanced power settings",
                        Page = SettingsPage.AdvancedPower
                    });
                }
                else
                {
                    list.Add(new Finding
                    {
                        Tone = Tone.Good,
                        Glyph = "\uE823",
                        Title = "Hibernates after " + Hours(after) + " of sleep on battery",
                        Detail = "Good: long sleeps end in hibernate, which uses no battery.",
                        Value = Hours(after),
                        ActionText = "Advanced power settings",
                        Page = SettingsPage.AdvancedPower
                    });
                }
            }

            // Network in standby
            if (modern && ps.NetworkStandbyDc.HasValue && ps.NetworkStandbyDc.Value != 0)
            {
                // Weak deep sleep alone is enough to raise the network finding to Warn even when
                // the average drain looks healthy.
                bool shallow = sum.AvgDeepSleep.HasValue && sum.AvgDeepSleep.Value < 0.8;
                list.Add(new Finding
                {
                    Tone = drains || shallow ? Tone.Warn : Tone.Info,
                    Glyph = "\uE701",
                    Title = "Network stays on in standby on battery",
                    Value = NetworkName(ps.NetworkStandbyDc),
                    Detail = "Disconnect from the network in standby on battery: on many laptops this cuts the drain by half or more. Mail and chats sync as soon as you open the lid.",
                    ActionText = "Power & sleep settings",
                    Page = SettingsPage.PowerSleep
                });
            }

            // Wake timers
            int timerWakes = wakes.Where(w => w.Category == WakeCategory.Timer).Sum(w => w.Count);
            // Only the scan's own battery flag chooses between the DC and AC values, not the wider
            // battery flag used above.
            uint? timers = r.HasBattery ? ps.WakeTimersDc : ps.WakeTimersAc;
            // Any nonzero code counts as allowed, including "important only". The finding turns
            // Warn and shows a count only when timer wakes were actually seen.
            if (timers.HasValue && timers.Value != 0)
            {
                list.Add(new Finding
                {
                    Tone = timerWakes > 0 ? Tone.Warn : Tone.Info,
                    Glyph = "\uE823",
                    Title = timerWakes > 0
                        ? "Wake timers woke the PC " + Fmt.Plural(timerWakes, "time", "times")
                        : "Wake timers are allowed" + (r.HasBattery ? " on battery" : "") + " (" + WakeTimersName(timers).ToLowerInvariant() + ")",
                    Detail = r.HasBattery
                        ? "Scheduled tasks such as updates and maintenance can wake the laptop in your bag. In Advanced power settings set Sleep > \"Allow wake timers\" to Disable on battery."
                        : "Scheduled tasks such as updates and maintenance can wake the PC at night. In Advanced power settings set Sleep > \"Allow wake timers\" to Disable or Important wake timers only.",
                    Value = timerWakes > 0 ? "×" + timerWakes : null,
                    ActionText = "Advanced power settings",
                    Page = SettingsPage.AdvancedPower
                });
            }
            else if (timers.HasValue)
            {
                // Zero means disabled and gives a Good finding; a null setting produces no
                // wake-timer finding at all.
                list.Add(new Finding
                {
                    Tone = Tone.Good,
                    Glyph = "\uE823",
                    Title = r.HasBattery ? "Wake timers are off on battery" : "Wake timers are off",
                    Detail = r.HasBattery
                        ? "Scheduled tasks can't wake the laptop while it runs on battery."
                        : "Scheduled tasks can't wake this PC from sleep."
                });
            }

            // At most five allowed device names are appended to the details of both the device and
            // the USB findings.
            string allowed = r.WakeDevices.Count > 0
                ? " Devices allowed to wake this PC: " + string.Join(", ", r.WakeDevices.Take(5)) + "."
                : "";

            // Devices
            var devices = wakes.Where(w => w.Category == WakeCategory.Device).ToList();
            if (devices.Count > 0)
            {
                // Only the single most frequent device is reported. Its "Device: " prefix (8
                // characters) is stripped, and the name is shortened to 60 characters for the
                // title.
                WakeStat top = devices.OrderByDescending(w => w.Count).First();
                string name = top.Source.StartsWith("Device: ", StringComparison.Ordinal) ? top.Source.Substring(8) : top.Source;
                list.Add(new Finding
                {
                    Tone = Tone.Warn,
                    Glyph = "\uE88E",
                    Title = Fmt.Short(name, 60) + " woke the PC " + Fmt.Plural(top.Count, "time", "times"),
                    Detail = "In Device Manager open the device, go to Power Management and untick \"Allow this device to wake the computer\". Keep it on for the keyboard if you wake the PC with it." + allowed,
                    Value = "×" + top.Count,
                    ActionText = "Device Manager",
                    Page = SettingsPage.DeviceManager
                });
            }

            // USB controllers
            int usbWakes = wakes.Where(w => w.Category == WakeCategory.UsbHost).Sum(w => w.Count);
            // Wakes from all USB host sources are added into one Info finding, since a key press
            // or mouse move can appear here too.
            if (usbWakes > 0)
            {
                list.Add(new Finding
                {
                    Tone = Tone.Info,
                    Glyph = "\uE88E",
                    Title = "A USB controller woke the PC " + Fmt.Plural(usbWakes, "time", "times"),
                    Detail = "Usually that's you pressing a key or moving a mouse. If the PC wakes on its own, open Device Manager, find the USB mouse, keyboard or other device under it, and untick \"Allow this device to wake the computer\" in Power Management." + allowed,
                    Value = "×" + usbWakes,
                    ActionText = "Device Manager",
                    Page = SettingsPage.DeviceManager
                });
            }

            // Lid
            if (battery && ps.LidActionDc.HasValue)
            {
                uint lid = ps.LidActionDc.Value;
                var f = new Finding { Glyph = "\uE713", ActionText = "Lid settings", Page = SettingsPage.LidButtons, Value = LidName(lid) };
                // Zero means the lid does nothing and is Bad. Sleep on lid close is only flagged
                // as Info when drain is high or the PC uses Modern Standby; otherwise it falls to
                // the Good branch.
                if (lid == 0)
                {
                    f.Tone = Tone.Bad;
                    f.Title = "Closing the lid does nothing on battery";
                    f.Detail = "The laptop keeps running with the lid closed, gets warm in a bag and drains fast. Choose Sleep or Hibernate for \"When I close the lid\" on battery.";
                }
                else if (lid == 1 && (drains || modern))
                {
                    f.Tone = Tone.Info;
                    f.Title = "Closing the lid puts it to sleep";
                    f.Detail = "If you often close the lid for many hours, choose Hibernate for \"When I close the lid\" on battery: opening takes a few seconds longer, but the battery stays full.";
                }
                else
                {
                    f.Tone = Tone.Good;
                    f.Title = "Closing the lid: " + LidName(lid).ToLowerInvariant() + " on battery";
                    // The detail text picks its wording by code: 3 is shut down, 2 is hibernate,
                    // and every other code gets the sleep wording.
                    f.Detail = lid == 3 ? "The laptop shuts down when you close the lid."
                             : lid == 2 ? "Hibernate uses no battery while the lid is closed."
                             : "Closing the lid puts the laptop to sleep.";
                }
                list.Add(f);
            }

            // Drain while hibernated
            var hibernated = r.Sessions.Where(x => x.Measurable && x.Kind == SleepKind.Hibernate && x.Hours >= 2).ToList();
            if (hibernated.Count > 0)
            {
                // Same weighting as Summarize: 3% lost over 4 h gives 0.75%/h, which passes the
                // 0.5 threshold and adds a Warn finding.
                double rate = hibernated.Sum(x => Math.Max(0, x.Drain.Value)) / hibernated.Sum(x => x.Hours);
                if (rate >= 0.5)
                {
                    list.Add(new Finding
                    {
                        Tone = Tone.Warn,
                        Glyph = "\uE850",
                        Title = "The battery drains even while hibernated (" + Rate(rate) + ")",
                        Detail = "A hibernated laptop is powered off, so the battery should hold its charge. Losing charge then often means a worn battery or a fault.",
                        Value = Rate(rate)
                    });
                }
            }

            return list;
        }
    }

    internal sealed class LogEvent
    {
        /// <summary>
        /// Field names are matched case-insensitively, so "Reason" and "reason" find the same
        /// value.
        /// </summary>
        public LogEvent() { Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }

        public bool Troubleshooter { get; set; }
        public int Id { get; set; }

        public DateTime Time { get; set; }

        // Name/value pairs of the event, looked up by name.
        public Dictionary<string, string> Named { get; private set; }

        public string Text { get; set; }

        public string Get(string name)
        {
            string v;
            // A missing name gives null rather than throwing, and the Long, Bool and Utc parsers
            // treat that null as absent.
            return Named.TryGetValue(name, out v) ? v : null;
        }

        // Numbers arrive as decimal or as "0x..." hex.
        public long? Long(string name)
        {
            // Surrounding whitespace is trimmed before parsing, and a value that fails to parse
            // gives null rather than an exception.
            string s = Get(name);
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                ulong hex;
                // Hex is parsed as unsigned and then reinterpreted, so "0xFFFFFFFFFFFFFFFF" gives
                // -1 instead of failing. Decimal input with a sign parses directly.
                return ulong.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)
                    ? (long?)unchecked((long)hex) : null;
            }
            long dec;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out dec) ? (long?)dec : null;
        }

        /// <summary>
        /// Only 1, 0, true or false (any case) are read; anything else, such as "yes", gives null.
        /// </summary>
        public bool? Bool(string name)
        {
            string s = Get(name);
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        // A UTC timestamp carried in the event, returned as local time; null when missing or implausible.
        public DateTime? Utc(string name)
        {
            string s = Get(name);
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime t;
            // AssumeUniversal treats a string with no zone as UTC, and AdjustToUniversal converts
            // one that carries an offset to UTC.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return null;
            // Years outside 2000 to 2200 are rejected as implausible and give null.
            if (t.Year < 2000 || t.Year > 2200) return null;
            // The result is converted to local time using the machine's current time zone.
            return DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
