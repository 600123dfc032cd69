using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace PMS105CL
{
    public class NetworkUtilities
    {
        private const int TCP102_ERR_OK = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct in_addr
        {
            public uint s_addr;
        }

        /// <summary>
        /// Fields follow the native hostent order, which Marshal.PtrToStructure depends on to read
        /// the entry correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HOSTENT
        {
            public IntPtr h_name;
            public IntPtr h_aliases;
            public short h_addrtype;
            public short h_length;
            public IntPtr h_addr_list;
        }

        [DllImport("ws2_32.dll", EntryPoint = "gethostname")]
        static extern int gethostname([Out] StringBuilder name, int len);

        [DllImport("ws2_32.dll", EntryPoint = "gethostbyname")]
        static extern IntPtr gethostbyname(string name);

        public static string GetHostIP(string termIP)
        {
            StringBuilder sb = new StringBuilder(46);
            // gethostname returns 0 on success.
            if (gethostname(sb, sb.Capacity) == 0)
            {
                IntPtr ptr = gethostbyname(sb.ToString());
                if (ptr != System.IntPtr.Zero)
                {
                    HOSTENT hostent = (HOSTENT)Marshal.PtrToStructure(ptr, typeof(HOSTENT));
                    ControllerConfig objControllerConfig = new ControllerConfig();

                    // The mask and both addresses are packed by the same ToInt, so the AND keeps
                    // the first three octets whatever the machine byte order.
                    uint subnetMask = objControllerConfig.ToInt("255.255.255.0");

                    int i = 0;
                    while (true)
                    {
                        // h_addr_list is an array of pointers ending with a null entry.
                        IntPtr ptrs = Marshal.ReadIntPtr(hostent.h_addr_list, i * IntPtr.Size);
                        if (ptrs == IntPtr.Zero)    // 已经读完
                            break;

                        in_addr addr = (in_addr)Marshal.PtrToStructure(ptrs, typeof(in_addr));


                        // The in_addr value is passed as it sits in memory, so the dotted string
                        // keeps network byte order.
                        String pIP = new IPAddress(addr.s_addr).ToString();

                        uint hostAddr = objControllerConfig.ToInt(pIP);
                        uint termAddr = objControllerConfig.ToInt(termIP);

                        if ((hostAddr & subnetMask) == (termAddr & subnetMask))
                        {
                            return pIP;
                        }

                        i++;
                    }
                }
            }

            return "0.0.0.0";
        }

    }
    public class ControllerConfig
    {
        /// <summary>
        /// Packs the first four address bytes in machine byte order. Parse throws on invalid input.
        /// </summary>
        public uint ToInt(string ipAddress)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(ipAddress).GetAddressBytes(), 0);
        }

    }
}
