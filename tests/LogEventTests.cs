using System;
using System.Linq;
using Xunit;

namespace LanmeLio.SleepDrain.Tests
{
    public class LogEventTests
    {
        static LogEvent E(params string[] pairs)
        {
            var e = new LogEvent();
            for (int i = 0; i < pairs.Length; i += 2) e.Named[pairs[i]] = pairs[i + 1];
            return e;
        }

        [Fact]
        public void LongReadsDecimalAndHex()
        {
            var e = E("Dec", " 42 ", "Hex", "0x1F", "Max", "0xFFFFFFFFFFFFFFFF", "Big", "99999999999999999999", "BadHex", "0xZZ", "Blank", " ");

            Assert.Equal(42, e.Long("dec"));
            Assert.Equal(31, e.Long("Hex"));
            Assert.Equal(-1, e.Long("Max"));
            Assert.Null(e.Long("Big"));
            Assert.Null(e.Long("BadHex"));
            Assert.Null(e.Long("Blank"));
            Assert.Null(e.Long("Missing"));
        }

        [Fact]
        public void BoolReadsOneZeroTrueAndFalse()
        {
            var e = E("A", "1", "B", "TRUE", "C", "0", "D", " False ", "E", "yes");

            Assert.Equal(new bool?[] { true, true, false, false, null, null },
                new[] { "A", "B", "C", "D", "E", "F" }.Select(n => e.Bool(n)));
        }

        [Fact]
        public void UtcGivesLocalTimeOfPlausibleYears()
        {
            var e = E("Z", "2026-12-10T22:10:00.0000000Z", "Plain", "2026-12-10T22:10:00", "Offset", "2026-12-11T00:10:00+02:00",
                      "Old", "1601-01-01T00:00:00Z", "Far", "2201-01-01T00:00:00Z", "Text", "soon");
            var local = new DateTime(2026, 12, 10, 22, 10, 0, DateTimeKind.Utc).ToLocalTime();

            Assert.Equal(local, e.Utc("Z").Value);
            Assert.Equal(DateTimeKind.Local, e.Utc("Z").Value.Kind);
            Assert.Equal(local, e.Utc("Plain").Value);
            Assert.Equal(local, e.Utc("Offset").Value);
            Assert.Null(e.Utc("Old"));
            Assert.Null(e.Utc("Far"));
            Assert.Null(e.Utc("Text"));
            Assert.Null(e.Utc("Missing"));
        }

        [Fact]
        public void UsagePointPercentIsCappedAndNeedsAFullCapacity()
        {
            Assert.Equal(90, new UsagePoint { Charge = 45000, Full = 50000 }.Pct, 9);
            Assert.Equal(100, new UsagePoint { Charge = 55000, Full = 50000 }.Pct);
            Assert.True(double.IsNaN(new UsagePoint { Charge = 45000, Full = 0 }.Pct));
        }
    }
}
