using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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

        /// <summary>Copies a data file shipped in bin/ into the state folder, for a program that reads it from its current folder.</summary>
        public void CopyFromBin(string name)
        {
            this[name] = File.ReadAllText(Path.Combine(Root, "bin", name));
        }

        /// <summary>Starts a program of bin/ through stubs/run in this state folder, its output redirected.</summary>
        public Process Start(string program, string args, bool redirectInput = false)
        {
            var psi = new ProcessStartInfo("/bin/sh", "\"" + Path.Combine(Root, "stubs", "run") + "\" " + program + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = redirectInput,
                WorkingDirectory = Dir,
            };
            psi.EnvironmentVariables["STUB_STATE"] = Dir;
            return Process.Start(psi);
        }

        /// <summary>Runs a program of bin/ through stubs/run; returns its exit code, output and error text.</summary>
        public (int Code, string Out) Run(string program, string args, string input = null, int timeoutMs = 60000)
        {
            using (var p = Start(program, args, input != null))
            {
                if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(program + " " + args); }
                return (p.ExitCode, output + err.Result);
            }
        }

        /// <summary>Runs the sc.exe stand-in on the state folder of STUB_STATE; returns its output.</summary>
        public static string Sc(string args)
        {
            var psi = new ProcessStartInfo(Path.Combine(Root, "stubs", "bin", "sc.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
                return p.StandardOutput.ReadToEnd();
        }

        /// <summary>Runs ip(8), e.g. to make the network interface a device of the state stands for.</summary>
        public static void Ip(string args)
        {
            Process.Start("ip", args).WaitForExit();
        }

        /// <summary>Polls until done holds or the seconds pass; returns whether it held.</summary>
        public static bool WaitFor(Func<bool> done, int seconds)
        {
            for (var w = Stopwatch.StartNew(); w.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
                if (done()) return true;
            return done();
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
