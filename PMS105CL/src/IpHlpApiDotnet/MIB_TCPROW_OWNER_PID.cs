using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// Local and Remote each carry an address and a port together, and both are null in a default
    /// instance.
    /// </summary>
    public struct MIB_TCPROW_OWNER_PID
    {
        /// <summary>
        /// A MIB_TCP_STATE value that specifies the state of the TCP connection.
        /// </summary>
        public int dwState;

        /// <summary>
        /// <para>
        /// A DWORD value that specifies the local IP address for this TCP connection.
        /// </para>
        /// In the IPv4 case, the local IP address is given by the lower 32-bits of this member;
        /// the higher 96 bits are zero. In the IPv6 case, all 128 bits are used. 
        /// A value of zero in both cases indicates the server is willing to accept client connections on any interface.
        /// </summary>
        public IPEndPoint Local;

        /// <summary>
        /// A DWORD value that specifies the remote IP address for this TCP connection.
        /// The same rules as for the ucLocalAddr member apply.
        /// </summary>
        public IPEndPoint Remote;

        /// <summary>
        /// A DWORD value that specifies the process that issued the bind call.
        /// </summary>
        public int dwOwningPid;
        /// <summary>
        /// State and ProcessName are text added beside dwState and dwOwningPid. Nothing here keeps
        /// them in step, and both are null by default.
        /// </summary>
        public string State;
        public string ProcessName;
}
}
