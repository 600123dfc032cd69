namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The count is uint, like the TCP module table. A default instance has a null table.
    /// </summary>
    public struct _MIB_UDPTABLE_OWNER_MODULE
    {
        /// <summary>
        /// The number of entries in the table.
        /// </summary>
        public uint dwNumEntries;

        /// <summary>
        /// The UDP endpoint entries together with their owning modules.
        /// </summary>
        public MIB_UDPROW_OWNER_MODULE[] table;
    }
}
