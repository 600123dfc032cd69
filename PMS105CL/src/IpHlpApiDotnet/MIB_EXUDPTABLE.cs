namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// The MIB_EXUDPTABLE structure represents the extended UDP (IP and IPv6) endpoint table.
    /// </summary>
    public struct MIB_EXUDPTABLE
    {
        ///<summary>
        /// A DWORD value that specifies the number of entries in the table.
        ///</summary>
        public int dwNumEntries;

        /// <summary>
        /// The extended UDP endpoint entries of the table.
        /// </summary>
        public MIB_EXUDPROW[] table;
    }
}
