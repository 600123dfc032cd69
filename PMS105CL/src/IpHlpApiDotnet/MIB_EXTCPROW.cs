using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The MIB_EXTCPROW structure represents an extended TCP (IPv4) connection.
    /// </summary>
    public struct MIB_EXTCPROW
    {
        /// <summary>
        /// A MIB_TCP_STATE value that specifies the state of the TCP connection.
        /// </summary>
        public int dwState;

        /// <summary>
        /// The local endpoint of the TCP connection.
        /// </summary>
        public IPEndPoint Local;

        /// <summary>
        /// The remote endpoint of the TCP connection.
        /// </summary>
        public IPEndPoint Remote;

        /// <summary>
        /// A DWORD value that specifies the process that issued the bind call.
        /// </summary>
        public int dwProcessId;
    }
}
