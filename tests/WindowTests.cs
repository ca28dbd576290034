using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;
using static LanmeLio.SleepDrain.Tests.Machine;

namespace LanmeLio.SleepDrain.Tests
{
    // The window, shown on the virtual display. Its scan reads the current folder.
    [Collection("machine")]
    public class WindowTests
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // The sleep of the written machines: 8 hours on battery, 90% to 82%.
        static readonly string[] OneSleep =
        {
            Ev(506, 0, null, "Reason=15", "BatteryRemainingCapacityOnEnter=45000", "BatteryFullChargeCapacityOnEnter=50000"),
            Ev(507, 8, null, "Reason=31", "PowerStateAc=0", "BatteryRemainingCapacityOnExit=41000", "BatteryFullChargeCapacityOnExit=50000"),
        };

        [Fact]
        public void DemoWindowShowsTheDemoFigures()
        {
            using (var w = new MainWindow(new[] { "--demo" }))
            {
                Assert.Contains("Show all 17 sessions", Show(w, "sessionsCard", "Show all 17 sessions"));

                var drain = Texts(Field(w, "statDrain"));
                Assert.Contains("2.1", drain);
                Assert.Contains("Average of 15 sleeps on battery · healthy: under 1%", drain);
                Assert.Equal(Tone.Warn, Field(Field(w, "statDrain"), "tone"));
                Assert.StartsWith("Demo data · ", w.Header.Subtitle);
                Assert.Contains("≈17%", Texts(Field(w, "statNight")));
                Assert.Contains(Texts(Field(w, "statNight")), t => t.EndsWith(", 3.5%/h"));
                Assert.Equal(new[]
                {
                    "Your laptop loses about 2.1%/h asleep", "Deep sleep only 58% of the time in standby",
                    "It never switches to hibernate on battery", "Network stays on in standby on battery",
                    "Wake timers woke the PC 3 times", "Intel(R) Wi-Fi 6 AX201 160MHz woke the PC 2 times",
                    "Closing the lid puts it to sleep",
                }, Items(w, "findingsCard").Select(i => i.Title));

                // "Show all" lists every session, each with its duration, in place of the row.
                Click(Field(w, "sessionsCard"), "Show all");
                Assert.Equal(17, Items(w, "sessionsCard").Count);
                Assert.All(Items(w, "sessionsCard"), i => Assert.Matches(@"^\d+ (h|min)\b", i.Detail));
                w.Close();
            }
        }

        [Fact]
        public void DemoWindowButtonsOpenSettingsLinksAndPrivacy()
        {
            using (var w = new MainWindow(new[] { "--demo" }))
            {
                Show(w, "statDrain", "2.1");

                // Under Mono no settings page or browser opens: each says so in a box.
                Assert.StartsWith("Could not open this Windows settings page.",
                    Box(() => Click(Field(w, "findingsCard"), "Lid settings")));
                Assert.EndsWith("https://lanmelio.com/battery?maker=LENOVO&model=ThinkPad%20T14%20Gen%202i",
                    Box(() => Click(w, "Find a replacement battery")));
                var privacy = Box(() => Click(w, "Privacy"));
                Assert.StartsWith("Sleep Drain Analyzer reads sleep and wake records", privacy);
                Assert.EndsWith("with only your laptop maker and model.", privacy);
                w.Close();
            }
        }

        [Fact]
        public void WindowShowsTheDrainOfThisPc()
        {
            InWindow(w =>
            {
                var texts = Show(w, "statDrain", "1.0");
                Assert.Contains("1.0", texts);
                Assert.Contains("Average of 1 sleep on battery · healthy: under 1%", texts);
            }, OneSleep);
        }

        [Fact]
        public void DemoButtonSwitchesBackAndF5ReadsThePcAgain()
        {
            InWindow(w =>
            {
                Show(w, w.Header, "battery 50%");
                Click(w.Header, "Demo");
                Show(w, "statDrain", "2.1");
                Click(w.Header, "My PC");
                Show(w, "statDrain", "1.0");

                File.WriteAllText("machine.txt", OnBattery.Replace("0.5", "0.42"));
                var f5 = Message.Create(w.Handle, 0x100, (IntPtr)Keys.F5, IntPtr.Zero);   // WM_KEYDOWN
                Assert.True(w.PreProcessMessage(ref f5));
                Show(w, w.Header, "battery 42%");
            }, OneSleep);
        }

