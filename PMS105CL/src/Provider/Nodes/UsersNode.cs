using System.Collections.Generic;

namespace PMS105CL.Provider.Nodes
{
    public class UsersNode : BizObject
    {
        public List<UserNode> users = new List<UserNode>();
    }
}
