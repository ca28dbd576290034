using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.SleepDrain.Tests
{
    public class AnalysisTests
    {
        static readonly DateTime Night = new DateTime(2026, 12, 1, 22, 0, 0);

        static SleepSession S(double start, double hours, double? p0 = null, double? p1 = null, bool? ac = false,
            double? deep = null, SleepKind kind = SleepKind.ModernStandby, string wake = null, WakeCategory cat = WakeCategory.Unknown)
        {
            return new SleepSession { Start = Night.AddHours(start), End = Night.AddHours(start + hours), PctStart = p0, PctEnd = p1,
                OnAc = ac, DeepSleep = deep, Kind = kind, WakeSource = wake, WakeCategory = cat };
        }

        // A PC whose capabilities are known: Modern Standby or S3, hibernate available.
        static ScanResult Pc(bool battery, bool modern, params SleepSession[] sessions)
        {
            var r = new ScanResult { Days = 14, HasBattery = battery, Settings = new PowerSettings(),
                Caps = new PowerCaps { Known = true, ModernStandby = modern, S3 = !modern, S4 = true, HiberFile = true, Batteries = battery } };
            r.Sessions.AddRange(sessions);
            return r;
        }

        static List<Finding> Findings(ScanResult r) { return Analysis.Findings(r, Analysis.Summarize(r)); }

        static Finding Find(ScanResult r, string title)
        {
            return Findings(r).SingleOrDefault(f => f.Title.StartsWith(title, StringComparison.Ordinal));
        }

        [Fact]
        public void SummarizeWeighsDrainByLength()
        {
            var sum = Analysis.Summarize(Pc(true, true,
                S(0, 4, 80, 78, deep: 0.9), S(10, 1, 78, 77),
                // Charge gained counts as 0; the charger's session and the short one only count where they may.
                S(20, 2, 50, 60, ac: null, deep: 0.5), S(30, 3, 100, 70, ac: true, deep: 0.1),
                S(40, 0.5, 60, 58.5), S(50, 0.25, deep: 0)));

            Assert.Equal(4, sum.Measured.Count);
            Assert.Equal(10.75, sum.TotalHours, 9);
            Assert.Equal(0.6, sum.AvgPerHour.Value, 9);
            Assert.Equal(4.8, sum.PerNight.Value, 9);
            // The 3 %/h half hour loses to the worst sleep of an hour or more.
            Assert.Equal(Night.AddHours(10), sum.Worst.Start);
            Assert.Equal(4.6 / 6, sum.AvgDeepSleep.Value, 9);
            Assert.Equal(Tone.Good, sum.Tone);
            Assert.Equal("Sleep drain is normal", sum.Verdict);
        }

        [Fact]
        public void SummarizeVerdicts()
        {
            var none = Analysis.Summarize(Pc(true, false, S(0, 5, ac: false)));
            Assert.Null(none.AvgPerHour);
            Assert.Null(none.Worst);
            Assert.Null(none.AvgDeepSleep);
            Assert.Equal(Tone.Neutral, none.Tone);
            Assert.Equal("No sleep on battery was measured yet", none.Verdict);
            Assert.Equal("No battery to measure", Analysis.Summarize(Pc(false, false)).Verdict);

            var warn = Analysis.Summarize(Pc(true, false, S(0, 2, 80, 78)));
            Assert.Equal(Tone.Warn, warn.Tone);
            Assert.Equal("Sleep drain is higher than it should be", warn.Verdict);

            // Only short sleeps: the worst of them.
            var bad = Analysis.Summarize(Pc(true, false, S(0, 0.5, 80, 78), S(1, 0.5, 80, 78.5)));
            Assert.Equal(Tone.Bad, bad.Tone);
            Assert.Equal("Sleep drain is high", bad.Verdict);
            Assert.Equal(Night, bad.Worst.Start);
        }

        [Fact]
        public void DrainAndSleepTypeFindings()
        {
            var normal = Find(Pc(true, false, S(0, 4, 80, 78), S(10, 1, 78, 77)), "Your laptop loses");
            Assert.Equal("Your laptop loses about 0.6%/h asleep: that's normal", normal.Title);
            Assert.StartsWith("About 4.8% over an 8-hour night, measured over 2 sleeps on battery.", normal.Detail);
            Assert.Equal(Tone.Good, normal.Tone);

            var fast = Find(Pc(true, false, S(0, 1, 100, 85)), "Your laptop loses");
            Assert.Equal("Your laptop loses about 15%/h asleep", fast.Title);
            Assert.StartsWith("About 100% over", fast.Detail);
            Assert.Equal(Tone.Bad, fast.Tone);

            Assert.Equal(Tone.Info, Find(Pc(true, false), "No sleep on battery in the last 14 days").Tone);
            Assert.DoesNotContain(Findings(Pc(false, false)), f => f.Glyph == "\uE850");

            var shallow = Find(Pc(true, true, S(0, 2, 80, 79, deep: 0.45)), "Deep sleep only 45% of the time in standby");
            Assert.Equal(Tone.Bad, shallow.Tone);
            Assert.Equal("45% deep sleep", shallow.Value);
            // Modern Standby seen only in the sessions still counts.
            var deep = Find(Pc(true, false, S(0, 2, 80, 79, deep: 0.9)), "This laptop uses Modern Standby");
            Assert.Equal("90% deep sleep", deep.Value);
            Assert.Null(Find(Pc(true, false, S(0, 2, 80, 79, deep: 0.9)), "Classic sleep"));
            Assert.Equal("S3", Find(Pc(true, false), "Classic sleep (S3)").Value);
        }

        [Fact]
        public void HibernateFindings()
        {
            var off = Pc(true, false);
            off.Caps.HiberFile = false;
            off.Settings.HibernateAfterDc = 7200;
            var f = Find(off, "Hibernate is turned off");
            Assert.Equal(Tone.Info, f.Tone);
            Assert.Equal(SettingsPage.CopyHibernateCommand, f.Page);
            Assert.DoesNotContain(Findings(off), x => x.Title.StartsWith("Hibernates after"));

            var never = Pc(true, true);
            never.Settings.HibernateAfterDc = 0;
            f = Find(never, "It never switches to hibernate on battery");
            Assert.Equal(Tone.Warn, f.Tone);
            Assert.Equal("Never", f.Value);

            var late = Pc(true, false);
            late.Settings.HibernateAfterDc = 18000;
            Assert.NotNull(Find(late, "It hibernates only after 5 hours on battery"));
            late.Settings.HibernateAfterDc = 14400;
            Assert.Equal(Tone.Good, Find(late, "Hibernates after 4 hours of sleep on battery").Tone);

            var mains = Pc(false, false);
            mains.Settings.HibernateAfterDc = 0;
            mains.Caps.HiberFile = false;
            Assert.DoesNotContain(Findings(mains), x => x.Title.Contains("ibernat"));
        }

        [Fact]
        public void WakeTimerFindings()
        {
            var woke = Pc(true, false, S(0, 1, wake: "Wake timer: A", cat: WakeCategory.Timer),
                                       S(5, 1, wake: "Wake timer: B", cat: WakeCategory.Timer));
            woke.Settings.WakeTimersDc = 1;
            var f = Find(woke, "Wake timers woke the PC 2 times");
            Assert.Equal(Tone.Warn, f.Tone);
            Assert.Equal("×2", f.Value);

            var allowed = Pc(true, false);
            allowed.Settings.WakeTimersDc = 2;
            Assert.Equal(Tone.Info, Find(allowed, "Wake timers are allowed on battery (important wake timers only)").Tone);
            allowed.Settings.WakeTimersDc = 0;
            Assert.Equal(Tone.Good, Find(allowed, "Wake timers are off on battery").Tone);
            allowed.Settings.WakeTimersDc = null;
            Assert.DoesNotContain(Findings(allowed), x => x.Title.StartsWith("Wake timers"));

            // Without a battery the plugged-in setting counts.
            var mains = Pc(false, false);
            mains.Settings.WakeTimersDc = 0;
            mains.Settings.WakeTimersAc = 1;
            Assert.NotNull(Find(mains, "Wake timers are allowed (enabled)"));
        }

        [Fact]
        public void DeviceAndUsbWakeFindings()
        {
            var r = Pc(true, false,
                S(0, 1, wake: "Device: Realtek LAN", cat: WakeCategory.Device),
                S(2, 1, wake: "Device: Intel Wi-Fi", cat: WakeCategory.Device),
                S(4, 1, wake: "Device: Intel Wi-Fi", cat: WakeCategory.Device),
                S(6, 1, wake: "Device: USB xHCI Host Controller", cat: WakeCategory.UsbHost),
                S(8, 1, wake: "Device: USB Root Hub", cat: WakeCategory.UsbHost));
            r.WakeDevices.AddRange(new[] { "A", "B", "C", "D", "E", "F" });

            var device = Find(r, "Intel Wi-Fi woke the PC 2 times");
            Assert.Equal("×2", device.Value);
            Assert.Equal(SettingsPage.DeviceManager, device.Page);
            Assert.EndsWith(" Devices allowed to wake this PC: A, B, C, D, E.", device.Detail);
            Assert.Equal("×2", Find(r, "A USB controller woke the PC 2 times").Value);
        }

        [Theory]
        [InlineData(0, false, Tone.Bad, "Closing the lid does nothing on battery")]
        [InlineData(1, true, Tone.Info, "Closing the lid puts it to sleep")]
        [InlineData(1, false, Tone.Good, "Closing the lid: sleep on battery")]
        public void LidFinding(int lid, bool modern, Tone tone, string title)
        {
            var r = Pc(true, modern);
            r.Settings.LidActionDc = (uint)lid;
            var f = Findings(r).Single(x => x.Page == SettingsPage.LidButtons);

            Assert.Equal(title, f.Title);
            Assert.Equal(tone, f.Tone);
        }

        [Fact]
        public void NetworkInStandbyFinding()
        {
            var r = Pc(true, true, S(0, 2, 80, 79.5, deep: 0.9));
            r.Settings.NetworkStandbyDc = 2;
            var f = Find(r, "Network stays on in standby on battery");
            Assert.Equal(Tone.Info, f.Tone);
            Assert.Equal("Managed by Windows", f.Value);

            r.Sessions[0].DeepSleep = 0.5;
            Assert.Equal(Tone.Warn, Find(r, "Network stays on").Tone);
            r.Settings.NetworkStandbyDc = 0;
            Assert.Null(Find(r, "Network stays on"));
            var classic = Pc(true, false);
            classic.Settings.NetworkStandbyDc = 1;
            Assert.Null(Find(classic, "Network stays on"));
        }

        [Fact]
        public void DrainWhileHibernatedFinding()
        {
            // The hour-long hibernate is too short to count.
            var r = Pc(true, false, S(0, 4, 80, 78, kind: SleepKind.Hibernate), S(10, 1, 78, 68, kind: SleepKind.Hibernate));
            var f = Find(r, "The battery drains even while hibernated");
            Assert.Equal("The battery drains even while hibernated (0.5%/h)", f.Title);
            Assert.Equal(Tone.Warn, f.Tone);

            Assert.Null(Find(Pc(true, false, S(0, 4, 80, 78.1, kind: SleepKind.Hibernate)), "The battery drains"));
        }

        [Fact]
        public void WakeStatsGroupAndOrderSources()
        {
            var stats = Analysis.WakeStats(Pc(true, false,
                S(0, 1, wake: "Lid", cat: WakeCategory.User), S(2, 1, wake: "Wake timer: A", cat: WakeCategory.Timer),
                S(4, 1, wake: "lid", cat: WakeCategory.Other), S(6, 1, wake: "Device: X", cat: WakeCategory.Device),
                S(8, 1, wake: "Power button", cat: WakeCategory.User), S(10, 1, wake: "Keyboard input", cat: WakeCategory.User),
                S(12, 1, wake: "Power button", cat: WakeCategory.User), S(14, 1, wake: "Keyboard input", cat: WakeCategory.User),
                S(16, 1, wake: "Power button", cat: WakeCategory.User), S(18, 1),
                S(20, 1, wake: "Wake timer: A", cat: WakeCategory.Timer)));

            Assert.Equal(new[] { "Wake timer: A", "Device: X", "Power button", "Lid", "Keyboard input" }, stats.Select(w => w.Source));
            Assert.Equal(new[] { 2, 1, 3, 2, 2 }, stats.Select(w => w.Count));
            Assert.Equal(WakeCategory.User, stats[3].Category);
            Assert.Equal(Night.AddHours(5), stats[3].Last);
        }

        [Fact]
        public void NumbersAndRates()
        {
            Assert.Equal(new[] { "2.4%", "2%", "13%", "-13%" }, new[] { 2.4, 2.0, 12.7, -12.7 }.Select(Analysis.Pct));
            Assert.Equal(new[] { "1.0%/h", "12%/h", "-12.0%/h" }, new[] { 1, 12.3, -12 }.Select(Analysis.Rate));
            Assert.Equal(new[] { Tone.Good, Tone.Warn, Tone.Bad }, new[] { 0.99, 1, 3 }.Select(Analysis.RateTone).ToArray());
            Assert.Equal(new[] { "Never", "2 hours", "1.5 hours", "1 minute" }, new uint[] { 0, 7200, 5400, 30 }.Select(Analysis.Hours));
        }

        [Fact]
        public void SettingNames()
        {
            var codes = new uint?[] { null, 0, 1, 2, 3, 9 };
            Assert.Equal(new[] { "Not reported", "Do nothing", "Sleep", "Hibernate", "Shut down", "Option 9" }, codes.Select(Analysis.LidName));
            Assert.Equal(new[] { "Not reported", "Disabled", "Enabled", "Important wake timers only", "Option 3", "Option 9" },
                codes.Select(Analysis.WakeTimersName));
            Assert.Equal(new[] { "Not reported", "Disconnected", "Stays connected", "Managed by Windows", "Option 3", "Option 9" },
                codes.Select(Analysis.NetworkName));
            Assert.Equal(new[] { "Sleep (S3)", "Modern Standby", "Hybrid sleep", "Hibernate" },
                new[] { SleepKind.Sleep, SleepKind.ModernStandby, SleepKind.HybridSleep, SleepKind.Hibernate }.Select(Analysis.KindName));
        }
    }
}
