// Stand-in for WMI's System.Management.ManagementObjectCollection: the instances a
// ManagementClass stand-in answers.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        public ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        /// <summary>
        /// Walks the given list; WMI's real collection is also IDisposable.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }
}
