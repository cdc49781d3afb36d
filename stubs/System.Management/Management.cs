// Stand-in for the framework's System.Management (WMI) on non-Windows builds (Mono's throws for
// every query). Answers the two queries the project makes, from the PnP keys under
// HKLM\SYSTEM\CurrentControlSet\Enum\<bus>\<hardware id>\<instance>:
//   SELECT ... FROM Win32_SerialPort                          -> DeviceID (= Device Parameters\PortName)
//   SELECT ... FROM Win32_PnPEntity [WHERE DeviceID LIKE '...'] -> DeviceID, Name, Description, Status
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found");
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public object GetPropertyValue(string propertyName) { return this[propertyName]; }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only these two classes with one optional DeviceID LIKE clause parse; other WQL that the
        /// real searcher accepts fails here with Invalid query.
        /// </summary>
        static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<cols>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>Win32_SerialPort|Win32_PnPEntity)" +
            @"(\s+WHERE\s+DeviceID\s+LIKE\s+'(?<like>([^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);
        static readonly string[] SerialPortColumns = { "DeviceID" };
        static readonly string[] PnPEntityColumns = { "DeviceID", "Name", "Description", "Status" };

        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            var m = Wql.Match(query);
            if (!m.Success) throw new ManagementException("Invalid query");
            bool serial = m.Groups["cls"].Value.Equals("Win32_SerialPort", StringComparison.OrdinalIgnoreCase);
            var known = serial ? SerialPortColumns : PnPEntityColumns;
            var cols = m.Groups["cols"].Value == "*" ? known : m.Groups["cols"].Value.Split(',').Select(c => c.Trim()).ToArray();
            if (cols.Any(c => !known.Contains(c, StringComparer.OrdinalIgnoreCase))) throw new ManagementException("Invalid query");
            Regex like = null;
            if (m.Groups["like"].Success)
            {
                // WQL string escapes \\ and \' undone; % is any run of characters, _ any one character.
                string pattern = Regex.Replace(m.Groups["like"].Value, @"\\(.)", "$1");
                // Square brackets match themselves here, while WQL LIKE reads [ ] as a character
                // set.
                like = new Regex("^" + string.Concat(pattern.Select(ch => ch == '%' ? ".*" : ch == '_' ? "." : Regex.Escape(ch.ToString()))) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            var found = new List<ManagementObject>();
            foreach (string deviceId in InstanceIds())
                using (var key = Registry.LocalMachine.OpenSubKey(EnumPath + "\\" + deviceId))
                using (var parameters = key == null ? null : key.OpenSubKey("Device Parameters"))
                {
                    if (key == null) continue; // removed while we looked
                    var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    if (serial)
                    {
                        string port = parameters == null ? null : parameters.GetValue("PortName") as string;
                        if (string.IsNullOrEmpty(port)) continue;
                        all["DeviceID"] = port;
                    }
                    else
                    {
                        all["DeviceID"] = deviceId.ToUpperInvariant(); // Mono's registry keeps key names in lower case
                        // Both values come raw from the registry; where Windows stores them as
                        // indirect resource strings, WMI gives the resolved text instead.
                        all["Name"] = key.GetValue("FriendlyName") ?? key.GetValue("DeviceDesc");
                        all["Description"] = key.GetValue("DeviceDesc");
                        all["Status"] = key.GetValue("Status");
                    }
                    if (like != null && !like.IsMatch((string)all["DeviceID"])) continue;
                    var obj = new ManagementObject();
                    foreach (string c in cols.Concat(new[] { "DeviceID" })) obj.Properties[c] = all[c]; // the key property always comes
                    found.Add(obj);
                }
            return new ManagementObjectCollection(found);
        }

        const string EnumPath = @"SYSTEM\CurrentControlSet\Enum";

        // "<bus>\<hardware id>\<instance>" of every instance key under Enum.
        static List<string> InstanceIds()
        {
            var ids = new List<string>();
            using (var enumKey = Registry.LocalMachine.OpenSubKey(EnumPath))
                foreach (string bus in enumKey == null ? new string[0] : enumKey.GetSubKeyNames())
                    using (var busKey = enumKey.OpenSubKey(bus))
                        foreach (string hwid in busKey == null ? new string[0] : busKey.GetSubKeyNames())
                            using (var hwKey = busKey.OpenSubKey(hwid))
                                foreach (string inst in hwKey == null ? new string[0] : hwKey.GetSubKeyNames())
                                    ids.Add(bus + "\\" + hwid + "\\" + inst);
            return ids;
        }

        public void Dispose() { }
    }
}
