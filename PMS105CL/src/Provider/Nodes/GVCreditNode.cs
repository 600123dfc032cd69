namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// The credit as the clients receive and send it back.
    /// </summary>
    public class GVCreditNode : BizObject
    {
        public uint card;
        public long start;
        public long end;
        public double due_money;
        public double paid;

        public CreditNode GetOriginVersion()
        {
            CreditNode cr = new CreditNode();
            cr.id = id;
            cr.creation_date = creation_date;
            cr.modification_date = modification_date;
            cr.created_by = created_by;
            cr.modified_by = modified_by;
            cr.card = card;
            cr.start = start;
            cr.end = end;
            cr.due_money = due_money;
            cr.paid = paid;
            return cr;
        }
    }
}
