using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static LanmeLio.SleepDrain.Tests.Machine;

namespace LanmeLio.SleepDrain.Tests
{
    // The window, shown on the virtual display. Its scan reads the current folder.
    [Collection("machine")]
    public class WindowTests
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        [Fact]
        public void DemoWindowShowsTheDemoFigures()
        {
            using (var w = new MainWindow(new[] { "--demo" }))
            {
                var sessions = Show(w, "sessionsCard", "Show all 17 sessions");

                Assert.Contains("Show all 17 sessions", sessions);
                Assert.Contains("2.1", Texts(Field(w, "statDrain")));
                Assert.Contains("≈17%", Texts(Field(w, "statNight")));
                w.Close();
            }
        }

        [Fact]
        public void WindowShowsTheDrainOfThisPc()
        {
            var texts = On(() =>
            {
                using (var w = new MainWindow(new string[0]))
                {
                    var drain = Show(w, "statDrain", "1.0");
                    w.Close();
                    return drain;
                }
            }, new[]
            {
                Ev(506, 0, null, "Reason=15", "BatteryRemainingCapacityOnEnter=45000", "BatteryFullChargeCapacityOnEnter=50000"),
                Ev(507, 8, null, "Reason=31", "PowerStateAc=0", "BatteryRemainingCapacityOnExit=41000", "BatteryFullChargeCapacityOnExit=50000"),
            });

            Assert.Contains("1.0", texts);
            Assert.Contains("Average of 1 sleep on battery · healthy: under 1%", texts);
        }

        // Shows the window and handles its messages until the card is on it with that text.
        static List<string> Show(MainWindow w, string card, string text)
        {
            w.Show();
            var c = (Control)Field(w, card);
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!(c.FindForm() == w && Texts(c).Contains(text)) && DateTime.UtcNow < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Same(w, c.FindForm());
            return Texts(c);
        }

        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, Fields).GetValue(o);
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
