namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// One line of a card's history or of the insiders list; at is in Unix seconds.
    /// </summary>
    public class HistoryNode : BizObject
    {
        public long at;
        public string log;
        public uint card;
        public uint hours;
        public double due_money;
        public double fin;
        public int finReason;
    }
}
