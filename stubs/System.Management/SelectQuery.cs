// Stands in for Windows WMI (System.Management): a WQL "SELECT * FROM <class> [WHERE ...]" query.
namespace System.Management
{
    public class SelectQuery
    {
        public string QueryString;

        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }
}
