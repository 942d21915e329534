// Replacement for System.Management (WMI) under Mono on Linux, whose queries throw
// NotImplementedException. It holds only the members that AcroMon calls, and answers the three
// classes that it queries from this machine: Win32_Process from /proc, Win32_Product from the
// Debian package database, Win32_OperatingSystem from /etc/os-release, /proc and the environment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// A WQL query: "Select * From Class [Where Property=Value]", or a bare class name.
    /// </summary>
    public class SelectQuery
    {
        public string QueryString;

        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class PropertyData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ManagementObject
    {
        /// <summary>
        /// WMI property names match in any case.
        /// </summary>
        private Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that was never set gives null in this stub, whereas System.Management
            // throws a ManagementException.
            get { object value; properties.TryGetValue(propertyName, out value); return value; }
            set { properties[propertyName] = value; }
        }

        /// <summary>
        /// Lists only the properties this stub has set, while WMI lists every property of the
        /// class, null ones included.
        /// </summary>
        public IEnumerable<PropertyData> Properties
        {
            get { return properties.Select(p => new PropertyData { Name = p.Key, Value = p.Value }); }
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObjectSearcher
    {
        private SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectSearcher(string queryString) : this(new SelectQuery(queryString))
        {
        }

        /// <summary>
        /// Run the query: the instances of its class, less those that fail its Where condition.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string text = query.QueryString.Trim();
            string condition = null;
            int where = text.IndexOf(" where ", StringComparison.OrdinalIgnoreCase);
            if (where >= 0)
            {
                condition = text.Substring(where + 7).Trim();
                text = text.Substring(0, where);
            }
            int from = text.IndexOf(" from ", StringComparison.OrdinalIgnoreCase);
            string className = (from >= 0 ? text.Substring(from + 6) : text).Trim();
            IEnumerable<ManagementObject> instances;
            switch (className.ToLower())
            {
                case "win32_process": instances = Processes(); break;
                case "win32_product": instances = Products(); break;
                case "win32_operatingsystem": instances = new[] { OperatingSystem() }; break;
                // Any other class throws NotSupportedException here, whereas WMI reports an
                // invalid class with a ManagementException.
                default: throw new NotSupportedException("Invalid class " + className);
            }
            ManagementObjectCollection result = new ManagementObjectCollection();
            // Only one Property=Value test is understood, compared as text without regard to case,
            // while WQL also allows AND, OR and other operators.
            string[] test = condition == null ? null : condition.Split('=').Select(s => s.Trim().Trim('\'', '"')).ToArray();
            result.AddRange(instances.Where(o => test == null || string.Equals(Convert.ToString(o[test[0]]), test[1], StringComparison.OrdinalIgnoreCase)));
            return result;
        }

        /// <summary>
        /// The running processes with their parents, read from /proc/PID/stat ("pid (comm) state ppid ...").
        /// </summary>
        private static IEnumerable<ManagementObject> Processes()
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                string stat;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                try
                {
                    stat = File.ReadAllText(dir + "/stat");
                }
                catch (IOException)
                {
                    // The process ended while the list was read.
                    continue;
                }
                int nameEnd = stat.LastIndexOf(')');
                // Only ProcessID and ParentProcessID are filled in, while Win32_Process instances
                // from WMI carry many more properties.
                ManagementObject process = new ManagementObject();
                process["ProcessID"] = (uint)pid;
                process["ParentProcessID"] = uint.Parse(stat.Substring(nameEnd + 2).Split(' ')[1]);
                yield return process;
            }
        }

        /// <summary>
        /// The installed packages, from the stanzas of the Debian package database.
        /// </summary>
        private static IEnumerable<ManagementObject> Products()
        {
            foreach (string stanza in File.ReadAllText("/var/lib/dpkg/status").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (string line in stanza.Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && !char.IsWhiteSpace(line[0]))
                    {
                        fields[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                    }
                }
                string status;
                if (fields.TryGetValue("Status", out status) && status.EndsWith(" installed"))
                {
                    ManagementObject product = new ManagementObject();
                    product["Name"] = fields["Package"];
                    product["Version"] = fields["Version"];
                    yield return product;
                }
            }
        }

        private static ManagementObject OperatingSystem()
        {
            Dictionary<string, string> release = File.ReadAllLines("/etc/os-release").Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1).Trim('"'));
            Dictionary<string, string> memory = File.ReadAllLines("/proc/meminfo")
                .ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(':') + 1).Replace("kB", "").Trim());
            ManagementObject os = new ManagementObject();
            os["Caption"] = release["PRETTY_NAME"];
            os["Version"] = File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
            os["CSName"] = Environment.MachineName;
            os["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            os["TotalVisibleMemorySize"] = ulong.Parse(memory["MemTotal"]);
            os["FreePhysicalMemory"] = ulong.Parse(memory["MemFree"]);
            os["SerialNumber"] = File.ReadAllText("/etc/machine-id").Trim();
            return os;
        }
    }
}
