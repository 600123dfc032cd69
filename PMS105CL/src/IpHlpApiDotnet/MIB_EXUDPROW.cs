using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The MIB_EXUDPROW structure represents the extended UDP (IP and IPv6) endpoint table.
    /// </summary>
    public struct MIB_EXUDPROW
    {
        /// <summary>
        /// The local endpoint of the UDP listener.
        /// </summary>
        public IPEndPoint Local;

        /// <summary>
        /// A DWORD value that specifies the process that issued the bind call.
        /// </summary>
        public int dwProcessId;
        /// <summary>
        /// ProcessName is a managed string next to dwProcessId and is null in a default instance.
        /// </summary>
        public string ProcessName;
    }
}
