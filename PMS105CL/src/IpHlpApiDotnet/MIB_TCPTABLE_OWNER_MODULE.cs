namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// dwNumEntries is uint here but int in the OWNER_PID table, so a cast is needed before
    /// comparing it with table.Length.
    /// </summary>
    public struct MIB_TCPTABLE_OWNER_MODULE
    {
        /// <summary>
        /// A DWORD value that specifies the number of entries in the table.
        /// </summary>
        public uint dwNumEntries;

        /// <summary>
        /// An array of TCP connection table entries (if any) with the specified TCP table name.
        /// </summary>
        public MIB_TCPROW_OWNER_MODULE[] table;
    }
}
