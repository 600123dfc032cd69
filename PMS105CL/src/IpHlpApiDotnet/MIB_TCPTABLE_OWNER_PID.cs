namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The count and the array are independent fields. Iterating table.Length avoids index errors
    /// when they differ.
    /// </summary>
    public struct MIB_TCPTABLE_OWNER_PID
    {
        /// <summary>
        /// A DWORD value that specifies the number of entries in the table.
        /// </summary>
        public int dwNumEntries;

        /// <summary>
        /// A pointer to a table of extended TCP (IPv4 and IPv6) endpoints (if any), 
        /// containing all extended information in the table.
        /// </summary>
        public MIB_TCPROW_OWNER_PID[] table;
    }
}
