using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The PC's maker, model, Windows version and processor, read from the registry. Nothing that
    /// identifies the owner (serial numbers, user names) is read.
    /// </summary>
    public sealed class MachineInfo
    {
        static readonly string[] VirtualMarks = { "vmware", "virtualbox", "qemu", "kvm", "xen", "parallels", "virtual machine" };

        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Family { get; set; }
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public string OsName { get; set; }
        public int OsBuild { get; set; }
        public string OsDisplayVersion { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public int CpuThreads { get; set; }
        public long TotalRamBytes { get; set; }

        /// <summary>
        /// The model name a person knows. Some makers (Lenovo) put a product code such as
        /// "20W000Q4US" in the product name and the family name ("ThinkPad T14 Gen 2i") in the
        /// version or family field; the family name is used then.
        /// </summary>
        public string FriendlyModel
        {
            get
            {
                string model = Clean(Model);
                bool code = model != null && Regex.IsMatch(model, "^[0-9A-Z]{6,}$") && model.Any(char.IsDigit);
                if (model == null || code)
                    return Clean(ProductVersion) ?? Clean(Family) ?? model;
                return model;
            }
        }

        public string DisplayName
        {
            get
            {
                string maker = Clean(Manufacturer);
                string model = FriendlyModel;
                if (maker != null && model != null && model.StartsWith(maker, StringComparison.OrdinalIgnoreCase))
                    maker = null;
                string name = ((maker ?? "") + " " + (model ?? "")).Trim();
                return name.Length > 0 ? name : "This PC";
            }
        }

        public bool IsVirtualMachine
        {
            get
            {
                string all = ((Manufacturer ?? "") + " " + (Model ?? "")).ToLowerInvariant();
                return VirtualMarks.Any(all.Contains);
            }
        }

        public static MachineInfo Collect()
        {
            var m = new MachineInfo();
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    m.Manufacturer = Value(k, "SystemManufacturer");
                    m.Model = Value(k, "SystemProductName");
                    m.Family = Value(k, "SystemFamily");
                    m.ProductCode = Value(k, "SystemSKU");
                    m.ProductVersion = Value(k, "SystemVersion");
                }
                using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    m.CpuName = Value(k, "ProcessorNameString");
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    m.OsName = Value(k, "ProductName");
                    int build;
                    if (int.TryParse(Value(k, "CurrentBuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out build))
                        m.OsBuild = build;
                    m.OsDisplayVersion = Value(k, "DisplayVersion");
                }
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ACPI\PNP0C0A"))
                    m.HasBattery = k != null;
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return m;
        }

        static string Value(RegistryKey key, string name)
        {
            object v = key == null ? null : key.GetValue(name);
            return v == null ? null : Clean(v.ToString());
        }

        // Blank text counts as missing.
        static string Clean(string s) { return string.IsNullOrWhiteSpace(s) ? null : s.Trim(); }
    }
}
