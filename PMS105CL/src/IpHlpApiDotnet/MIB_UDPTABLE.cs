namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The MIB_UDPTABLE structure contains a table of User Datagram Protocol (UDP) endpoints on the local computer for IPv4.
    /// </summary>
    public struct MIB_UDPTABLE
    {
        /// <summary>
        /// A DWORD value that specifies the number of entries in the table.
        /// </summary>
        public int dwNumEntries;

        /// <summary>
        /// A pointer to a table of IPv4 UDP listener entries. 
        /// </summary>
        public MIB_UDPROW[] table;
    }
}
