// Stand-in for WMI (System.Management), a Windows service these machines lack: only the members
// NvmlGpuLib calls. A query on Win32_VideoController gets one row per "adapter" line of
// stub-machine.txt in the current directory, read afresh at each Get(); no file gives no rows.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectSearcher
    {
        private const string MachineFile = "stub-machine.txt";
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query)
        {
            this.query = query;
        }

        public EnumerationOptions Options { get; } = new EnumerationOptions();

        public List<ManagementObject> Get()
        {
            if (!query.EndsWith(" FROM Win32_VideoController", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The WMI stand-in answers only Win32_VideoController: " + query);
            }
            List<ManagementObject> rows = new List<ManagementObject>();
            if (!File.Exists(MachineFile))
            {
                return rows;
            }
            foreach (string line in File.ReadAllLines(MachineFile))
            {
                // "adapter <AdapterCompatibility>"; a bare "adapter" gives a null value.
                string[] words = line.Trim().Split(' ', 2);
                if (words[0] == "adapter")
                {
                    string value = words.Length > 1 ? words[1].Trim() : null;
                    rows.Add(new ManagementObject(new Dictionary<string, object> { { "AdapterCompatibility", value } }));
                }
            }
            return rows;
        }
    }
}
