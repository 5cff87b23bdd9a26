// Shared by the stand-in assemblies in stubs/ (each compiles this file in): the state folder
// $STUB_STATE (default ./state) of stubs/README.md, its key=value files and its device list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Unix.Native;

namespace Stubs
{
    internal static class StateFolder
    {
        /// <summary>Full path of a file in the state folder.</summary>
        internal static string FilePath(string name)
        {
            string dir = Environment.GetEnvironmentVariable("STUB_STATE");
            return Path.Combine(string.IsNullOrEmpty(dir) ? "state" : dir, name);
        }

        /// <summary>The key=value fields of a text split at separator; keys ignore case, the last wins.</summary>
        internal static Dictionary<string, string> Fields(string text, char separator)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in (text ?? "").Split(separator).Where(f => f.Contains('=')))
                d[f.Substring(0, f.IndexOf('=')).Trim()] = f.Substring(f.IndexOf('=') + 1).Trim();
            return d;
        }

        /// <summary>The key=value lines of a state file; null when it is missing.</summary>
        internal static Dictionary<string, string> Read(string name)
        {
            string path = FilePath(name);
            return File.Exists(path) ? Fields(File.ReadAllText(path), '\n') : null;
        }

        /// <summary>Sets one key of a state file, keeping its other lines; a null value drops the key.</summary>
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

        /// <summary>
        /// The present devices, one field map a line of "devices" (id defaults to CLASS\STUB\line,
        /// class to ""); a device whose modem is off (off=1) or rebooting (down_until ahead) is left out.
        /// </summary>
        internal static IEnumerable<Dictionary<string, string>> Devices()
        {
            string path = FilePath("devices");
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line == "" || line.StartsWith("#"))
                    continue;
                var d = Fields(line, '|');
                string cls;
                d.TryGetValue("class", out cls);
                if (!d.ContainsKey("id"))
                    d["id"] = (cls ?? "UNKNOWN").ToUpperInvariant() + "\\STUB\\" + i;
                d["class"] = cls ?? "";
                string modem, until, off;
                double t;
                var modemState = d.TryGetValue("modem", out modem) ? Read("modems/" + modem) : null;
                if (modemState != null && modemState.TryGetValue("off", out off) && off == "1")
                    continue;
                if (modemState != null && modemState.TryGetValue("down_until", out until)
                    && double.TryParse(until, NumberStyles.Float, CultureInfo.InvariantCulture, out t)
                    && t > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0)
                    continue;
                yield return d;
            }
        }
    }
}
