using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// liCreateTimestamp is a long here. OwningModuleInfo is null until assigned, and
    /// TCPIP_OWNING_MODULE_SIZE on the TCP module row gives its expected length of 16.
    /// </summary>
    public struct MIB_UDPROW_OWNER_MODULE
    {
        /// <summary>
        /// A DWORD value that specifies the local IPv4 address for this UDP endpoint. A value of zero indicates the listener is willing to accept clientconnections on any interface.
        /// </summary>
        public IPEndPoint Local;

        /// <summary>
        /// A DWORD value that specifies the process that issued the bind call.
        /// </summary>
        public uint dwOwningPid;

        /// <summary>
        /// A LARGE_INTEGER value that specifies the timestamp indicating when the socket for this connection was created.
        /// <para>
        /// Only supported on Windows 10 version 1803 and higher.
        /// </para>
        /// </summary>
        public long liCreateTimestamp;

        /// <summary>
        /// The modules in the user mode component of the TCP/IP stack that have bound to the TCP endpoint.
        /// </summary>
        public ulong[] OwningModuleInfo;
    }
}
