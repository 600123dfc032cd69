namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// A range of card numbers, both ends included, kept for members.
    /// </summary>
    public class ReservedCardNode : BizObject
    {
        public uint card_from;
        public uint card_to;

        public ReservedCardNode GetGVVersion()
        {
            return (ReservedCardNode)MemberwiseClone();
        }
    }
}
