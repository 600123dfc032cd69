namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// dwNumEntries and table are separate fields. A default instance has a null table and a count
    /// of zero.
    /// </summary>
    public struct MIB_UDPTABLE_OWNER_PID
    {
        /// <summary>
        /// A DWORD value that specifies the number of entries in the table.
        /// </summary>
        public int dwNumEntries;

        /// <summary>
        /// A pointer to a table of IPv4 UDP listener entries (if any) with the specified UDP table name, containing all extended information in the table.
        /// </summary>
        public MIB_UDPROW_OWNER_PID[] table;
    }
}
