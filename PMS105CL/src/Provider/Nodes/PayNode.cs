namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// One payment made for a credit; a refund is a payment of a negative amount.
    /// </summary>
    public class PayNode : BizObject
    {
        public long credit_id;
        public uint card;
        public double ammount;

        public PayNode GetGVVersion()
        {
            return (PayNode)MemberwiseClone();
        }
    }
}
