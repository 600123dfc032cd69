using System.Collections.Generic;

namespace PMS105CL.Provider.Nodes
{
    public class CsvNodes : BizObject
    {
        public List<CsvNode> lines = new List<CsvNode>();
    }
}
