namespace PMS105CL.IpHlpApiDotnet
{
    /// <summary>
    /// Nothing ties dwNumEntries to table.Length. A default instance has a null table and a count
    /// of zero.
    /// </summary>
    public struct MIB_EXTCPTABLE
    {
        /// <summary>
        /// A DWORD value that specifies the number of entries in the table. 
        /// </summary>
        public int dwNumEntries;

        /// <summary>
        /// A pointer to a table of extended TCP (IPv4 and IPv6) endpoints (if any), containing all extended information in the table in the following form:
        /// <c>
        /// typedef struct _MIB_EXTCPTABLE {
        /// DWORD dwNumEntries;
        /// MIB_EXTCPROW table[ANY_SIZE];
        /// } MIB_EXTCPTABLE, *PMIB_EXTCPTABLE;
        /// </c>
        /// </summary>
        public MIB_EXTCPROW[] table;
    }
}