        [Fact]
        public void UnreadableLogNoticeOffersTheDemo()
        {
            InWindow(w =>
            {
                Show(w, "notice", "The Windows sleep history could not be read on this PC (The specified channel could not be found.)");
                Click(Field(w, "notice"), "Show demo");
                Show(w, "statDrain", "2.1");
            }, null);
        }

        [Fact]
        public void FailedScanOffersTryAgainAndTheDemo()
        {
            // A power capability in machine.txt that is not a number makes the whole scan throw.
            InWindow(w =>
            {
                var card = Show(w, "message", "Could not read the sleep history");
                Assert.Contains("Try again", card);
                Assert.Contains("Show demo", card);

                File.WriteAllText("machine.txt", OnBattery);
                Click(Field(w, "message"), "Try again");
                Show(w, "statDrain", "1.0");
            }, OneSleep, OnBattery + "SystemS4 = yes\n");
        }

        [Fact]
        public void CopyCommandCopiesTheHibernateCommand()
        {
            InWindow(w =>
            {
                Show(w, "findingsCard", "Hibernate is turned off");
                Assert.StartsWith("Copied: powercfg /hibernate on\n",
                    Box(() => Click(Field(w, "findingsCard"), "Copy command")));
                Assert.Equal("powercfg /hibernate on", Clipboard.GetText());
            }, OneSleep, OnBattery + "SystemS4 = 1\nHiberFilePresent = 0\n");
        }

        // The window of this PC on a written machine (see Machine.On), closed after body.
        static void InWindow(Action<MainWindow> body, string[] events, string machine = OnBattery)
        {
            On(() =>
            {
                using (var w = new MainWindow(new string[0]))
                {
                    body(w);
                    w.Close();
                    return 0;
                }
            }, events, machine);
        }

        // Shows the window and handles its messages until the card (or its field) is on it with a
        // text that holds this one.
        static List<string> Show(MainWindow w, object card, string text)
        {
            w.Show();
            var c = card as Control ?? (Control)Field(w, (string)card);
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!(c.FindForm() == w && Texts(c).Any(t => t != null && t.Contains(text))) && DateTime.UtcNow < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Same(w, c.FindForm());
            Assert.Contains(Texts(c), t => t != null && t.Contains(text));
            return Texts(c);
        }

        // Clicks the first shown button with that text in the control.
        static void Click(object control, string text)
        {
            var b = All((Control)control).OfType<FlatButton>().First(x => x.Visible && x.Text == text);
            b.GetType().GetMethod("OnClick", Fields).Invoke(b, new object[] { EventArgs.Empty });
        }

        static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        // Runs click with a timer that closes the modal box it opens, inside the box's loop; gives
        // the box's text.
        static string Box(Action click)
        {
            string box = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                    if (f == null) return;
                    box = (string)Field(f, "msgbox_text");
                    f.Close();
                };
                timer.Start();
                click();
            }
            return box;
        }

        static List<Item> Items(MainWindow w, string card)
        {
            return (List<Item>)Field(Field(w, card), "items");
        }

        // A field of the object's class or of a class it derives from.
        static object Field(object o, string name)
        {
            var t = o.GetType();
            while (t.GetField(name, Fields) == null) t = t.BaseType;
            return t.GetField(name, Fields).GetValue(o);
        }

        // Every text a card holds: its controls' text and the strings in the kit's own fields,
        // lists and items, without going on into the window.
        static List<string> Texts(object card)
        {
            var found = new List<string>();
            Walk(card, found, new HashSet<object>(new Same()), 0);
            return found;
        }

        static void Walk(object o, List<string> found, HashSet<object> seen, int depth)
        {
            if (o == null || depth > 8 || o is Form) return;
            if (o is string) { found.Add((string)o); return; }
            if (o.GetType().IsValueType || o is Delegate || !seen.Add(o)) return;
            var c = o as Control;
            if (c != null)
            {
                found.Add(c.Text);
                foreach (Control child in c.Controls) Walk(child, found, seen, depth + 1);
            }
            else if (o is IEnumerable)
                foreach (object item in (IEnumerable)o) Walk(item, found, seen, depth + 1);
            for (var t = o.GetType(); t != null && (t.Namespace ?? "").StartsWith("LanmeLio"); t = t.BaseType)
                foreach (var f in t.GetFields(Fields)) Walk(f.GetValue(o), found, seen, depth + 1);
        }

        sealed class Same : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }
    }
}
