using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the one state folder of the stand-ins, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh state folder for the stand-ins (stubs/README.md), set as STUB_STATE for this process
    /// and for the programs it starts through stubs/run.
    /// </summary>
    public sealed class StubState : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Dir;

        public StubState()
        {
            Dir = Path.Combine(Path.GetTempPath(), "stubstate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("STUB_STATE", Dir);
        }

        public string this[string name]
        {
            get { string p = Path.Combine(Dir, name); return File.Exists(p) ? File.ReadAllText(p) : null; }
            set { string p = Path.Combine(Dir, name); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, value); }
        }

        /// <summary>Runs a program of bin/ through stubs/run; returns its exit code, output and error text.</summary>
        public (int Code, string Out) Run(string program, string args, string input = null, int timeoutMs = 60000)
        {
            var psi = new ProcessStartInfo("/bin/sh", "\"" + Path.Combine(Root, "stubs", "run") + "\" " + program + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = input != null,
                WorkingDirectory = Dir,
            };
            psi.EnvironmentVariables["STUB_STATE"] = Dir;
            using (var p = Process.Start(psi))
            {
                if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(program + " " + args); }
                return (p.ExitCode, output + err.Result);
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "run")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
