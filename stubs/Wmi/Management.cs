// Stand-in for WMI (Windows Management Instrumentation), which only Windows serves: Mono's
// System.Management throws NotImplementedException. It holds only the members that SirialForm
// calls, and answers its WQL queries by evaluating them against a text table of the attached
// disks, read at every Get() from the file named by the environment variable WMI_DISK_TABLE.
// One disk a line, separated by blanks: DeviceID InterfaceType PNPDeviceID [drive letter ...],
// for example  \\.\PHYSICALDRIVE1 USB USBSTOR\DISK&VEN_ABC&PROD_FLASH&REV_1.00\123456&0 E:
// Each letter is one partition ("Disk #n, Partition #k") holding one logical disk ("E:").
namespace System.Management {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class ObjectQuery {
        public string QueryString { get; set; }
    }

    public class ManagementObject {
        internal readonly string ClassName;
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal ManagementObject(string className, string deviceID) {
            ClassName = className;
            Properties["DeviceID"] = deviceID;
        }

        public object GetPropertyValue(string propertyName) {
            return Properties[propertyName];
        }
    }

    public class ManagementObjectCollection : List<ManagementObject> {
    }

    public class ManagementObjectSearcher : IDisposable {
        // SELECT * FROM class Where property='value' or property='value' ...
        private static readonly Regex SELECT = new Regex(@"^SELECT \* FROM (\w+) Where (.+)$", RegexOptions.IgnoreCase);
        private static readonly Regex CONDITION = new Regex(@"^\s*(\w+)='([^']*)'\s*$");
        // ASSOCIATORS OF {class.DeviceID='id'} WHERE AssocClass = association
        private static readonly Regex ASSOCIATORS = new Regex(
            @"^ASSOCIATORS OF \{(\w+)\.DeviceID='(.*)'\} WHERE AssocClass = (\w+)$", RegexOptions.IgnoreCase);

        public ObjectQuery Query { get; private set; }

        public ManagementObjectSearcher(string scope, string queryString) {
            Query = new ObjectQuery { QueryString = queryString };
        }

        public ManagementObjectCollection Get() {
            var disks = new List<ManagementObject>();
            // (association class, object it starts from, associated object)
            var associations = new List<Tuple<string, ManagementObject, ManagementObject>>();
            var lines = File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_DISK_TABLE"));
            foreach (string[] fields in lines.Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length >= 3)) {
                var disk = new ManagementObject("Win32_DiskDrive", fields[0]);
                disk.Properties["InterfaceType"] = fields[1];
                disk.Properties["PNPDeviceID"] = fields[2];
                disks.Add(disk);
                for (int i = 3; i < fields.Length; i++) {
                    var partition = new ManagementObject("Win32_DiskPartition", "Disk #" + (disks.Count - 1) + ", Partition #" + (i - 3));
                    var logicalDisk = new ManagementObject("Win32_LogicalDisk", fields[i]);
                    associations.Add(Tuple.Create("Win32_DiskDriveToDiskPartition", disk, partition));
                    associations.Add(Tuple.Create("Win32_LogicalDiskToPartition", partition, logicalDisk));
                }
            }

            var result = new ManagementObjectCollection();
            Match match = SELECT.Match(Query.QueryString);
            if (match.Success) {
                string className = match.Groups[1].Value;
                var conditions = Regex.Split(match.Groups[2].Value, @"\s+or\s+", RegexOptions.IgnoreCase)
                    .Select(condition => CONDITION.Match(condition));
                result.AddRange(disks.Where(o => o.ClassName == className && conditions.Any(condition =>
                    o.Properties.ContainsKey(condition.Groups[1].Value)
                    && (string)o.Properties[condition.Groups[1].Value] == condition.Groups[2].Value)));
                return result;
            }
            match = ASSOCIATORS.Match(Query.QueryString);
            if (match.Success) {
                result.AddRange(associations.Where(a => a.Item1 == match.Groups[3].Value
                    && a.Item2.ClassName == match.Groups[1].Value
                    && (string)a.Item2.Properties["DeviceID"] == match.Groups[2].Value).Select(a => a.Item3));
                return result;
            }
            throw new ArgumentException("Invalid query: " + Query.QueryString);
        }

        public void Dispose() {
        }
    }
}
