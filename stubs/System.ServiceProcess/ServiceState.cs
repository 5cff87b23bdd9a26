using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Unix.Native;

namespace System.ServiceProcess
{
    /// <summary>
    /// Stand-in for the service control manager's records: a service is the key=value file
    /// services/&lt;Name&gt; of the state folder (STUB_STATE, see stubs/README.md), its pending
    /// requests the lines of services/&lt;Name&gt;.control.
    /// </summary>
    internal static class ServiceState
    {
        internal static string FilePath(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE") ?? "state", "services", name);
        }

        /// <summary>The service's keys; null when the service is not installed.</summary>
        internal static Dictionary<string, string> Read(string name)
        {
            string path = FilePath(name);
            if (!File.Exists(path)) return null;
            return File.ReadAllLines(path).Where(l => l.Contains("=")).Select(l => l.Split(new[] { '=' }, 2))
                .GroupBy(kv => kv[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
        }

        /// <summary>Sets one key, keeping the other lines; a null value drops the key.</summary>
        internal static void Set(string name, string key, string value)
        {
            string path = FilePath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = (File.Exists(path) ? File.ReadAllLines(path) : new string[0])
                .Where(l => l.Split('=')[0].Trim() != key).ToList();
            if (value != null) lines.Add(key + "=" + value);
            string tmp = path + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllLines(tmp, lines);
            Syscall.rename(tmp, path);
        }

        /// <summary>Takes the pending requests of services/&lt;Name&gt;.control, oldest first.</summary>
        internal static string[] TakeRequests(string name)
        {
            string path = FilePath(name) + ".control";
            string taken = path + ".taken";
            if (Syscall.rename(path, taken) != 0) return new string[0];
            string[] lines = File.ReadAllLines(taken);
            File.Delete(taken);
            return lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }
    }
}
