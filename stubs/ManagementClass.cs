// Stand-in for WMI's System.Management.ManagementClass: Mono's own throws NotImplementedException.
// Win32_ComputerSystem answers this machine; Win32_Share answers one share per name in the
// environment variable WMI_SHARES (separated by ';'), none where it is unset.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            if (string.Equals(path, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                instances.Add(new ManagementObject(Environment.MachineName));
            }
            else if (string.Equals(path, "Win32_Share", StringComparison.OrdinalIgnoreCase))
            {
                string shares = Environment.GetEnvironmentVariable("WMI_SHARES") ?? "";
                foreach (string name in shares.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    instances.Add(new ManagementObject(name));
                }
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose()
        {
        }
    }
}
