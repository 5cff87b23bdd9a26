// Stand-in for the framework's System.Management (WMI), compiled in place of it: the WQL shapes the
// code sends (SELECT props|* FROM class [WHERE prop = '...' | prop LIKE '...']) answered from the
// device list "devices" of the state folder (stubs/README.md), the one the setupapi stand-in reads.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // An unknown or unselected property name gives null in this stub, unlike WMI, which
            // throws a ManagementException for a property the object does not have.
            get { object v; return Properties.TryGetValue(propertyName, out v) ? v : null; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementClass : ManagementObject
    {
        readonly string path;

        public ManagementClass(string path) { this.path = path; }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Wmi.Instances(path, null, null, null, false).ToList());
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only one WHERE condition with = or LIKE is understood. AND, OR and other operators make
        /// Get throw NotSupportedException, while WQL accepts them.
        /// </summary>
        static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|LIKE)\s*'((?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(query);
            if (!m.Success)
                throw new NotSupportedException("Invalid query: " + query);
            string[] select = m.Groups[1].Value.Trim() == "*" ? null : m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            string value = Regex.Replace(m.Groups[5].Value, @"\\(.)", "$1");
            bool like = m.Groups[4].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase);
            return new ManagementObjectCollection(Wmi.Instances(m.Groups[2].Value, select, m.Groups[3].Success ? m.Groups[3].Value : null, value, like).ToList());
        }

        public void Dispose() { }
    }

    /// <summary>The WMI classes asked for, each property taken from a field of a device line.</summary>
    static class Wmi
    {
        static readonly Dictionary<string, string[]> Classes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Win32_PnPEntity", new[] { "Caption=name" } },
            { "Win32_PnPSignedDriver", new[] { "FriendlyName=name", "Location=location", "Manufacturer=manufacturer", "DeviceClass=class" } },
            { "Win32_POTSModem", new[] { "AttachedTo=port", "Name=name" } },
        };

        public static IEnumerable<ManagementObject> Instances(string cls, string[] select, string whereProp, string whereValue, bool like)
        {
            string[] map;
            if (!Classes.TryGetValue(cls, out map))
                throw new NotSupportedException("Invalid class: " + cls);
            // Only % and _ act as LIKE wildcards. WQL's [ ] ranges are matched as literal text
            // here.
            Regex pattern = like ? new Regex("^" + Regex.Escape(whereValue).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline) : null;
            foreach (var dev in Stubs.StateFolder.Devices())
            {
                // A POTS modem is a device of the Modem class; the signed driver's class is in capitals.
                if (cls.Equals("Win32_POTSModem", StringComparison.OrdinalIgnoreCase) && dev["class"] != "Modem")
                    continue;
                var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in map)
                {
                    string[] pf = pair.Split('=');
                    string v;
                    if (dev.TryGetValue(pf[1], out v))
                        all[pf[0]] = pf[0] == "DeviceClass" ? v.ToUpperInvariant() : v;
                }
                if (whereProp != null)
                {
                    object v;
                    if (!all.TryGetValue(whereProp, out v) || !(like ? pattern.IsMatch((string)v) : string.Equals((string)v, whereValue, StringComparison.OrdinalIgnoreCase)))
                        continue;
                }
                var mo = new ManagementObject();
                foreach (var p in all)
                    if (select == null || select.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                        mo.Properties[p.Key] = p.Value;
                yield return mo;
            }
        }
    }
}
