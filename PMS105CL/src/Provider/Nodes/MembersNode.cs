using System.Collections.Generic;

namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// The answer of the member commands; each command fills one of the lists.
    /// </summary>
    public class MembersNode : BizObject
    {
        public List<MemberNode> members = new List<MemberNode>();
        public List<GVCreditNode> credits = new List<GVCreditNode>();
        public List<PayNode> payments = new List<PayNode>();
        public List<CsvMemberNode> csvRecs = new List<CsvMemberNode>();
    }
}
