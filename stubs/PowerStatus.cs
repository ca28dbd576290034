// STAND-IN for Windows' battery status (SystemInformation.PowerStatus), compiled only into
// non-Windows builds, where Mono's throws NotImplementedException. These types shadow the
// framework's (warning CS0436), so no other code of this assembly can use SystemInformation.
// Reads machine.txt of the stand-in machine (the current folder): BatteryChargeStatus (names of
// the flags, "High, Charging"), BatteryLifePercent (0..1) and PowerLineStatus. Missing ones read
// as Windows reports an unknown battery.
using System.Globalization;
using LanmeLio.SleepDrain;

namespace System.Windows.Forms
{
    internal static class SystemInformation
    {
        public static PowerStatus PowerStatus { get { return new PowerStatus(); } }
    }

    internal sealed class PowerStatus
    {
        public PowerStatus()
        {
            var values = StandInMachine.Read();
            BatteryChargeStatus = Parse(StandInMachine.Get(values, "BatteryChargeStatus"), BatteryChargeStatus.Unknown);
            PowerLineStatus = Parse(StandInMachine.Get(values, "PowerLineStatus"), PowerLineStatus.Unknown);
            float pct;
            // 255 is Windows' "unknown" percentage, which shows here as 2.55.
            BatteryLifePercent = float.TryParse(StandInMachine.Get(values, "BatteryLifePercent"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out pct) ? pct : 2.55f;
        }

        public BatteryChargeStatus BatteryChargeStatus { get; private set; }
        public float BatteryLifePercent { get; private set; }
        public PowerLineStatus PowerLineStatus { get; private set; }

        static T Parse<T>(string text, T unknown) where T : struct
        {
            T value;
            return text != null && Enum.TryParse(text, true, out value) ? value : unknown;
        }
    }
}
