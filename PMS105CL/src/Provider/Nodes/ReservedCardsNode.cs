using System.Collections.Generic;

namespace PMS105CL.Provider.Nodes
{
    public class ReservedCardsNode : BizObject
    {
        public List<ReservedCardNode> rCards = new List<ReservedCardNode>();
    }
}
