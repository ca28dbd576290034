/*
 * Builds a ScanResult that describes recent sleep behaviour. It gathers machine and power data,
 * the current battery and AC state, and the last 14 days of power events from the System event
 * log. Scan runs the steps in order: ReadEvents returns events oldest first, each one turned by
 * Convert into a LogEvent with its named data and sometimes its message text. BuildSessions pairs
 * those events into SleepSession records, and FillFromUsage then fills battery percentages from a
 * powercfg battery report for sessions without battery readings. A second powercfg query lists the
 * devices currently allowed to wake the PC.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.SleepDrain
{
    /// <summary>
    /// Stateless apart from its constants; each Scan call builds its own result, event list and
    /// message cache.
    /// </summary>
    internal static class Collector
    {
        /// <summary>
        /// Size of the event-log window in days, also copied into the result so readers know the
        /// span covered.
        /// </summary>
        public const int Days = 14;
        /// <summary>
        /// Event XML produced by ToXml uses this default namespace, so EventData and Data lookups
        /// must include it or they return null.
        /// </summary>
        static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        /// <summary>
        /// The order of steps matters. HasBattery must be known before the battery-history decision
        /// and the AC default, and both of those passes change sessions that BuildSessions has
        /// already added to r.Sessions.
        /// </summary>
        public static ScanResult Scan()
        {
            var r = new ScanResult();
            r.Days = Days;
            r.Machine = MachineInfo.Collect();
            r.Caps = PowerApi.ReadCaps();
            r.Settings = PowerApi.ReadSettings();

            // ---- Battery now ----
            var bat = SystemInformation.PowerStatus;
            // Only a status other than NoSystemBattery or Unknown counts as a live reading;
            // otherwise HasBattery falls back on what MachineInfo reports.
            bool reported = bat.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery &&
                            bat.BatteryChargeStatus != BatteryChargeStatus.Unknown;
            r.HasBattery = reported || (r.Machine != null && r.Machine.HasBattery);
            // BatteryLifePercent is 0..1, not 0..100 (easy trap).
            if (reported && bat.BatteryLifePercent >= 0f && bat.BatteryLifePercent <= 1f)
                r.BatteryNow = Math.Round(bat.BatteryLifePercent * 100.0);
            // An AC line status other than Online or Offline leaves OnAc null rather than
            // guessing.
            r.OnAcNow = bat.PowerLineStatus == PowerLineStatus.Online ? true :
                        bat.PowerLineStatus == PowerLineStatus.Offline ? false : (bool?)null;

            // ---- Event log ----
            string readError;
            // On a failure during the query, the events read so far are still returned, so
            // sessions are built from a partial list.
            var events = ReadEvents(Days, out readError);
            // An EventLogException thrown while reading one record only ends the loop and leaves
            // the error null, so LogReadable stays true in that case.
            r.LogReadable = readError == null;
            r.LogError = readError;
            BuildSessions(events, r.Sessions);

            // ---- Battery-history file: needed only when a session lacks
            // battery readings. Skipped on machines without a battery. ----
            if (r.HasBattery && r.Sessions.Any(s => !s.HasBattery))
            {
                // Failures are written to r.Notes and yield an empty list, so BatteryHistoryUsed
                // is set only when at least one usage entry was parsed.
                var usage = ReadUsageHistory(r.Notes);
                if (usage.Count > 0)
                {
                    r.BatteryHistoryUsed = true;
                    FillFromUsage(r.Sessions, usage);
                }
            }

            // AC/battery unknown on a machine with no battery = AC.
            if (!r.HasBattery)
                foreach (var s in r.Sessions)
                    if (!s.OnAc.HasValue) s.OnAc = true;

            // ---- Devices currently armed to wake the PC (best-effort) ----
            List<string> wake;
            // False when powercfg is missing, times out or exits non-zero; true with an empty list
            // means the query ran but named no devices.
            r.WakeDevicesKnown = ReadWakeDevices(out wake);
            r.WakeDevices.AddRange(wake);

            return r;
        }

        /* ----------------------------- log ----------------------------- */

        static List<LogEvent> ReadEvents(int days, out string error)
        {
            var list = new List<LogEvent>();
            var cache = new Dictionary<string, string>();   // per collection, never reset
            error = null;
            // Window in milliseconds, the unit XPath timediff uses. For 14 days this is
            // 1,209,600,000. The L suffix keeps the product in long, since an int product would
            // overflow from 25 days up.
            long ms = days * 86400000L;
            // Selects Kernel-Power events 42, 107, 506 and 507, plus Power-Troubleshooter event 1,
            // created within the window.
            string query = "*[System[((Provider[@Name='Microsoft-Windows-Kernel-Power']" +
                           " and (EventID=42 or EventID=107 or EventID=506 or EventID=507))" +
                           " or (Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and EventID=1))" +
                           " and TimeCreated[timediff(@SystemTime) <= " +
                           ms.ToString(CultureInfo.InvariantCulture) + "]]]";
            try
            {
                var q = new EventLogQuery("System", PathType.LogName, query);
                // Reading newest first means that when the 8000-record cap is reached, the oldest
                // records are the ones left out.
                q.ReverseDirection = true;                      // newest first
                using (var reader = new EventLogReader(q))
                {
                    // The count only grows for records that convert, so records that Convert
                    // rejects do not count toward the cap.
                    while (list.Count < 8000)                   // runaway guard
                    {
                        EventRecord rec;
                        try { rec = reader.ReadEvent(); }
                        catch (EventLogException) { break; }   // stop, keep the rest
                        if (rec == null) break;
                        // The record is disposed right after Convert, so Convert must finish every
                        // use of it, including FormatDescription, before returning.
                        using (rec)
                        {
                            var ev = Convert(rec, cache);
                            if (ev != null) list.Add(ev);
                        }
                    }
                }
            }
            catch (EventLogNotFoundException e) { error = e.Message; }
            catch (UnauthorizedAccessException) { error = "access denied"; }
            catch (EventLogException e) { error = e.Message; }
            catch (InvalidOperationException e) { error = e.Message; }
            catch (ArgumentException e) { error = e.Message; }
            // Also runs on the error paths, so a partial list comes back in chronological order
            // too.
            list.Reverse();                                               // back to chronological
            return list;
        }

        /// <summary>
        /// Returns null when the record has no creation time or its properties or XML throw. Data
        /// elements without a Name are dropped, and a repeated name keeps the last value.
        /// </summary>
        static LogEvent Convert(EventRecord rec, Dictionary<string, string> cache)
        {
            var ev = new LogEvent();
            try
            {
                // A null provider name counts as not a troubleshooter record.
                ev.Troubleshooter = (rec.ProviderName ?? "")
                    .IndexOf("Troubleshooter", StringComparison.OrdinalIgnoreCase) >= 0;
                ev.Id = rec.Id;
                // Records with no creation time are discarded, because every later pairing step
                // compares times.
                if (!rec.TimeCreated.HasValue) return null;
                ev.Time = rec.TimeCreated.Value;
                string xml = rec.ToXml();
                var data = XElement.Parse(xml).Element(Ns + "EventData");
                if (data != null)
                    foreach (var d in data.Elements(Ns + "Data"))
                    {
                        var name = d.Attribute("Name");
                        if (name != null && !string.IsNullOrEmpty(name.Value))
                            ev.Named[name.Value] = d.Value;
                    }
            }
            catch (EventLogException) { return null; }
            catch (XmlException)      { return null; }   // record without readable XML
            catch (InvalidOperationException) { return null; }
            // The formatted message is fetched only for the records whose
            // text is used, and cached by a key that groups records that
            // share the same text.
            string key = null;
            // Troubleshooter records that have WakeSourceText get no key, so no message is
            // fetched; WakeFromTroubleshooter uses that field directly. Event 107 never gets text.
            // For example, two 42 records with Reason 7 share the key "42:7", and
            // FormatDescription runs only once for both.
            if (ev.Troubleshooter)
            {
                // A missing WakeSourceType becomes -1, which matches neither the timer case nor
                // any named wake type later.
                long wakeType = ev.Long("WakeSourceType") ?? -1;
                if (wakeType == 6 || !string.IsNullOrEmpty(ev.Get("WakeTimerOwner")))
                    // Wake-timer messages name their timer, so each record
                    // gets its own entry.
                    key = "pt-timer:" + rec.RecordId;
                else if (string.IsNullOrEmpty(ev.Get("WakeSourceText")))
                    key = "pt:" + wakeType;
            }
            else if (ev.Id == 42 || ev.Id == 506 || ev.Id == 507)
                key = ev.Id + ":" + (ev.Get("Reason") ?? "");
            if (key != null)
            {
                string cached;
                if (!cache.TryGetValue(key, out cached))
                {
                    // A null result is cached as well, so a message that fails to format is not
                    // retried for other records with the same key.
                    cached = LastLine(SafeMessage(rec));
                    cache[key] = cached;
                }
                ev.Text = cached;
            }
            return ev;
        }

        /// <summary>The formatted message of a record, or null when it
        /// cannot be formatted.</summary>
        static string SafeMessage(EventRecord rec)
        {
            // Only these three exception types turn into null; any other exception propagates to
            // Convert's caller.
            try { return rec.FormatDescription(); }
            catch (EventLogException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
            return null;
        }

        /// <summary>The last non-blank line of a message, with anything up
        /// to its first colon and any trailing periods removed.</summary>
        static string LastLine(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return null;
            // Example: "The system is entering sleep.\r\n\r\nSleep Reason: Application API."
            // leaves the last line "Sleep Reason: Application API.", which becomes "Application
            // API".
            var lines = message.Replace("\r", "").Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0);
            string line = lines.LastOrDefault();
            if (line == null) return null;
            int colon = line.IndexOf(':');
            // Only the first colon splits the line, so "A: b: c" gives "b: c". A line whose only
            // colon is its last character is kept whole.
            if (colon >= 0 && colon < line.Length - 1)
                line = line.Substring(colon + 1).Trim();
            return line.TrimEnd('.').Trim();
        }

        /// <summary>
        /// Standby pairing keeps just the latest open 506. For the sequence 506, 506, 507, the
        /// second 506 pairs with the 507, and a 507 with no open 506 is ignored.
        /// </summary>
        static void BuildSessions(List<LogEvent> events, List<SleepSession> sessions)
        {
            // Modern-Standby episodes pair 506/507.
            var modern = new List<SleepSession>();
            var classic = new List<SleepSession>();

            LogEvent open = null;
            // Holds the 42 events already used by troubleshooter sessions, so the unpaired-42 pass
            // below does not turn them into extra sessions.
            var claimed = new HashSet<LogEvent>();
            foreach (var e in events)
            {
                if (e.Troubleshooter) continue;
                if (e.Id == 506) open = e;
                else if (e.Id == 507 && open != null)
                {
                    var s = FromStandby(open, e);
                    if (s != null) modern.Add(s);
                    open = null;
                }
            }

            // Kept in chronological order, which the nearest-match and next-107 searches below
            // depend on.
            var starts42 = events.Where(e => !e.Troubleshooter && e.Id == 42).ToList();

            // Each troubleshooter record gives one classic sleep. The 42
            // closest to its SleepTime (3 min before to 1 min after) gives
            // the reason it was entered and is claimed by it.
            foreach (var ev in events.Where(x => x.Troubleshooter && x.Id == 1))
            {
                DateTime? from = ev.Utc("SleepTime");
                DateTime? to = ev.Utc("WakeTime");
                // A record lacking either time, or whose wake is not after its sleep, produces no
                // session.
                if (!from.HasValue || !to.HasValue || to.Value <= from.Value) continue;
                var b = new SleepSession();
                b.Start = from.Value;
                b.End = to.Value;
                long target = ev.Long("TargetState") ?? 0;
                long effective = ev.Long("EffectiveState") ?? 0;
                long readDur = ev.Long("HiberReadDuration") ?? 0;
                long writeDur = ev.Long("HiberWriteDuration") ?? 0;
                // Missing fields count as 0. For example, EffectiveState 5 with HiberReadDuration
                // 1200 gives Hibernate. TargetState 4, EffectiveState 4 and HiberWriteDuration 300
                // give HybridSleep, and all zeros give Sleep.
                if (effective >= 5 && readDur > 0) b.Kind = SleepKind.Hibernate;      // came from disk
                else if (target >= 5 && effective >= 5) b.Kind = SleepKind.Hibernate; // hibernate start
                else if (writeDur > 0 || effective >= 5) b.Kind = SleepKind.HybridSleep;
                else b.Kind = SleepKind.Sleep;

                WakeFromTroubleshooter(ev, b);
                // Searches 3 minutes before to 1 minute after SleepTime. For a sleep at 23:00, a
                // 42 at 22:58 (120 s away) beats one at 23:01 (60 s away)? No: the 23:01 one wins,
                // being 60 s away against 120 s.
                var match = starts42.Where(x => x.Time >= from.Value.AddMinutes(-3) && x.Time <= from.Value.AddMinutes(1))
                                    .OrderBy(x => Math.Abs((x.Time - from.Value).TotalSeconds))
                                    .FirstOrDefault();
                if (match != null)
                {
                    claimed.Add(match);
                    b.EnterReason = SleepReason(match);
                }
                classic.Add(b);
            }

            // An unclaimed 42 paired with the next 107 is a sleep with no
            // troubleshooter record. EffectiveState 5 or more = hibernate.
            // Pairs shorter than a minute, or overlapping a session already
            // found, are skipped.
            var resumes107 = events.Where(e => !e.Troubleshooter && e.Id == 107).ToList();
            foreach (var e in starts42.Where(x => !claimed.Contains(x)))
            {
                // Takes the first 107 after the 42 in time order, since resumes107 is
                // chronological.
                var resume = resumes107.FirstOrDefault(x => x.Time > e.Time);
                if (resume == null) continue;
                if ((resume.Time - e.Time).TotalMinutes < 1) continue;
                // Two spans overlap when each starts no later than the other ends. Sessions added
                // earlier in this loop are in classic too, so a later 42 inside one of them is
                // skipped.
                if (classic.Any(c => c.Start <= resume.Time && c.End >= e.Time)) continue;
                if (modern.Any(c => c.Start <= resume.Time && c.End >= e.Time)) continue;
                // A missing EffectiveState defaults to 4, so the session counts as Sleep.
                long ef = e.Long("EffectiveState") ?? 4;
                var c2 = new SleepSession();
                c2.Start = e.Time;
                c2.End = resume.Time;
                c2.Kind = ef >= 5 ? SleepKind.Hibernate : SleepKind.Sleep;
                c2.EnterReason = SleepReason(e);
                c2.WakeSource = "Not recorded";
                c2.WakeCategory = WakeCategory.Unknown;
                classic.Add(c2);
            }

            // Merge: a hibernate often follows Modern Standby. A classic
            // session that starts within a standby is absorbed into it,
            // lending its wake source when that is known.
            foreach (var c in classic.ToList())
            {
                // Matches a classic session starting from 2 minutes before a standby's start up to
                // its end, inclusive. Example: standby 22:00 to 23:30 and hibernate 23:30 to 07:00
                // merge into one standby session from 22:00 to 07:00, marked HibernatedLater.
                var m = modern.FirstOrDefault(s => c.Start >= s.Start.AddMinutes(-2) && c.Start <= s.End);
                if (m == null) continue;
                m.HibernatedLater = true;
                // The standby keeps its own wake source unless the classic one has a known
                // category or the standby has none.
                if (c.WakeCategory != WakeCategory.Unknown || string.IsNullOrEmpty(m.WakeSource))
                {
                    m.WakeSource = c.WakeSource;
                    m.WakeCategory = c.WakeCategory;
                }
                if (c.End > m.End) m.End = c.End;
                classic.Remove(c);
            }

            // Drops sessions whose Length is under a minute, then orders everything by start time.
            sessions.AddRange(modern.Concat(classic).Where(s => s.Length.TotalMinutes >= 1).OrderBy(s => s.Start));
        }

        /// <summary>
        /// Builds a ModernStandby session from a 506 and 507 pair, or returns null when no positive
        /// span can be formed.
        /// </summary>
        static SleepSession FromStandby(LogEvent enter, LogEvent exit)
        {
            var s = new SleepSession();
            s.Kind = SleepKind.ModernStandby;
            s.Start = enter.Time;
            s.End = exit.Time;
            // When the timestamps are out of order, the reported duration (us) sets the start.
            long us = exit.Long("DurationInUs") ?? 0;
            // One tick is 100 ns, so microseconds times 10 gives ticks. Example: End 10:00:00 with
            // DurationInUs 5,000,000 sets Start to 09:59:55.
            if (us > 0 && s.End <= s.Start) s.Start = s.End.AddTicks(-us * 10);
            if (s.End <= s.Start) return null;
            s.EnterReason = StandbyReason(enter.Text, enter.Long("Reason"));
            s.WakeSource = StandbyReason(exit.Text, exit.Long("Reason"));
            s.WakeCategory = Categorize(s.WakeSource);
            s.OnAc = exit.Bool("PowerStateAc");
            long drips = exit.Long("DripsResidencyInUs") ?? -1;
            if (us > 0 && drips >= 0)
                s.DeepSleep = Math.Max(0, Math.Min(1, (double)drips / us));

            // Battery % across the period.
            long e0 = enter.Long("BatteryRemainingCapacityOnEnter") ?? 0;
            long f0 = enter.Long("BatteryFullChargeCapacityOnEnter") ?? 0;
            long e1 = exit.Long("BatteryRemainingCapacityOnExit") ?? 0;
            long f1 = exit.Long("BatteryFullChargeCapacityOnExit") ?? 0;
            long drain = exit.Long("EnergyDrain") ?? -1;
            // Example: 40000 of 50000 gives 80%. Values above full capacity are capped at 100.
            if (e0 > 0 && f0 > 0) s.PctStart = Math.Min(100, e0 * 100.0 / f0);
            if (e1 > 0 && f1 > 0) s.PctEnd = Math.Min(100, e1 * 100.0 / f1);
            else if (s.PctStart.HasValue && drain >= 0 && drain < f0)
                s.PctEnd = s.PctStart.Value - drain * 100.0 / f0;
            return s;
        }

        /// <summary>
        /// Turns a 42 event's message, or failing that its Reason code, into a short reason label.
        /// </summary>
        static string SleepReason(LogEvent e)
        {
            string text = e.Text;
            long code = e.Long("Reason") ?? -1;
            // Empty or digits-only text falls back to the code. A missing Reason gives -1, which
            // becomes "Not recorded".
            if (string.IsNullOrWhiteSpace(text) || Regex.IsMatch(text, "^\\d+$"))
            {
                switch (code)
                {
                    case 0: return "Power button or lid";
                    case 4: return "Start menu or an app";
                    case 7: return "Idle timeout";
                    default: return code < 0 ? "Not recorded" : "Reason " + code;
                }
            }
            switch (text.ToLowerInvariant())
            {
                case "button or lid": return "Power button or lid";
                case "application api": return "Start menu or an app";
                case "system idle": return "Idle timeout";
                case "hibernate from sleep - fixed timeout": return "Hibernate timer";
                case "battery": return "Low battery";
            }
            // Unmapped text is passed through Fmt.Short with a limit of 60.
            return Fmt.Short(text, 60);
        }

        /// <summary>
        /// Empty or digits-only text gives "Reason N", or "Not recorded" when there is no code.
        /// </summary>
        static string StandbyReason(string text, long? code)
        {
            if (string.IsNullOrWhiteSpace(text) || Regex.IsMatch(text, "^\\d+$"))
                return code.HasValue ? "Reason " + code.Value : "Not recorded";
            var t = text.Trim();
            if (t.StartsWith("Input ", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(6).Trim() + " input";
            t = Fmt.Short(t, 60);
            return t.Length > 0 ? char.ToUpperInvariant(t[0]) + t.Substring(1) : t;
        }

        /// <summary>
        /// Chooses between a timer wake, a device wake and a message-based wake, in that order of
        /// precedence.
        /// </summary>
        static void WakeFromTroubleshooter(LogEvent e, SleepSession s)
        {
            long wakeType = e.Long("WakeSourceType") ?? -1;
            string text = (e.Get("WakeSourceText") ?? "").Trim();
            string timerOwner = (e.Get("WakeTimerOwner") ?? "").Trim();

            // e.Text is present here only because Convert gives timer records their own cache key
            // and fetches their message.
            if (wakeType == 6 || timerOwner.Length > 0)
            {
                string name = null;
                // The first quoted name in the message names the timer;
                // the owner's file name is used when there is none.
                if (!string.IsNullOrEmpty(e.Text))
                {
                    var q = Regex.Match(e.Text, "'([^']+)'");
                    if (q.Success) name = q.Groups[1].Value;
                }
                if (name != null)
                {
                    // Keep the path below the Windows task folder; otherwise
                    // drop the 'NT TASK\' prefix.
                    int root = name.IndexOf("\\Microsoft\\Windows\\", StringComparison.OrdinalIgnoreCase);
                    // For example, "\Microsoft\Windows\Foo\Bar" becomes "Foo\Bar".
                    if (root >= 0) name = name.Substring(root + "\\Microsoft\\Windows\\".Length);
                    else name = name.Replace("NT TASK\\", "");
                }
                else if (timerOwner.Length > 0) name = Path.GetFileName(timerOwner.TrimEnd('\\'));
                s.WakeSource = "Wake timer" + (string.IsNullOrEmpty(name) ? "" : ": " + Fmt.Short(name, 70));
                s.WakeCategory = WakeCategory.Timer;
            }
            else if (text.Length > 0)
            {
                s.WakeSource = "Device: " + Fmt.Short(text, 80);
                // WakeSourceText is categorized by device words, not by the wider Categorize
                // rules.
                s.WakeCategory = DeviceCategory(text);
            }
            else
            {
                string msg = string.IsNullOrWhiteSpace(e.Text) ? null : e.Text.Trim();
                if (msg == null)
                {
                    // A missing wake type shows as "Wake source -1"; only type 0 is labelled
                    // "Unknown".
                    s.WakeSource = wakeType == 0 ? "Unknown" : "Wake source " + wakeType;
                    s.WakeCategory = WakeCategory.Unknown;
                }
                else
                {
                    s.WakeSource = Fmt.Short(msg, 70);
                    s.WakeCategory = Categorize(msg);
                }
            }
        }

        static WakeCategory DeviceCategory(string device)
        {
            string low = device.ToLowerInvariant();
            // User-input words are checked first, so "USB keyboard" counts as User, not USB.
            if (low.Contains("keyboard") || low.Contains("mouse") || low.Contains("touchpad") ||
                low.Contains("lid") || low.Contains("power button")) return WakeCategory.User;
            // Only the USB host side counts as a USB-host wake; a named
            // USB device is a device.
            if (low.Contains("usb"))
            {
                // Example: "USB Root Hub" gives UsbHost, while "USB Composite Device" falls
                // through to Device.
                if (low.Contains("host controller") || low.Contains("xhci") || low.Contains("root hub"))
                    return WakeCategory.UsbHost;
            }
            return WakeCategory.Device;
        }

        /* -------------------------- wake categories -------------------------- */

        public static WakeCategory Categorize(string text)
        {
            if (string.IsNullOrEmpty(text)) return WakeCategory.Unknown;
            string t = text.ToLowerInvariant();
            if (t.Contains("timer") || t.Contains("pdc") || t.Contains("scheduled")) return WakeCategory.Timer;
            if (t.Contains("battery")) return WakeCategory.Battery;
            if (t.Contains("button") || t.Contains("lid") || t.Contains("keyboard") ||
                t.Contains("mouse") || t.Contains("touch") || t.Contains("pen") ||
                t.Contains("input") || t.Contains("user")) return WakeCategory.User;
            if (t.Contains("device") || t.Contains("usb") || t.Contains("network") ||
                t.Contains("nic") || t.Contains("wi-fi") || t.Contains("wlan")) return WakeCategory.Device;
            // Catches the labels built elsewhere in this class, such as "Reason 5", "Not recorded"
            // and "Unknown".
            if (t.Contains("unknown") || t.StartsWith("reason ") || t.Contains("not recorded")) return WakeCategory.Unknown;
            return WakeCategory.Other;
        }

        /* -------------------------- battery history -------------------------- */

        static List<UsagePoint> ReadUsageHistory(List<string> notes)
        {
            var pts = new List<UsagePoint>();
            // A random 8-character suffix keeps runs from colliding; the finally block deletes the
            // file on every path.
            string path = Path.Combine(Path.GetTempPath(),
                "lanmelio-sleepdrain-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml");
            try
            {
                string exe = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
                if (!File.Exists(exe)) return pts;
                var psi = new ProcessStartInfo(
                    exe,
                    "/batteryreport /xml /output \"" + path + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                // Both output pipes are read asynchronously so a full pipe cannot stall powercfg
                // while the 20-second wait runs.
                using (var p = Process.Start(psi))
                {
                    var o = p.StandardOutput.ReadToEndAsync();
                    var e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(20000))
                    {
                        try { p.Kill(); }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { }
                        notes.Add("Battery history: timed out.");
                        return pts;
                    }
                    p.WaitForExit();              // let the async output reads finish
                    // The read tasks' results are never used; they exist only to drain the pipes.
                    GC.KeepAlive(o); GC.KeepAlive(e);
                    if (p.ExitCode != 0 || !File.Exists(path))
                    {
                        notes.Add("Battery history is not available on this PC.");
                        return pts;
                    }
                }
                XDocument doc;
                // DTDs are ignored and no resolver is set, so loading the report fetches nothing
                // external.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (var xr = XmlReader.Create(path, settings))
                    doc = XDocument.Load(xr);
                // Matches on local name, case-insensitively, so the report's namespace does not
                // affect which entries are found.
                foreach (var el in doc.Descendants().Where(x => x.Name.LocalName.Equals("UsageEntry", StringComparison.OrdinalIgnoreCase)))
                {
                    var u = ParseUsage(el);
                    if (u != null) pts.Add(u);
                }
            }
            catch (System.ComponentModel.Win32Exception) { notes.Add("Battery history could not be read."); }
            catch (IOException) { notes.Add("Battery history could not be read."); }
            catch (UnauthorizedAccessException) { notes.Add("Battery history could not be read."); }
            catch (XmlException) { notes.Add("Battery history could not be read."); }
            catch (InvalidOperationException) { notes.Add("Battery history could not be read."); }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            // Sorted ascending because FillFromUsage takes the first qualifying later point as a
            // session's end.
            return pts.OrderBy(p => p.Time).ToList();
        }

        static string Attr(XElement el, string name)
        {
            // Attribute names are matched case-insensitively by local name; the first match wins.
            var a = el.Attributes().FirstOrDefault(x => x.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return a == null ? null : a.Value;
        }

        /// <summary>
        /// Returns null for an entry with no parseable time, no parseable charge, or a full
        /// capacity of 0 or less.
        /// </summary>
        static UsagePoint ParseUsage(XElement el)
        {
            string local = Attr(el, "LocalTimestamp");
            string ts = Attr(el, "Timestamp");
            DateTime when;
            // LocalTimestamp takes precedence over Timestamp; either way the result is local time.
            if (!string.IsNullOrEmpty(local))
            {
                if (!DateTime.TryParse(local, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out when))
                    return null;
                when = DateTime.SpecifyKind(when, DateTimeKind.Local);
            }
            else if (!string.IsNullOrEmpty(ts))
            {
                bool asUtc = ts.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
                if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture,
                    asUtc ? DateTimeStyles.AdjustToUniversal
                          : DateTimeStyles.AssumeLocal, out when)) return null;
                // A trailing Z means UTC: the parsed value is marked UTC, then converted to local
                // time.
                if (asUtc) when = DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime();
            }
            else return null;

            double charge;
            if (!double.TryParse(Attr(el, "ChargeCapacity") ?? "", NumberStyles.Float,
                CultureInfo.InvariantCulture, out charge)) return null;
            double full;
            if (!double.TryParse(Attr(el, "FullChargeCapacity") ?? "", NumberStyles.Float,
                CultureInfo.InvariantCulture, out full) || full <= 0) return null;
            string ac = Attr(el, "Ac") ?? "";
            return new UsagePoint
            {
                Time = when,
                Ac = ac == "1" || ac.Equals("true", StringComparison.OrdinalIgnoreCase),
                Type = Attr(el, "EntryType") ?? "",
                Charge = charge, Full = full,
            };
        }

        /// <summary>A battery-less session's % and AC state come from the
        /// history. The start point is one within 5 min of the session's
        /// start, preferring entries that are not 'Active', then the
        /// nearest; the end point is the first later one within
        /// [-3, +10] min of the session's end.</summary>
        static void FillFromUsage(List<SleepSession> sessions, List<UsagePoint> usage)
        {
            // Example: for a session from 23:00 to 06:00 with points at 22:59 (Active) and 23:03
            // (not Active), the 23:03 point is chosen as the start. The end is then the first
            // point after it that falls between 05:57 and 06:10.
            foreach (var s in sessions)
            {
                if (s.HasBattery) continue;
                var start = usage.Where(u => Math.Abs((u.Time - s.Start).TotalMinutes) <= 5)
                                 .OrderBy(u => u.Type.Equals("Active", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                                 .ThenBy(u => Math.Abs((u.Time - s.Start).TotalSeconds)).FirstOrDefault();
                if (start == null) continue;
                var end = usage.FirstOrDefault(u => u.Time > start.Time && u.Time >= s.End.AddMinutes(-3) && u.Time <= s.End.AddMinutes(10));
                // A session is left unchanged unless both points exist and both give a number.
                if (end == null || double.IsNaN(start.Pct) || double.IsNaN(end.Pct)) continue;
                s.PctStart = start.Pct;
                s.PctEnd = end.Pct;
                // The history only fills an AC state that the event log left unknown.
                if (!s.OnAc.HasValue) s.OnAc = start.Ac;
            }
        }

        /* ------------------------- wake devices ------------------------- */

        static bool ReadWakeDevices(out List<string> devices)
        {
            devices = new List<string>();
            try
            {
                string exe = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
                if (!File.Exists(exe)) return false;
                var psi = new ProcessStartInfo(exe, "/devicequery wake_armed");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (var p = Process.Start(psi))
                {
                    // Both pipes are read asynchronously so neither can fill
                    // up and block the process.
                    var o = p.StandardOutput.ReadToEndAsync();
                    var er = p.StandardError.ReadToEndAsync();
                    // A timeout kills the process and reports the device list as unknown rather
                    // than empty.
                    if (!p.WaitForExit(10000))
                    {
                        try { p.Kill(); }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { }
                        return false;
                    }
                    p.WaitForExit();
                    GC.KeepAlive(er);
                    // A non-zero exit means the query failed; its output is
                    // not parsed as device names.
                    if (p.ExitCode != 0) return false;
                    // Result blocks until the read finishes. Duplicates are removed after
                    // Fmt.Short is applied, so two lines that shorten to the same text appear
                    // once.
                    foreach (string line in (o.Result ?? "").Replace("\r", "").Split('\n'))
                    {
                        string t = line.Trim();
                        // A line reading "NONE" in any case is skipped, so a successful query with
                        // no armed devices returns true with an empty list.
                        if (t.Length == 0 || t.Equals("NONE", StringComparison.OrdinalIgnoreCase)) continue;
                        t = Fmt.Short(t, 80);
                        if (!devices.Contains(t)) devices.Add(t);
                    }
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (AggregateException) { return false; }
        }
    }
}
