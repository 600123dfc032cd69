namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// One ticket of the ticket history export. id is the gate (controller ip) of the ticket,
    /// so this line is not a stored record; the times are Unix seconds.
    /// </summary>
    public class CsvNode
    {
        public string id;
        public uint ticket;
        public string plate;
        public double amount;
        public double fin;
        public string finReason;
        public string username;
        public long enter_at;
        public long pay_at;
        public long exit_at;
    }
}
