using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// Local and Remote are IPEndPoint references, so this struct cannot be marshalled directly
    /// over the native row. A default instance has null endpoints.
    /// </summary>
    public struct MIB_TCPROW_OWNER_MODULE
    {
        /// <summary>
        /// The element count expected for OwningModuleInfo. The array field is not sized by this
        /// constant and stays null until assigned.
        /// </summary>
        public const int TCPIP_OWNING_MODULE_SIZE = 16;
        /// <summary>
        /// A MIB_TCP_STATE value that specifies the state of the TCP connection.
        /// </summary>
        public uint dwState;

        /// <summary>
        /// A ULONG64 value that specifies the local IPv4 address for this TCP connection. A value of zero indicates the listener is willing to accept client connections on any interface.
        /// </summary>
        public IPEndPoint Local;

        /// <summary>
        /// A ULONG64 value that specifies the remote IPv4 address for this TCP connection.
        /// </summary>
        public IPEndPoint Remote;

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
        public uint liCreateTimestamp;

        /// <summary>
        /// The modules in the user mode component of the TCP/IP stack that have bound to the TCP endpoint.
        /// </summary>
        public ulong[] OwningModuleInfo;
    }
}
