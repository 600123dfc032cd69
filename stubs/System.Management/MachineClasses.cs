// Stands in for Windows WMI (System.Management): answers the Win32 classes this project asks
// for from the Linux machine it runs on:
//   Win32_Processor       /proc/cpuinfo (one instance per physical package); ProcessorID is the
//                         CPUID leaf 1 signature (EDX:EAX as 16 hex digits) rebuilt from the
//                         family, model, stepping and basic feature flags, or on other processors
//                         a hash of their identifying fields
//   Win32_BIOS            SerialNumber from /sys/class/dmi/id (product_serial, board_serial) when
//                         readable, else /etc/machine-id
//   Win32_LogicalDisk     the root filesystem as drive "C:"; VolumeSerialNumber is its filesystem
//                         id (statfs f_fsid, as `stat -f /` prints it)
//   Win32_ComputerSystem  Name = host name, Domain = DNS domain (WORKGROUP when none)
//   Win32_UserAccount     the accounts of /etc/passwd (Name, FullName)
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace System.Management
{
    internal static class MachineClasses
    {
        public static List<ManagementObject> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_processor": return Processors();
                case "win32_bios": return Bios();
                case "win32_logicaldisk": return LogicalDisks();
                case "win32_computersystem": return ComputerSystem();
                case "win32_useraccount": return UserAccounts();
                default: return new List<ManagementObject>();
            }
        }

        // CPUID leaf 1 EDX bits, by the names /proc/cpuinfo gives them.
        private static readonly string[] edxFlags = {
            "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", null, "sep", "mtrr", "pge", "mca", "cmov",
            "pat", "pse36", "pn", "clflush", null, "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe" };

        private static List<ManagementObject> Processors()
        {
            var blocks = new List<Dictionary<string, string>>();
            var block = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines("/proc/cpuinfo").Concat(new[] { "" }))
            {
                int colon = line.IndexOf(':');
                if (line.Trim().Length == 0)
                {
                    if (block.ContainsKey("processor"))
                        blocks.Add(block);
                    block = new Dictionary<string, string>();
                }
                else if (colon > 0)
                    block[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            var result = new List<ManagementObject>();
            foreach (var package in blocks.GroupBy(b => Field(b, "physical id")))
            {
                var cpu = package.First();
                string vendor = Field(cpu, "vendor_id", "CPU implementer");
                string family = Field(cpu, "cpu family", "CPU architecture");
                string model = Field(cpu, "model", "CPU part");
                string stepping = Field(cpu, "stepping", "CPU revision");
                string arch = RuntimeInformation.OSArchitecture.ToString();

                string id;
                int f, m, s;
                if (cpu.ContainsKey("flags") && int.TryParse(family, out f) && int.TryParse(model, out m) && int.TryParse(stepping, out s))
                {
                    uint eax = (uint)((s & 0xF) | ((m & 0xF) << 4) | (Math.Min(f, 15) << 8) | (((m >> 4) & 0xF) << 16) | ((Math.Max(f - 15, 0) & 0xFF) << 20));
                    var flags = new HashSet<string>(cpu["flags"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    uint edx = 0;
                    for (int i = 0; i < edxFlags.Length; i++)
                        if (edxFlags[i] != null && flags.Contains(edxFlags[i]))
                            edx |= 1u << i;
                    id = edx.ToString("X8") + eax.ToString("X8");
                }
                else
                {
                    string text = string.Join("\n", vendor, family, model, stepping, Field(cpu, "CPU variant"), Field(cpu, "Features"));
                    using (var sha = SHA256.Create())
                        id = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Take(8).Select(b => b.ToString("X2")));
                }

                string cores = Field(cpu, "cpu cores");
                if (cores == "")
                    cores = (cpu.ContainsKey("core id") ? package.Select(b => Field(b, "core id")).Distinct().Count() : package.Count()).ToString();

                int width = Environment.Is64BitOperatingSystem ? 64 : 32;
                int familyNumber;
                var o = new ManagementObject();
                o.Set("ProcessorID", id);
                o.Set("Manufacturer", vendor);
                o.Set("Name", Field(cpu, "model name", "Processor", "cpu model") is string n && n != "" ? n : arch);
                o.Set("Description", (vendor == "GenuineIntel" ? "Intel64" : vendor == "AuthenticAMD" ? "AMD64" : arch) + " Family " + family + " Model " + model + " Stepping " + stepping);
                o.Set("Architecture", (ushort)(arch == "X86" ? 0 : arch == "Arm" ? 5 : arch == "X64" ? 9 : arch == "Arm64" ? 12 : 0));
                o.Set("AddressWidth", (ushort)width);
                o.Set("DataWidth", (ushort)width);
                o.Set("NumberOfCores", uint.Parse(cores));
                o.Set("Family", (ushort)(int.TryParse(family, out familyNumber) ? familyNumber : 2));
                o.Set("MaxClockSpeed", MaxClockSpeed(cpu));
                result.Add(o);
            }
            return result;
        }

        private static uint MaxClockSpeed(Dictionary<string, string> cpu)
        {
            string khz = ReadFirstLine("/sys/devices/system/cpu/cpu" + Field(cpu, "processor") + "/cpufreq/cpuinfo_max_freq");
            uint value;
            if (uint.TryParse(khz, out value))
                return value / 1000;
            double mhz;
            if (double.TryParse(Field(cpu, "cpu MHz"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mhz))
                return (uint)Math.Round(mhz);
            return 0;
        }

        private static List<ManagementObject> Bios()
        {
            string serial = ReadFirstLine("/sys/class/dmi/id/product_serial");
            if (serial == "")
                serial = ReadFirstLine("/sys/class/dmi/id/board_serial");
            if (serial == "")
                serial = ReadFirstLine("/etc/machine-id");
            var o = new ManagementObject();
            o.Set("SerialNumber", serial);
            return new List<ManagementObject> { o };
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int statfs64(string path, byte[] buf);

        private static List<ManagementObject> LogicalDisks()
        {
            var result = new List<ManagementObject>();
            // struct statfs64: f_fsid follows f_type, f_bsize and five 64-bit counts.
            byte[] buf = new byte[512];
            if (statfs64("/", buf) == 0)
            {
                int at = IntPtr.Size == 8 ? 56 : 48;
                var o = new ManagementObject();
                o.Set("DeviceID", "C:");
                o.Set("VolumeSerialNumber", BitConverter.ToUInt32(buf, at).ToString("X8") + BitConverter.ToUInt32(buf, at + 4).ToString("X8"));
                result.Add(o);
            }
            return result;
        }

        private static List<ManagementObject> ComputerSystem()
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            var o = new ManagementObject();
            o.Set("Name", Environment.MachineName);
            o.Set("Domain", string.IsNullOrEmpty(domain) || domain == "(none)" ? "WORKGROUP" : domain);
            return new List<ManagementObject> { o };
        }

        private static List<ManagementObject> UserAccounts()
        {
            var result = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] parts = line.Split(':');
                if (parts.Length < 5 || line.StartsWith("#"))
                    continue;
                var o = new ManagementObject();
                o.Set("Name", parts[0]);
                o.Set("FullName", parts[4].Split(',')[0]);
                result.Add(o);
            }
            return result;
        }

        private static string Field(Dictionary<string, string> block, params string[] keys)
        {
            string value;
            foreach (string key in keys)
                if (block.TryGetValue(key, out value))
                    return value;
            return "";
        }

        private static string ReadFirstLine(string path)
        {
            try
            {
                return File.ReadLines(path).FirstOrDefault()?.Trim() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
