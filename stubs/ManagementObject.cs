// Stand-in for WMI's System.Management.ManagementObject: an instance with the one property the
// program reads, Name.
namespace System.Management
{
    public class ManagementObject
    {
        private readonly string name;

        public ManagementObject(string name)
        {
            this.name = name;
        }

        public object this[string propertyName]
        {
            get { return propertyName == "Name" ? name : null; }
        }
    }
}
