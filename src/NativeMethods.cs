using System;
using System.Runtime.InteropServices;

namespace LanmeLio.SleepDrain
{
    // The Windows power API (powrprof.dll) that PowerApi calls. Non-Windows builds compile
    // stubs/NativeMethods.cs in place of this file.
    internal static class NativeMethods
    {
        [DllImport("powrprof.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GetPwrCapabilities(out PowerCapabilities caps);

        [DllImport("powrprof.dll")]
        public static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        public static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid,
            IntPtr subGroupGuid, IntPtr settingGuid, byte[] buffer, ref uint bufferSize);

        [DllImport("powrprof.dll")]
        public static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid,
            ref Guid subGroupGuid, ref Guid settingGuid, out uint value);

        [DllImport("powrprof.dll")]
        public static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid,
            ref Guid subGroupGuid, ref Guid settingGuid, out uint value);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr mem);
    }
}
