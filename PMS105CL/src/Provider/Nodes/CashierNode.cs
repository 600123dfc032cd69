using System.Collections.Generic;

namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// The cashier's view of one card: its state, what it owes, its history and the ticket text.
    /// </summary>
    public class CashierNode : BizObject
    {
        public bool isValid;
        public bool isPaid;
        public bool isExit;
        public bool isMember;
        public string ip;
        public uint card;
        public string plate;
        public uint hours;
        public double due_money;
        public double fin;
        public int finReason;
        public List<HistoryNode> history = new List<HistoryNode>();
        public InsidersNode insiders = new InsidersNode();

        public string companyName;
        public string subName;
        public string dateTime;
        public string note;
        public string url;
    }
}
