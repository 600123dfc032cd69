namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The MIB_UDPSTATS structure represents UDP statistics for IPv4 and IPv6.
    /// </summary>
    public struct MIB_UDPSTATS
    {

        /// <summary>
        /// A DWORD value that specifies the total number of received UDP datagrams.
        /// </summary>
        public int dwInDatagrams;

        /// <summary>
        /// A DWORD value that specifies the total number of received UDP datagrams for which there was no application at the destination port.
        /// </summary>
        public int dwNoPorts;

        /// <summary>
        /// A DWORD value that specifies the number of received UDP datagrams that could not be
        /// delivered for reasons other than the lack of an application at the destination port.
        /// </summary>
        public int dwInErrors;

        /// <summary>
        /// A DWORD value that specifies the total number of sent UDP datagrams.
        /// </summary>
        public int dwOutDatagrams;

        /// <summary>
        /// A DWORD value that specifies the number of local UDP listeners.
        /// </summary>
        public int dwNumAddrs;
    }
}
