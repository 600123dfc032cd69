using System;

namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// A paid period of a card. start and end are seconds since Common.RefrenceTime in local
    /// time, as Common.identifier_in_sec gives them.
    /// </summary>
    public class CreditNode : BizObject
    {
        public uint card;
        public long start;
        public long end;
        public double due_money;
        public double paid;

        public bool IsPaid
        {
            get { return Math.Round(paid, 2) >= Math.Round(due_money, 2); }
        }

        public bool IsActive
        {
            get
            {
                long now = (long)(DateTime.Now - Common.RefrenceTime).TotalSeconds;
                return start <= now && now <= end;
            }
        }

        public GVCreditNode GetGVVersion()
        {
            GVCreditNode gv = new GVCreditNode();
            gv.id = id;
            gv.creation_date = creation_date;
            gv.modification_date = modification_date;
            gv.created_by = created_by;
            gv.modified_by = modified_by;
            gv.card = card;
            gv.start = start;
            gv.end = end;
            gv.due_money = due_money;
            gv.paid = paid;
            return gv;
        }
    }
}
