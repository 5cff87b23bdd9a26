// Stand-in for PowerShell's System.Management.Automation: PowerShell.Invoke runs the pipelines the
// code sends (Get-PnpDevice, Get-NetAdapter, Get-Service, Set-Service, Start-/Stop-/Restart-Service,
// then Where-Object{...} and Select-Object -Property ...) over the state folder $STUB_STATE: the
// device list `devices`, the network interfaces of this machine and `services/<Name>` (stubs/README.md).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Management.Automation
{
    public class PSMemberInfo
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class PSMemberInfoCollection<T> : KeyedCollection<string, T> where T : PSMemberInfo
    {
        public PSMemberInfoCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        protected override string GetKeyForItem(T item) { return item.Name; }
    }

    public class PSObject
    {
        public PSMemberInfoCollection<PSMemberInfo> Members { get; } = new PSMemberInfoCollection<PSMemberInfo>();
    }

    public class PSDataCollection<T> : Collection<T> { }

    public class ErrorRecord
    {
        readonly string message;
        public ErrorRecord(string message) { this.message = message; }
        public override string ToString() { return message; }
    }

    public sealed class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        readonly List<string> scripts = new List<string>();
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create() { return new PowerShell(); }
        public PowerShell AddScript(string script) { scripts.Add(script); return this; }
        public void Dispose() { }

        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            // Each added script runs as its own pipeline, and all their outputs are joined. In
            // PowerShell, scripts added without AddStatement are chained into one pipeline.
            foreach (string script in scripts)
            {
                try
                {
                    foreach (var item in Run(script))
                    {
                        var o = new PSObject();
                        foreach (var p in item)
                            o.Members.Add(new PSMemberInfo { Name = p.Key, Value = p.Value });
                        output.Add(o);
                    }
                }
                catch (InvalidOperationException e)
                {
                    Streams.Error.Add(new ErrorRecord(e.Message));
                }
            }
            return output;
        }

        // One pipeline: a cmdlet, then Where-Object and Select-Object stages; objects are property maps.
        static List<Dictionary<string, string>> Run(string script)
        {
            var items = new List<Dictionary<string, string>>();
            foreach (string stage in script.Split('|').Select(s => s.Trim()).Where(s => s != ""))
            {
                Match m;
                if ((m = Regex.Match(stage, @"^Where-Object\s*\{(.*)\}$", RegexOptions.IgnoreCase)).Success)
                    items = items.Where(o => new Filter(m.Groups[1].Value, o).Test()).ToList();
                else if ((m = Regex.Match(stage, @"^Select-Object\s+-Property\s+(.*)$", RegexOptions.IgnoreCase)).Success)
                {
                    var names = m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToList();
                    items = items.Select(o => names.ToDictionary(n => n, n => o.TryGetValue(n, out string v) ? v : null)).ToList();
                }
                else
                    items = Cmdlet(stage);
            }
            return items;
        }

        static List<Dictionary<string, string>> Cmdlet(string stage)
        {
            var words = Regex.Matches(stage, "\"[^\"]*\"|'[^']*'|\\S+").Cast<Match>().Select(w => w.Value.Trim('"', '\'')).ToList();
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Arguments are read only as "-Name value" pairs. A positional value or a switch with
            // no value is not understood, unlike PowerShell's parameter binding.
            for (int i = 1; i + 1 < words.Count; i += 2)
                args[words[i]] = words[i + 1];
            string name = args.TryGetValue("-Name", out string n) ? n : null;
            switch (words[0].ToLowerInvariant())
            {
                case "get-pnpdevice":
                    return StateFolder.Devices().Where(d => d.Get("class") != "Net" || Directory.Exists(Sys(d.Get("ifname"))))
                        .Select(d => Map("Class", d.Get("class"), "FriendlyName", d.Get("name"), "InstanceId", d.Get("id"),
                            "Status", d.Get("status") ?? "OK")).ToList();
                case "get-netadapter":
                    return StateFolder.Devices().Where(d => d.Get("class") == "Net" && (d.Get("service") != null || Directory.Exists(Sys(d.Get("ifname")))))
                        .Select(d => Map("Name", d.Get("ifname") ?? d.Get("name"), "InterfaceDescription", d.Get("name"),
                            "Status", (d.Get("service") != null ? ApUp(d.Get("service")) : Read(Sys(d.Get("ifname")) + "/operstate") == "up") ? "Up" : "Disconnected",
                            "MacAddress", (d.Get("mac") ?? Read(Sys(d.Get("ifname")) + "/address") ?? "").ToUpperInvariant().Replace(':', '-'))).ToList();
                case "get-service":
                    var svc = Service(name);
                    // Only StartType is returned, where Get-Service gives the whole service object
                    // with its Name and Status.
                    return new List<Dictionary<string, string>> { Map("StartType", svc.Get("StartType") ?? "Manual") };
                case "set-service":
                    Service(name);
                    // The StartupType text is stored as given, with no check that it names a start
                    // mode, which Set-Service does check.
                    StateFolder.Set("services/" + name, "StartType", args["-StartupType"]);
                    break;
                case "start-service":
                case "stop-service":
                case "restart-service":
                    Service(name);
                    // The service is started or stopped whatever its StartType is, while
                    // Start-Service refuses a Disabled service.
                    StateFolder.Set("services/" + name, "Status", words[0].StartsWith("Stop", StringComparison.OrdinalIgnoreCase) ? "Stopped" : "Running");
                    break;
                default:
                    throw new InvalidOperationException("The term '" + words[0] + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }
            return new List<Dictionary<string, string>>();
        }

        // The Wi-Fi Direct virtual adapter is up while its service runs or an in-process AP (MxWiFiApLib) is started.
        static bool ApUp(string service)
        {
            return Service(service).Get("Status") == "Running" || (StateFolder.Read("wifiap") ?? new Dictionary<string, string>()).Get("Status") == "Started";
        }

        static Dictionary<string, string> Service(string name)
        {
            var record = StateFolder.Read("services/" + name);
            if (record == null)
                throw new InvalidOperationException("Cannot find any service with service name '" + name + "'.");
            return record;
        }

        static Dictionary<string, string> Map(params string[] kv)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < kv.Length; i += 2)
                d[kv[i]] = kv[i + 1];
            return d;
        }

        static string Sys(string ifname) { return "/sys/class/net/" + (ifname ?? "?"); }
        static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }

        // A Where-Object condition: $_.Prop -eq|-like 'value', joined by -and / -or, with parentheses.
        class Filter
        {
            readonly List<string> tokens;
            readonly Dictionary<string, string> item;
            int pos;

            public Filter(string text, Dictionary<string, string> item)
            {
                tokens = Regex.Matches(text, @"[()]|'[^']*'|""[^""]*""|[^\s()]+").Cast<Match>().Select(t => t.Value).ToList();
                this.item = item;
            }

            public bool Test() { return Or(); }

            bool Or()
            {
                bool v = And();
                // Here -and binds tighter than -or. PowerShell gives both the same precedence and
                // evaluates them left to right.
                while (pos < tokens.Count && tokens[pos].Equals("-or", StringComparison.OrdinalIgnoreCase)) { pos++; v = And() | v; }
                return v;
            }

            bool And()
            {
                bool v = Term();
                while (pos < tokens.Count && tokens[pos].Equals("-and", StringComparison.OrdinalIgnoreCase)) { pos++; v = Term() & v; }
                return v;
            }

            bool Term()
            {
                if (tokens[pos] == "(")
                {
                    pos++;
                    bool v = Or();
                    pos++;
                    return v;
                }
                string left = item.Get(tokens[pos++].Replace("$_.", "")) ?? "", op = tokens[pos++].ToLowerInvariant(), right = tokens[pos++].Trim('\'', '"');
                if (op == "-like")
                    return Regex.IsMatch(left, "^" + Regex.Escape(right).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                if (op == "-eq")
                    return left.Equals(right, StringComparison.OrdinalIgnoreCase);
                // Other operators such as -ne or -match are rejected in this stub, although
                // PowerShell has them.
                throw new InvalidOperationException("Unexpected token '" + op + "' in expression or statement.");
            }
        }
    }

    static class DictionaryExtensions
    {
        public static string Get(this Dictionary<string, string> d, string key) { return d.TryGetValue(key, out string v) ? v : null; }
    }
}
