using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    public struct MIB_UDPROW_OWNER_PID
    {
        /// <summary>
        /// A DWORD value that specifies the local IPv4 address for this UDP endpoint. A value of zero indicates the listener is willing to accept client connections on any interface.
        /// </summary>
        public IPEndPoint Local;

        /// <summary>
        /// A DWORD value that specifies the process that issued the bind call.
        /// </summary>
        public int dwOwningPid;
        /// <summary>
        /// ProcessName is a managed string beside dwOwningPid. It is null by default and nothing
        /// here keeps it in step with the PID.
        /// </summary>
        public string ProcessName;
    }
}
