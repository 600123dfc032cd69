// Stands in for Windows WMI (System.Management): runs a WQL query against this machine. The class
// after FROM picks the answer (see MachineClasses); a WHERE clause is not applied, but one that ends
// without a value is an invalid query, as in WMI; a class this stand-in does not know gives no instances.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.queryString = query.QueryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            Match m = Regex.Match(queryString ?? "", @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("Invalid query: " + queryString);
            if (Regex.IsMatch(queryString, @"\bwhere\b(.*[=<>])?\s*$", RegexOptions.IgnoreCase))
                throw new ArgumentException("Invalid query: " + queryString);
            return MachineClasses.Instances(m.Groups[1].Value);
        }
    }
}
