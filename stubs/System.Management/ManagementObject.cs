// Stands in for Windows WMI (System.Management): one instance of a WMI class with its properties,
// looked up by name without regard to case as WMI does.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal void Set(string name, object value)
        {
            Properties[name] = new PropertyData(name, value);
        }
    }

    public class PropertyData
    {
        public string Name;
        public object Value;

        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
