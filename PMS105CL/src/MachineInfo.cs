/*
 * Reads hardware and directory details through WMI and the WinNT directory provider and returns
 * identifiers as plain strings. Each WMI method runs its own query and reads named properties from
 * each returned object, converting every value with ToString.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Management;

namespace PMS105CL
{
    public class MachineInfo
    {
        /// <summary>
        ///   取CUP序号
        /// </summary>
        public static string GetProcessorID()
        {
            // Concatenates the ProcessorID of every processor instance without a separator, so two
            // instances yield two IDs joined together. Returns an empty string if the query yields
            // nothing.
            ManagementObjectSearcher mosearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            string result = "";
            foreach (ManagementObject moinfo in mosearcher.Get())
            {
                result += moinfo.Properties["ProcessorID"].Value.ToString();
            }
            return result;
        }
        /// <summary>
        /// Appends ten processor properties per instance, in the listed order and without
        /// separators, giving one long string.
        /// </summary>
        public static string GetProcessorStatment()
        {
            ManagementObjectSearcher mosearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            string result = "";
            foreach (ManagementObject moinfo in mosearcher.Get())
            {
                result += moinfo.Properties["Manufacturer"].Value.ToString();
                result += moinfo.Properties["Name"].Value.ToString();
                result += moinfo.Properties["Description"].Value.ToString();
                result += moinfo.Properties["ProcessorID"].Value.ToString();
                result += moinfo.Properties["Architecture"].Value.ToString();
                result += moinfo.Properties["AddressWidth"].Value.ToString();
                result += moinfo.Properties["NumberOfCores"].Value.ToString();
                result += moinfo.Properties["DataWidth"].Value.ToString();
                result += moinfo.Properties["Family"].Value.ToString();
                result += moinfo.Properties["MaxClockSpeed"].Value.ToString();
            }
            return result;
        }


        /// <summary>
        /// Keeps only the serial number of the last BIOS instance returned, or an empty string if
        /// there is none.
        /// </summary>
        public static string GetBiosSerialNumber()
        {
            ManagementObjectSearcher mosearcher = new ManagementObjectSearcher("select * from Win32_BIOS");
            string result = "";
            foreach (ManagementObject moinfo in mosearcher.Get())
            {
                result = moinfo.Properties["SerialNumber"].Value.ToString();
            }
            return result;
        }

        /// <summary>
        /// 获取C盘标签号
        /// </summary>
        public static string GetDriveCVolumeNumber()
        {
            // Stops at the first logical disk whose DeviceID is exactly "C:". Returns an empty
            // string when no such disk is listed.
            ManagementObjectSearcher mosearcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk");
            string result = "";
            foreach (ManagementObject moinfo in mosearcher.Get())
            {
                if (moinfo.Properties["DeviceID"].Value.ToString() == "C:")
                {
                    result = moinfo.Properties["VolumeSerialNumber"].Value.ToString();
                    break;
                }
            }
            return result;
        }

        //取得域名
        public static void GetDomainNameOfComputer(String computer)
        {
            // Queries Win32_ComputerSystem in root\cimv2 and reads each result's Domain and Name
            // into locals.
            SelectQuery sq = new SelectQuery(@"SELECT * FROM Win32_ComputerSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"), sq);
            foreach (ManagementObject disk in searcher.Get())
            {
                string D = disk.Properties["Domain"].Value.ToString();
                string N = disk.Properties["Name"].Value.ToString();
            }
        }


        /// <summary>
        /// Returns an entry at the domain's WinNT path; the schema filter limits enumeration of its
        /// children to computer objects. DirectoryEntry is disposable, and the caller receives
        /// ownership of it.
        /// </summary>
        public static DirectoryEntry GetComputersOfDomain(string domain)
        {
            // Create a DirectoryEntry for the computer objects in the domain:

            DirectoryEntry root = new DirectoryEntry("WinNT://" + domain);
            root.Children.SchemaFilter.Add("computer");
            return root;
        }


        /// <summary>
        /// Selects Win32_UserAccount rows whose Domain equals the given text, which is inserted
        /// between single quotes in the WQL condition. Reads Name and FullName from each row.
        /// </summary>
        public static void GetDomainUser(String domain)
        {
            SelectQuery sq = new SelectQuery(@"SELECT * FROM Win32_UserAccount  WHERE Domain='" + domain + "'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"), sq);
            foreach (ManagementObject disk in searcher.Get())
            {
                string n = disk.Properties["Name"].Value.ToString();
                string f = disk.Properties["FullName"].Value.ToString();
            }
        }

    }
}
