// STAND-IN for Windows' power API (powrprof.dll), compiled only into non-Windows builds in place of
// src/NativeMethods.cs, with the same calls. Reads machine.txt of the stand-in machine (the current
// folder): the capability flags by their SYSTEM_POWER_CAPABILITIES names (SystemS3 = 1), the
// active plan (Scheme = GUID, SchemeName = text) and its values as "AC|DC subgroup-GUID
// setting-GUID = value". Without machine.txt every call fails as on a PC that reports nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace LanmeLio.SleepDrain
{
    internal static class NativeMethods
    {
        const uint ErrorFileNotFound = 2, ErrorMoreData = 234;

        public static bool GetPwrCapabilities(out PowerCapabilities caps)
        {
            object boxed = new PowerCapabilities();
            var values = StandInMachine.Read();
            if (values != null)
                foreach (var field in typeof(PowerCapabilities).GetFields())
                {
                    string v;
                    if (field.FieldType == typeof(byte) && values.TryGetValue(field.Name, out v))
                        field.SetValue(boxed, byte.Parse(v, CultureInfo.InvariantCulture));
                }
            caps = (PowerCapabilities)boxed;
            return values != null;
        }

        public static uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid)
        {
            activePolicyGuid = IntPtr.Zero;
            Guid scheme;
            if (!Guid.TryParse(StandInMachine.Get("Scheme") ?? "", out scheme)) return ErrorFileNotFound;
            // Windows allocates the GUID for the caller, who frees it with LocalFree.
            activePolicyGuid = Marshal.AllocHGlobal(16);
            Marshal.StructureToPtr(scheme, activePolicyGuid, false);
            return 0;
        }

        public static uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid,
            IntPtr subGroupGuid, IntPtr settingGuid, byte[] buffer, ref uint bufferSize)
        {
            var values = StandInMachine.Read();
            string name = IsScheme(values, schemeGuid) ? StandInMachine.Get(values, "SchemeName") : null;
            if (name == null) return ErrorFileNotFound;
            byte[] text = Encoding.Unicode.GetBytes(name + "\0");
            bool fits = buffer != null && bufferSize >= text.Length;
            if (fits) Array.Copy(text, buffer, text.Length);
            bufferSize = (uint)text.Length;
            return fits || buffer == null ? 0 : ErrorMoreData;
        }

        public static uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid,
            ref Guid subGroupGuid, ref Guid settingGuid, out uint value)
        {
            return ReadValue("AC", schemeGuid, subGroupGuid, settingGuid, out value);
        }

        public static uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid,
            ref Guid subGroupGuid, ref Guid settingGuid, out uint value)
        {
            return ReadValue("DC", schemeGuid, subGroupGuid, settingGuid, out value);
        }

        public static IntPtr LocalFree(IntPtr mem)
        {
            Marshal.FreeHGlobal(mem);
            return IntPtr.Zero;
        }

        // Whether the machine has values and scheme is its active plan.
        static bool IsScheme(Dictionary<string, string> values, Guid scheme)
        {
            Guid active;
            return Guid.TryParse(StandInMachine.Get(values, "Scheme") ?? "", out active) && active == scheme;
        }

        static uint ReadValue(string power, Guid scheme, Guid subgroup, Guid setting, out uint value)
        {
            value = 0;
            var values = StandInMachine.Read();
            string text = IsScheme(values, scheme) ? StandInMachine.Get(values, power + " " + subgroup.ToString("D") + " " + setting.ToString("D")) : null;
            return text != null && uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? 0 : ErrorFileNotFound;
        }
    }
}
