using System;

namespace LanmeLio.SleepDrain
{
    // A battery level as Windows recorded it.
    internal sealed class UsagePoint
    {
        public DateTime Time { get; set; }
        public bool Ac { get; set; }             // on charger
        public string Type { get; set; }
        public double Charge { get; set; }
        public double Full { get; set; }

        /// <summary>
        /// NaN when Full is 0 or negative. The result is capped at 100: 45000 of 50000 gives 90.
        /// </summary>
        public double Pct { get { return Full > 0 ? Math.Min(100, Charge / Full * 100.0) : double.NaN; } }
    }
}
