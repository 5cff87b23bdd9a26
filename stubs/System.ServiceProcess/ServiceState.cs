using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Unix.Native;
using Stubs;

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
            return StateFolder.FilePath(Path.Combine("services", name));
        }

        /// <summary>The service's keys; null when the service is not installed.</summary>
        internal static Dictionary<string, string> Read(string name)
        {
            return StateFolder.Read(Path.Combine("services", name));
        }

        /// <summary>Sets one key, keeping the other lines; a null value drops the key.</summary>
        internal static void Set(string name, string key, string value)
        {
            StateFolder.Set(Path.Combine("services", name), key, value);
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
