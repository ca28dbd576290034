using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public static class Links
    {
        // Opens the url in the default browser. When no browser can be started the address is
        // shown instead, so the user can still get there.
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (Win32Exception) { Fail(owner, url); }
            catch (InvalidOperationException) { Fail(owner, url); }
            catch (FileNotFoundException) { Fail(owner, url); }
        }

        static void Fail(IWin32Window owner, string url)
        {
            MessageBox.Show(owner, "Could not open your browser. You can copy this address into it:\n\n" + url,
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // Addresses on the maker's site. Only what a caller passes goes into a query.
    public static class SiteLinks
    {
        const string Site = "https://lanmelio.com/";

        public static string Go(string page, params string[] query)
        {
            string q = query == null ? "" : string.Join("&", query.Where(p => !string.IsNullOrEmpty(p)));
            return Site + (page ?? "").Trim('/') + (q.Length > 0 ? "?" + q : "");
        }

        // One escaped name=value pair; empty when there is no value, so Go leaves it out.
        public static string P(string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
        }

        // The maker and model only: the privacy text promises nothing else leaves the PC.
        public static string[] Machine(MachineInfo m)
        {
            if (m == null) return new string[0];
            return new[] { P("maker", (m.Manufacturer ?? "").Trim()), P("model", m.FriendlyModel) };
        }
    }
}
