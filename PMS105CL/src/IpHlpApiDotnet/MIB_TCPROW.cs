using System.Net;

namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// Holds IPEndPoint references rather than raw DWORDs, so it is a managed view and not a layout
    /// for marshalling.
    /// </summary>
    public struct MIB_TCPROW
    {
        /// <summary>
        /// A MIB_TCP_STATE value that specifies the state of the TCP connection. 
        /// </summary>
        public string StrgState;
        /// <summary>
        /// iState holds the state as a number beside the text in StrgState; nothing here keeps the
        /// two consistent.
        /// </summary>
        public int iState;
        /// <summary>
        /// A DWORD value that specifies the local IPv4 address for this TCP connection. A value of zero indicates the listener is willing to accept client connections on any interface.
        /// </summary>
        public IPEndPoint Local;

        /// <summary>
        /// A DWORD value that specifies the remote IPv4 address for this TCP connection.
        /// </summary>
        public IPEndPoint Remote;
    }

}
