/*
 * Builds the main window of a sleep-drain report, which turns one scan of sleep history, battery
 * and power settings into a fixed set of cards. Start runs either the sample data or
 * Collector.Scan through RunAsync; the result goes to Render, and a thrown exception goes to a
 * handler that shows a message card instead. Render computes one Summary and passes it, with the
 * ScanResult, to a Render method per card group, each refilling cards created once in the
 * constructor. The card list is then rebuilt, so cards can appear or drop out between scans. The
 * demo flag, the expanded-sessions flag and the last result are shared by Start, ToggleDemo and
 * the "Show all" action.
 */
namespace LanmeLio.SleepDrain
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using LanmeLio.Kit;

    // "Should I be worried about this PC's battery?" The verdict first: one
    // big number, what it means overnight, plain findings with a step each,
    // and buttons that only open the right Windows settings page.
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// Invariant culture keeps numbers and times formatted the same whatever the user's
        /// regional settings are.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        readonly string[] args;
        readonly FlatButton demoButton;
        readonly NoticeCard notice;
        readonly StatCard statDrain, statNight, statType, statHibernate;
        readonly ChartCard chart;
        readonly ItemsCard findingsCard, wakeCard, sessionsCard;
        readonly KeyValueCard settingsCard;
        readonly CtaCard cta;
        readonly ToolsCard tools;
        /// <summary>
        /// Chooses the data source for the next Start; only ToggleDemo flips it after construction.
        /// </summary>
        bool demo;
        /// <summary>
        /// Reset by every Start, so a fresh scan collapses the session list back to ten rows.
        /// </summary>
        bool showAllSessions;
        /// <summary>
        /// The most recently rendered result, which lets the "Show all" action redraw the session
        /// list without scanning again.
        /// </summary>
        ScanResult last;

        public MainWindow(string[] args) : base(MarkStyle.Parse("sleepdrain"))
        {
            // A null argument array becomes an empty one, so flag checks never have to test for
            // null.
            this.args = args ?? new string[0];
            demo = KitProgram.HasFlag(this.args, "--demo");

            InitialSize = new System.Drawing.Size(1240, 860);
            PrivacyText =
                "Sleep Drain Analyzer reads sleep and wake records, the battery " +
                "level and the power settings of this PC. It only reads: it " +
                "never changes a setting, and buttons just open the right " +
                "Windows settings page. Nothing is uploaded and no serial " +
                "numbers or user names are read. Links open lanmelio.com in your " +
                "browser with only your laptop maker and model.";

            AddHeaderButton("Refresh", "\uE72C", ButtonKind.Secondary,
                "Read the sleep history again (F5)", Start);
            // The button names the mode you would switch to: "Demo" while showing this PC, "My PC"
            // while in demo. ToggleDemo keeps the glyph and label in step using the same two
            // pairs.
            demoButton = AddHeaderButton(demo ? "My PC" : "Demo", demo ? "\uE7F8" : "\uE768",
                ButtonKind.Secondary, "Switch between sample data and this PC", ToggleDemo);
            AddStandardButtons("/apps/sleep-drain-analyzer");

            notice = new NoticeCard(T);

            statDrain = new StatCard(T, "Drain while asleep");
            statNight = new StatCard(T, "Per night");
            statType = new StatCard(T, "Sleep type");
            statHibernate = new StatCard(T, "Hibernate on battery");
            // The four stat cards at span 3 each add up to the chart's span of 12.
            foreach (StatCard s in new[] { statDrain, statNight, statType, statHibernate }) s.Span = 3;

            chart = new ChartCard(T, "Night drain");
            chart.Kind = ChartKind.Bars;
            chart.Span = 12;

            findingsCard = new ItemsCard(T, "Why it drains and what to change");
            findingsCard.TitleNote = "buttons open Windows settings";
            wakeCard = new ItemsCard(T, "What woke the PC");
            wakeCard.Span = 6;
            wakeCard.EmptyText = "No wake-ups recorded.";
            settingsCard = new KeyValueCard(T, "Sleep settings on this PC");
            settingsCard.Span = 6;
            sessionsCard = new ItemsCard(T, "Sleep sessions");
            sessionsCard.EmptyText = "No sleep, standby or hibernate in this period.";

            cta = new CtaCard(T);
            tools = new ToolsCard(T, this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first scan starts only after the window has been shown, not in the constructor.
            Start();
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg,
            System.Windows.Forms.Keys keyData)
        {
            // Returning true marks F5 as handled here, so it refreshes whichever control has focus
            // and is not passed on.
            if (keyData == System.Windows.Forms.Keys.F5) { Start(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void ToggleDemo()
        {
            demo = !demo;
            demoButton.Glyph = demo ? "\uE7F8" : "\uE768";
            Header.Relabel(demoButton, demo ? "My PC" : "Demo");
            Start();
        }

        /// <summary>
        /// A one-way switch: when demo is already on it does nothing, so a "Show demo" button never
        /// flips back to this PC.
        /// </summary>
        void ShowDemo() { if (!demo) ToggleDemo(); }

        void Start()
        {
            // The mode is copied into a local so the delegate given to RunAsync keeps the mode
            // that was current when Start was called, even if demo changes afterwards.
            bool useDemo = demo;
            showAllSessions = false;
            SetSubtitle(useDemo ? "Demo data" : "Reading the sleep history…");
            ShowBusy(useDemo ? "Loading the demo" : "Reading the sleep history",
                "Checking sleep, standby and hibernate of the last " + Collector.Days +
                " days, the battery level and what woke the PC. This takes a few seconds.");
            // The scan delegate's result is handed to Render. A thrown exception goes to the
            // handler below, which logs it and offers both a retry and the demo.
            RunAsync(() => useDemo ? DemoData.Create() : Collector.Scan(), Render,
                (Exception ex) =>
                {
                    KitProgram.LogError(ex);
                    SetSubtitle("Something went wrong");
                    MessageCard m = ShowMessage(Tone.Bad, "Could not read the sleep history", ex.Message);
                    m.AddAction("Try again", ButtonKind.Primary, "\uE72C", Start);
                    m.AddAction("Show demo", ButtonKind.Secondary, "\uE768", ShowDemo);
                    // The error path ends with ContentReady just as Render does, so both outcomes
                    // finish the same way.
                    ContentReady();
                });
        }

        void Render(ScanResult r)
        {
            last = r;
            // The summary is computed once here and shared by the stats, chart, findings and offer
            // sections, so they all agree on the same averages.
            Summary sum = Analysis.Summarize(r);

            MachineInfo m = r.Machine;
            string machine = m != null ? m.DisplayName : "This PC";
            string pre = r.Demo ? "Demo data · " : "";
            // BatteryNow 87.6 with OnAcNow true gives " · battery 88%, plugged in". A null OnAcNow
            // counts as not plugged in, and with no battery reading the part is empty.
            string batteryBit = r.BatteryNow != null
                ? " · battery " + r.BatteryNow.Value.ToString("0", C) + "%" +
                  (r.OnAcNow == true ? ", plugged in" : "")
                : "";
            SetSubtitle(pre + machine + batteryBit);

            // Only used to word the no-battery notice.
            bool vm = m != null && m.IsVirtualMachine;

            // ----- notice line
            if (r.Demo)
            {
                // The notice cases are tested in order. Demo data beats every other case, an
                // unreadable log beats a missing battery, and the "no sessions" hint appears only
                // when the log was read and a battery exists.
                notice.Set(Tone.Info, "Demo data — a sample laptop with Modern Standby that loses " +
                    "up to 3.5% per hour overnight. Click \"My PC\" to analyse this computer.",
                    "Analyse my PC", ToggleDemo);
            }
            else if (!r.LogReadable)
            {
                // Fmt.Short with a limit of 80 caps how much of the log error text is placed
                // inside the sentence.
                notice.Set(Tone.Bad, "The Windows sleep history could not be read on this PC (" +
                    Fmt.Short(r.LogError, 80) + "). Open the demo to see what the app shows.",
                    "Show demo", ShowDemo);
            }
            else if (!r.HasBattery)
            {
                notice.Set(Tone.Info, (vm ? "This looks like a virtual machine without a battery"
                                        : "This PC has no battery") +
                    ", so sleep drain can't be measured. Sleep sessions, wake-ups and settings below " +
                    "are real. Open the demo to see a laptop's night drain.", "Show demo", ShowDemo);
            }
            else if (r.Sessions.Count == 0)
            {
                notice.Set(Tone.Info, "No sleep or standby in the last " + r.Days +
                    " days. Close the lid on battery for an hour or overnight, then refresh. Or open the demo.",
                    "Show demo", ShowDemo);
            }
            else
            {
                // When no case applies, the notice is cleared with nulls, and Render leaves it out
                // of the card list if it reports no content.
                notice.Set(Tone.Neutral, null, null, null);
            }

            // Each call only writes to its own cards, so each section's content depends only on
            // the result and the summary, not on the others.
            RenderStats(r, sum);
            RenderChart(r, sum);
            RenderFindings(r, sum);
            RenderWakes(r);
            RenderSettings(r);
            RenderSessions(r);
            RenderCta(r, sum);

            List<CardBase> cards = new List<CardBase>();
            if (notice.HasContent) cards.Add(notice);
            cards.AddRange(new CardBase[] { statDrain, statNight, statType, statHibernate, chart,
                                            findingsCard, wakeCard, settingsCard, sessionsCard });
            // The battery offer is added when a battery is measured now, when the capabilities
            // report batteries, or for demo data.
            if (r.HasBattery || r.Caps.Batteries || r.Demo) cards.Add(cta);
            cards.Add(tools);
            // The card set is rebuilt on every render, so the notice and the offer can come and go
            // between scans.
            ShowCards(cards.ToArray());
            ContentReady();
        }

        // ---------------------------------------------------- stats

        void RenderStats(ScanResult r, Summary sum)
        {
            // A null average means no sleep on battery could be measured, and the second branch
            // then shows a session count instead of a rate.
            if (sum.AvgPerHour != null)
            {
                double pct = sum.AvgPerHour.Value;
                // Under 10 the rate keeps one decimal and from 10 up it is whole: 2.34 shows as
                // "2.3" and 12.6 as "13".
                statDrain.Set(pct.ToString(pct < 10 ? "0.0" : "0", C), "% per hour",
                    "Average of " + Fmt.Plural(sum.Measured.Count, "sleep", "sleeps") +
                    " on battery · healthy: under 1%", Analysis.RateTone(pct));
                // The gauge is full at 5% per hour: 2.5 gives 0.5, and anything from 5 up is
                // capped at 1.
                statDrain.Fraction = Math.Min(1, pct / 5.0);
                // Below Analysis.Healthy the chip reads "Normal", below Analysis.High it reads
                // "Higher", and from High up it reads "High".
                statDrain.ChipText = pct < Analysis.Healthy ? "Normal" : (pct < Analysis.High ? "Higher" : "High");

                // The per-night estimate is capped at 100% for display. The worst sleep's rate
                // falls back to 0 when it has no DrainPerHour.
                statNight.Set("≈" + Math.Min(100, sum.PerNight.Value).ToString("0", C) + "%", "per 8 h",
                    sum.Worst == null ? ""
                        : "Worst: " + Day(sum.Worst.Start) + ", " + Analysis.Rate(sum.Worst.DrainPerHour ?? 0),
                    Analysis.RateTone(pct));
                statNight.Fraction = Math.Min(1, sum.PerNight.Value / 100.0);
                statNight.ChipText = null;
            }
            else
            {
                statDrain.Set("—", null, r.HasBattery
                    ? "No sleep on battery measured in " + r.Days + " days" : "No battery in this PC",
                    Tone.Neutral);
                statDrain.Fraction = null;
                statDrain.ChipText = null;
                // The label is changed to "Asleep" here and stays on the card until the check
                // below restores it.
                statNight.Label = "Asleep";
                // With 3 sessions totalling 17.6 hours this shows "3 times" and "18 h asleep in
                // the last" r.Days "days".
                statNight.Set(Fmt.Plural(r.Sessions.Count, "time", "times"), null,
                    Math.Round(sum.TotalHours).ToString("0", C) + " h asleep in the last " + r.Days + " days",
                    Tone.Neutral);
                statNight.Fraction = null;
                statNight.ChipText = null;
            }
            // Needed because the label persists across renders: without it, a later scan with
            // measured sleeps would still show "Asleep".
            if (sum.AvgPerHour != null) statNight.Label = "Per night";

            // Modern Standby is assumed when the capabilities say so, or, when they are unknown,
            // when any recorded session was of the Modern Standby kind.
            bool ms = r.Caps.ModernStandby ||
                (!r.Caps.Known && r.Sessions.Any(x => x.Kind == SleepKind.ModernStandby));
            if (ms)
            {
                statType.Set("Modern Standby", null, "S0 low power idle: stays partly awake, like a phone", Tone.Info);
            }
            else if (r.Caps.Known && r.Caps.S3)
            {
                statType.Set("Sleep (S3)", null, "Classic sleep: only the memory stays powered", Tone.Good);
            }
            else
            {
                statType.Set(r.Caps.Known ? "No sleep" : "Unknown", null,
                    r.Caps.Known ? "Sleep isn't available on this PC" : "Windows didn't report the sleep states",
                    Tone.Neutral);
            }

            // Known capabilities without hibernate win over the timeout setting, since a timeout
            // cannot apply then.
            if (r.Caps.Known && !r.Caps.HibernateAvailable)
            {
                statHibernate.Set("Off", null,
                    r.Caps.S4 ? "The hibernation file is turned off" : "Hibernate isn't supported here",
                    Tone.Warn);
            }
            else if (r.Settings.HibernateAfterDc != null && (r.HasBattery || r.Caps.Batteries))
            {
                // A timeout of 0 reads "Never" and is a warning, as is anything over 14400
                // seconds; between the two it is good. The " hours" replacement runs before "
                // hour" so that a text such as "3 hours" becomes "3 h" and not "3 hs".
                uint secs = r.Settings.HibernateAfterDc.Value;
                statHibernate.Set(secs == 0 ? "Never"
                        : "After " + Analysis.Hours(secs).Replace(" hours", " h").Replace(" hour", " h").Replace(" minutes", " min"),
                    null, secs == 0 ? "Stays in sleep until the battery runs low"
                                    : "Long sleeps switch to hibernate (no drain)",
                    secs == 0 || secs > 14400 ? Tone.Warn : Tone.Good);
            }
            else if (r.Caps.HibernateAvailable)
            {
                // Reached without a battery timeout or without a battery; this shows the
                // plugged-in hibernate timeout when it is above zero.
                statHibernate.Set("Available", null, r.Settings.HibernateAfterAc != null && r.Settings.HibernateAfterAc.Value > 0
                        ? "Plugged in: after " + Analysis.Hours(r.Settings.HibernateAfterAc.Value)
                        : "Hibernate is turned on", Tone.Good);
            }
            else
            {
                statHibernate.Set("Unknown", null, "Not reported by Windows", Tone.Neutral);
            }
            // These two cards carry no gauge, so any fraction is cleared.
            statType.Fraction = null;
            statHibernate.Fraction = null;
        }

        // ---------------------------------------------------- chart

        void RenderChart(ScanResult r, Summary sum)
        {
            // Meaningful sleeps only.
            List<SleepSession> meaty = sum.Measured
                .Where(s => s.Hours >= 0.75).OrderBy(s => s.Start).ToList();
            // With at least three sleeps of 3 hours or more, only those are charted, so short naps
            // do not crowd out nights. Sleeps of 1, 4, 5 and 8 hours chart the last three; with
            // only two long ones, every sleep of 45 minutes or more stays.
            List<SleepSession> longer = meaty.Where(s => s.Hours >= 3).ToList();
            if (longer.Count >= 3) meaty = longer;
            // The list is sorted oldest first, so skipping from the front keeps the newest 14
            // bars.
            if (meaty.Count > 14) meaty = meaty.Skip(meaty.Count - 14).ToList();

            if (meaty.Count > 0)
            {
                chart.Title = "Night drain";
                chart.TitleNote = "% lost per hour in each sleep on battery · green ≤ 1%/h healthy · red ≥ 3%/h high";
                chart.YUnit = "%";
                chart.YFormat = "0.#";
                chart.YMin = 0;
                chart.YMax = null;
                chart.SetData(new[] { new ChartSeries("Drain per hour", Palette.Indigo,
                    meaty.Select(s => s.DrainPerHour ?? 0).ToList()) },
                    meaty.Select(s => Day(s.Start)).ToList());
                // The reference lines sit at the same Healthy and High thresholds used for the
                // stat chips.
                chart.SetLines(new[] { new ChartLine(Analysis.Healthy, "", Palette.Green), new ChartLine(Analysis.High, "", Palette.Red) });
            }
            else
            {
                // Without measured drain, the chart falls back to hours asleep for every session
                // of at least 15 minutes, whether on battery or not.
                List<SleepSession> sessions = r.Sessions.Where(s => s.Hours >= 0.25)
                                    .OrderBy(s => s.Start).ToList();
                if (sessions.Count > 14) sessions = sessions.Skip(sessions.Count - 14).ToList();
                chart.Title = "Time asleep";
                chart.TitleNote = r.HasBattery ? "no sleep on battery to measure yet" : "no battery: drain can't be measured";
                chart.YUnit = " h";
                chart.YFormat = "0.#";
                chart.YMin = 0;
                chart.EmptyText = "No sleep in the last " + r.Days + " days.";
                // An empty series array lets the chart show EmptyText instead of an empty axis.
                chart.SetData(sessions.Count == 0 ? new ChartSeries[0] : new[] {
                    new ChartSeries("Hours asleep", Palette.Indigo, sessions.Select(s => s.Hours).ToList()) },
                    sessions.Select(s => Day(s.Start)).ToList());
                // Clears the threshold lines left by an earlier drain chart.
                chart.SetLines(null);
            }
        }

        // ---------------------------------------------------- findings

        void RenderFindings(ScanResult r, Summary sum)
        {
            List<Item> items = new List<Item>();
            foreach (Finding f in Analysis.Findings(r, sum))
            {
                Item it = new Item(f.Tone, f.Title, f.Detail);
                it.Glyph = f.Glyph;
                it.Value = f.Value;
                // A button is added only when a finding names a page and has action text. The
                // lambda captures its own page, so each button opens its own finding's target;
                // copy-command findings get a copy glyph instead of the settings glyph.
                if (f.Page != SettingsPage.None && !string.IsNullOrEmpty(f.ActionText))
                {
                    SettingsPage page = f.Page;
                    it.WithAction(f.ActionText,
                        page == SettingsPage.CopyHibernateCommand ? "\uE8C8" : "\uE713",
                        () => Launcher.Open(this, page));
                }
                items.Add(it);
            }
            // Set before SetItems so an empty findings list shows this text.
            findingsCard.EmptyText = "Nothing to change.";
            findingsCard.SetItems(items);
        }

        // ---------------------------------------------------- wakes

        void RenderWakes(ScanResult r)
        {
            List<Item> items = new List<Item>();
            // At most seven wake sources are listed, in the order Analysis.WakeStats returns them.
            foreach (WakeStat w in Analysis.WakeStats(r).Take(7))
            {
                Tone tone;
                string glyph;
                string note;
                switch (w.Category)
                {
                    case WakeCategory.User:
                        tone = Tone.Good; glyph = "\uE765"; note = "You woke it: normal."; break;
                    case WakeCategory.Timer:
                        tone = Tone.Warn; glyph = "\uE823";
                        note = "A scheduled task woke the PC. Turn off wake timers on battery."; break;
                    case WakeCategory.Device:
                        tone = Tone.Warn; glyph = "\uE88E";
                        note = "A device woke the PC. You can stop it in Device Manager."; break;
                    case WakeCategory.UsbHost:
                        tone = Tone.Neutral; glyph = "\uE88E";
                        note = "Usually a USB keyboard or mouse: normal if you woke it."; break;
                    case WakeCategory.Battery:
                        tone = Tone.Warn; glyph = "\uE850"; note = "Woke because the battery was low."; break;
                    default:
                        tone = Tone.Neutral; glyph = "\uE897"; note = "Windows didn't record a clear wake source."; break;
                }
                // The detail ends with the last wake: the Day text followed by 24-hour time.
                Item it = new Item(tone, w.Source, note + " Last: " + Day(w.Last) + " " +
                    w.Last.ToString("HH:mm", C) + ".");
                it.Glyph = glyph;
                // The count is shown as "×" plus the number, marked plain so it is not styled like
                // a drain value.
                it.Value = "×" + w.Count;
                it.PlainValue = true;
                items.Add(it);
            }
            wakeCard.TitleNote = "last " + r.Days + " days";
            wakeCard.SetItems(items);
        }

        // ---------------------------------------------------- settings summary

        void RenderSettings(ScanResult r)
        {
            PowerSettings s = r.Settings;
            // Picks whether battery rows or plugged-in rows are listed below.
            bool onBattery = r.HasBattery || r.Caps.Batteries;
            // The card outlives each scan, so old rows must be removed first or they would pile up
            // across refreshes.
            settingsCard.Clear();

            if (!string.IsNullOrEmpty(s.PlanName))
                settingsCard.Add("Power plan", s.PlanName);
            if (r.Caps.Known)
            {
                settingsCard.Add("Sleep type", r.Caps.ModernStandby ? "Modern Standby (S0 low power idle)"
                    : (r.Caps.S3 ? "Sleep (S3)" : "No sleep state"),
                    r.Caps.ModernStandby ? Tone.Info : Tone.Neutral);
                settingsCard.Add("Hibernate", r.Caps.HibernateAvailable ? "Available"
                    : (r.Caps.S4 ? "Turned off (no hibernation file)" : "Not supported"),
                    r.Caps.HibernateAvailable ? Tone.Good : Tone.Warn);
            }
            string suffix = onBattery ? " (battery)" : "";
            if (onBattery)
            {
                if (s.SleepAfterDc != null)
                    settingsCard.Add("Sleep after" + suffix, Analysis.Hours(s.SleepAfterDc.Value));
                if (s.HibernateAfterDc != null)
                    settingsCard.Add("Hibernate after" + suffix, Analysis.Hours(s.HibernateAfterDc.Value),
                        s.HibernateAfterDc.Value == 0 || s.HibernateAfterDc.Value > 14400 ? Tone.Warn : Tone.Good);
                if (s.LidActionDc != null)
                    settingsCard.Add("Closing the lid" + suffix, Analysis.LidName(s.LidActionDc),
                        s.LidActionDc.Value == 0 ? Tone.Bad : Tone.Neutral);
                if (s.WakeTimersDc != null)
                    settingsCard.Add("Wake timers" + suffix, Analysis.WakeTimersName(s.WakeTimersDc),
                        s.WakeTimersDc.Value == 1 ? Tone.Warn : Tone.Good);
                // This row appears only on Modern Standby machines; a value of 0 is good and any
                // other value is a warning.
                if (r.Caps.ModernStandby && s.NetworkStandbyDc != null)
                    settingsCard.Add("Network in standby" + suffix, Analysis.NetworkName(s.NetworkStandbyDc),
                        s.NetworkStandbyDc.Value == 0 ? Tone.Good : Tone.Warn);
            }
            else
            {
                if (s.HibernateAfterAc != null)
                    settingsCard.Add("Hibernate after", Analysis.Hours(s.HibernateAfterAc.Value));
                if (s.HybridSleepAc != null)
                    settingsCard.Add("Hybrid sleep", s.HybridSleepAc.Value != 0 ? "On" : "Off");
                if (s.WakeTimersAc != null)
                    settingsCard.Add("Wake timers", Analysis.WakeTimersName(s.WakeTimersAc));
            }
            if (r.WakeDevicesKnown)
            {
                // Up to four device names are listed, then a count: six devices give the first
                // four and " and 2 more".
                settingsCard.Add("Devices that can wake it",
                    r.WakeDevices.Count == 0 ? "None"
                        : string.Join(", ", r.WakeDevices.Take(4)) +
                          (r.WakeDevices.Count > 4 ? " and " + (r.WakeDevices.Count - 4) + " more" : ""));
            }
            // A fallback row keeps the card from ever being empty.
            if (settingsCard.Rows.Count == 0)
                settingsCard.Add("Settings", "Windows didn't report the power settings");
        }

        // ---------------------------------------------------- sessions

        void RenderSessions(ScanResult r)
        {
            // Sessions shorter than five minutes are dropped, and the rest are listed newest
            // first.
            List<SleepSession> all = r.Sessions.Where(s => s.Length.TotalMinutes >= 5)
                                  .OrderByDescending(s => s.Start).ToList();
            int shown = all.Count;
            // Ten rows by default, all of them once expanded.
            int cap = showAllSessions ? shown : 10;
            List<Item> items = new List<Item>();
            foreach (SleepSession s in all.Take(cap))
            {
                // Only measurable sessions get a rate and a coloured tone; the rest stay neutral.
                double? rate = s.Measurable ? s.DrainPerHour : null;
                Tone tone = rate.HasValue ? Analysis.RateTone(rate.Value) : Tone.Neutral;
                // The end day is repeated only when it differs: a sleep from 23:10 to 07:05 the
                // next day shows both days.
                string when = Day(s.Start) + ", " + s.Start.ToString("HH:mm", C) + " → " +
                              (s.End.Date != s.Start.Date ? Day(s.End) + ", " : "") +
                              s.End.ToString("HH:mm", C);
                List<string> bits = new List<string>();
                bits.Add(Fmt.Duration(s.Length));
                // PctStart and PctEnd are read with .Value, so this relies on HasBattery meaning
                // both readings exist.
                if (s.HasBattery)
                    bits.Add("battery " + s.PctStart.Value.ToString("0", C) + "% → " +
                             s.PctEnd.Value.ToString("0", C) + "%");
                if (s.DeepSleep != null) bits.Add("deep sleep " + Fmt.Percent(s.DeepSleep.Value, 0));
                if (!string.IsNullOrEmpty(s.EnterReason)) bits.Add("went to sleep: " + s.EnterReason);
                if (!string.IsNullOrEmpty(s.WakeSource)) bits.Add("woke: " + s.WakeSource);
                if (s.HibernatedLater) bits.Add("then hibernated");

                // Capital raises the first letter of the joined parts, which always start with the
                // duration.
                Item it = new Item(tone, when,
                    Capital(string.Join(" · ", bits)));
                it.Glyph = "\uE823";
                if (rate.HasValue)
                    it.Value = "−" + Analysis.Pct(Math.Max(0, s.Drain.Value)) + " · " + Analysis.Rate(rate.Value);
                else if (s.HasBattery && s.OnAc == true)
                    it.Value = "plugged in";
                // Hibernate gets a good chip because it does not drain; the other kinds are
                // informational.
                it.Chip(Analysis.KindName(s.Kind),
                    s.Kind == SleepKind.Hibernate ? Tone.Good : Tone.Info);
                if (s.OnAc == true) it.Chip(r.HasBattery ? "Plugged in" : "Mains power", Tone.Neutral);
                else if (s.OnAc == false) it.Chip("On battery", Tone.Neutral);
                if (s.WakeCategory == WakeCategory.Timer) it.Chip("Wake timer", Tone.Warn);
                else if (s.WakeCategory == WakeCategory.Device) it.Chip("Woken by a device", Tone.Warn);
                // Less than half of the time in deep sleep gets a warning unless the session is
                // known to be plugged in; an unknown power source still counts.
                if (s.DeepSleep != null && s.DeepSleep.Value < 0.5 && s.OnAc != true) it.Chip("Restless standby", Tone.Warn);
                items.Add(it);
            }
            // The extra row appears only while more than ten sessions are hidden. Its action sets
            // the flag, redraws only this card from the last result and relays out the page, and
            // the next Start resets the flag.
            if (shown > cap)
            {
                Item more = new Item(Tone.Neutral, "Show all " + shown + " sessions", null);
                more.Glyph = "\uE712";
                items.Add(more.WithAction("Show all", "\uE712", () => { showAllSessions = true;
                    RenderSessions(last); Relayout(); }));
            }
            // The count covers every session of five minutes or more, not only the rows shown.
            sessionsCard.TitleNote = "newest first · " + Fmt.Plural(shown, "session", "sessions") +
                " in " + r.Days + " days";
            sessionsCard.SetItems(items);
        }

        // ---------------------------------------------------- offers

        void RenderCta(ScanResult r, Summary sum)
        {
            // At or above Analysis.High, the offer's title changes to the fast-drain wording.
            bool heavy = sum.AvgPerHour != null && sum.AvgPerHour.Value >= Analysis.High;
            string model = r.Machine != null && !string.IsNullOrEmpty(r.Machine.FriendlyModel)
                ? r.Machine.FriendlyModel : "your laptop";
            cta.Set(heavy ? "Battery still runs out too fast?" : "Battery for " + model,
                "If the battery also drains fast while you work, it may be worn. See batteries that fit " +
                model + " and tips for longer battery life.",
                "Find a replacement battery", "Battery life tips");
            // The machine is captured in a local so the link uses the machine from this render.
            MachineInfo machine = r.Machine;
            // The replacement link is built from SiteLinks.Machine(machine), while the tips link
            // carries only a fixed topic.
            cta.PrimaryAction = () => Links.Open(this, SiteLinks.Go("battery", SiteLinks.Machine(machine)));
            cta.SecondaryAction = () => Links.Open(this,
                SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life")));
        }

        /// <summary>
        /// Gives the short weekday, the day number and the month abbreviation in English, whatever
        /// the user's locale.
        /// </summary>
        static string Day(DateTime d) { return d.ToString("ddd d MMM", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null or empty text is returned unchanged; otherwise only the first character is
        /// uppercased.
        /// </summary>
        static string Capital(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }
    }
}
