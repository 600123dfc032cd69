using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The MIB_UDPROW structure represents a single UDP (IPv4) endpoint.
    /// </summary>
    public struct MIB_UDPROW
    {
        /// <summary>
        /// A DWORD value that specifies the local IPv4 address for this UDP endpoint. A value of zero indicates the listener is willing to accept client connections on any interface.
        /// </summary>
        public IPEndPoint Local;
    }
}
