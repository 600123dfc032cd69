namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// A default instance has a null table and dwNumEntries 0, so check table before indexing.
    /// </summary>
    public struct MIB_TCPTABLE
    {
        /// <summary>
        /// A DWORD value that specifies the number of entries in the table.
        /// </summary>
        public int dwNumEntries;

        /// <summary>
        /// A pointer to a table of IPv4 TCP connection entries (if any ),containing all extended information in the table.
        /// </summary>
        public MIB_TCPROW[] table;
    }
}
