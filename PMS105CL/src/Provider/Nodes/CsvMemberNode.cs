namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// One line of the member history export; the times are Unix seconds as CsvNode has them.
    /// </summary>
    public class CsvMemberNode
    {
        public uint card;
        public string first_name;
        public string last_name;
        public string national_id;
        public string address;
        public string tel;
        public string mobile;
        public string plate;
        public string access;
        public long created_at;
        public long modified_at;
        public string username;
    }
}
