/*
 * Maps each SettingsPage value to one action. Most values open a Windows settings page, Control
 * Panel applet or console through the shell. One value copies the hibernate command to the
 * clipboard and explains how to run it. Any launch error is shown to the user in a warning box
 * instead of being thrown, and a SettingsPage value with no case does nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.SleepDrain
{
    /// <summary>
    /// Opens Windows settings locations referenced by findings and the fix section. These are
    /// only links: nothing here changes a setting or runs an elevated command.
    /// </summary>
    internal static class Launcher
    {
        // powercfg hibernate is the only operation offered that needs an elevated shell, so it
        // is copied for the user to run themselves rather than elevated from this process.
        public const string HibernateCommand = "powercfg /hibernate on";

        public static void Open(IWin32Window owner, SettingsPage page)
        {
            // control.exe is located in the system directory so the launch does not depend on the
            // PATH.
            string sys = Environment.SystemDirectory;
            switch (page)
            {
                case SettingsPage.PowerSleep: Shell(owner, "ms-settings:powersleep", null); break;
                case SettingsPage.BatterySaver: Shell(owner, "ms-settings:batterysaver", null); break;
                case SettingsPage.AdvancedPower:
                    Shell(owner, Path.Combine(sys, "control.exe"), "powercfg.cpl,,3"); break;
                case SettingsPage.LidButtons:
                    Shell(owner, Path.Combine(sys, "control.exe"),
                        "/name Microsoft.PowerOptions /page pageGlobalSettings"); break;
                case SettingsPage.DeviceManager: Shell(owner, "devmgmt.msc", null); break;
                case SettingsPage.CopyHibernateCommand:
                    try
                    {
                        // The message box is inside the try, so it appears only when the copy
                        // succeeded. An ExternalException from the clipboard ends the action
                        // silently.
                        Clipboard.SetText(HibernateCommand);
                        MessageBox.Show(owner,
                            "Copied: " + HibernateCommand + "\n\n" +
                            "Open Command Prompt as administrator, paste it and press Enter. " +
                            "Then set \"Hibernate after\" in Advanced power settings.",
                            AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (ExternalException) { }
                    break;
            }
        }

        private static void Shell(IWin32Window owner, string file, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(file);
                if (args != null) { psi.Arguments = args; }
                // Shell execution is required here, because ms-settings: URIs and .msc files are
                // not executables and cannot be started directly.
                psi.UseShellExecute = true;
                // The returned Process is disposed at once. This releases its handle without
                // waiting for the opened window.
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception ex) { Fail(owner, ex); }
            catch (InvalidOperationException ex) { Fail(owner, ex); }
            catch (FileNotFoundException ex) { Fail(owner, ex); }
        }

        /// <summary>
        /// Adds the exception's own message to a fixed explanation, so the user sees why the page
        /// failed to open.
        /// </summary>
        private static void Fail(IWin32Window owner, Exception ex)
        {
            MessageBox.Show(owner,
                "Could not open this Windows settings page.\n\n" + ex.Message,
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
