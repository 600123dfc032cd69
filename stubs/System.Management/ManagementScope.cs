// Stands in for Windows WMI (System.Management): the namespace a query runs in. Every query is
// answered from this machine, whatever the path.
namespace System.Management
{
    public class ManagementScope
    {
        public string Path;

        public ManagementScope(string path)
        {
            Path = path;
        }
    }
}
