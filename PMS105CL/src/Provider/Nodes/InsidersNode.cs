using System.Collections.Generic;

namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// The tickets still inside, with the count of tickets and of active members.
    /// </summary>
    public class InsidersNode : BizObject
    {
        public List<HistoryNode> insiders = new List<HistoryNode>();
        public int tickets;
        public int members;
    }
}
