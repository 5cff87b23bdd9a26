/*
 * Drives mx-lanbypass-ctl through its console menu against the mcu state entry, which records each
 * mode the program sets, the app watchdog settings and a running kick count. Each test starts from
 * a state folder holding the DEMO-1000 bypass profile. The menu test feeds a whole script on
 * stdin, while the watchdog test keeps the process open and times its input to count kicks. The
 * session test calls the program's window handling in process, with a Python MCU script serving
 * COM3. The last test checks the early exit when the module is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using mx_lanbypass_ctl;
using Xunit;

namespace Tests
{
    /// <summary>mx-lanbypass-ctl (006) over MxLBPLibrary (015) against the MCU stand-in.</summary>
    public class LanBypassTests
    {
        // The program reads its profile from the current folder, which StubState.Run makes the state folder.
        static StubState NewState()
        {
            var s = new StubState();
            s.CopyFromBin("MxLBPprofile/MxLBPprofile[DEMO-1000].json");
            return s;
        }

        [Fact]
        public void MenuReadsAndSetsTheModes()
        {
            using (var s = NewState())
            {
                s["mcu"] = "version=V1.2.3.456\n";
                // Every read and set is one script on stdin; two entries in it are expected to be
                // refused, and each value set must then appear as a line in the mcu entry.
                string output = s.Run("mx-lanbypass-ctl", "", "0\n2\n0\n-1\n1\n1\n2\n1\n4\n1\n5\n2\n6\n1\n7\n9\nx\n-1\n").Out;

                Assert.Contains("Current Relay Mode is Connect.", output);
                Assert.Contains("Set OK.", output);
                Assert.Equal(2, Regex.Matches(output, "Current Relay Mode is By Pass.").Count);
                Assert.Contains("Current WDT Reset Mode is Reset.", output);
                Assert.Contains("Current WDT Relay Mode is Disconnect.", output);
                Assert.Contains("Current App WDT Reset Mode is Reset.", output);
                Assert.Contains("Current App WDT Relay Mode is By Pass.", output);
                Assert.Contains("Current Power Off Relay Mode is Disconnect.", output);
                Assert.Contains("Current Power Off Relay Mode is By Pass.", output);
                Assert.Contains("MCU Firmware Version is V1.2.3.456", output);
                Assert.Equal(2, Regex.Matches(output, "\\[ERROR\\] Wrong action!").Count);
                // The newline after each value keeps a longer number, such as 20 for 2, from
                // matching.
                foreach (string line in new[] { "relay_mode=2", "wdt_reset_mode=1", "wdt_relay_mode=1",
                    "app_wdt_reset_mode=1", "app_wdt_relay_mode=2", "power_off_relay_mode=2" })
                    Assert.Contains(line + "\n", s["mcu"]);
            }
        }

        [Fact]
        public void AppWdtEnableKicksUntilDisable()
        {
            using (var s = NewState())
            {
                using (var p = s.Start("mx-lanbypass-ctl", "", true))
                {
                    // Reading stdout asynchronously from the start keeps the pipe drained, so the
                    // program does not block on a full buffer while the test sleeps.
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.StandardInput.Write("3\n1\n2\n");
                    p.StandardInput.Flush();
                    // With a 2 s timeout, 4.5 s allows two to four kicks, which the pattern below
                    // accepts.
                    Thread.Sleep(4500);
                    Assert.Contains("app_wdt_mode=1\n", s["mcu"]);
                    Assert.Contains("app_wdt_timeout=2\n", s["mcu"]);
                    Assert.Matches("kicks=[234]\n", s["mcu"]);
                    p.StandardInput.Write("3\n0\n");
                    p.StandardInput.Flush();
                    // 1.5 s lets a kick already on its way land before the count is taken; the
                    // next 2 s must then add none.
                    Thread.Sleep(1500);
                    string after = Kicks(s);
                    Thread.Sleep(2000);
                    Assert.Equal(after, Kicks(s));
                    // Enabled with a kick every 3 s, then, just after a kick, disabled and enabled
                    // again with a 10 s timeout: the first kick thread sends its pending kick and ends.
                    string before = Kicks(s);
                    p.StandardInput.Write("3\n1\n4\n");
                    p.StandardInput.Flush();
                    Assert.True(StubState.WaitFor(() => Kicks(s) != before, 8));
                    p.StandardInput.Write("3\n0\n3\n1\n10\n");
                    p.StandardInput.Flush();
                    Thread.Sleep(500);
                    // Kicks returns kicks=N, so skipping its six characters leaves N.
                    int kicks = int.Parse(Kicks(s).Substring(6));
                    // Over 6.5 s the count may rise only by the one kick the first thread still
                    // had pending; a thread still kicking every 3 s would push it past kicks + 1.
                    Thread.Sleep(6500);
                    Assert.InRange(int.Parse(Kicks(s).Substring(6)), kicks, kicks + 1);
                    p.StandardInput.Write("-1\n");
                    p.StandardInput.Close();
                    // The 20 s bound makes a process that does not exit after -1 fail the test
                    // instead of stalling the run.
                    Assert.True(p.WaitForExit(20000));
                    // The output is complete only now, because ReadToEndAsync finishes when the
                    // process closes its stdout.
                    Assert.Contains("Current App WDT Timeout is 2 sec", output.Result);
                    Assert.Contains("Current App WDT Mode is Disable.", output.Result);
                }
            }
        }

        /// <summary>
        /// Returns the kicks=N text, or an empty string when the mcu entry has no count yet;
        /// comparing these strings detects any change.
        /// </summary>
        static string Kicks(StubState s)
        {
            return Regex.Match(s["mcu"], "kicks=\\d+").Value;
        }

        // The program's own hidden window; Mono does not send WM_QUERYENDSESSION, so the test calls its handling.
        class SessionWindow : ShutDownEvent
        {
            public void QueryEndSession()
            {
                // WndProc is reached through this subclass because the test has no message loop to
                // deliver the message.
                Message m = Message.Create(IntPtr.Zero, 0x0011, IntPtr.Zero, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        [Fact]
        public void SessionEndTurnsTheAppWdtOff()
        {
            // The MCU script runs in the state folder; the wait below for its COM3 file keeps the
            // test from using the port before it exists.
            using (var s = NewState())
            using (var mcu = Process.Start(new ProcessStartInfo("python3", Path.Combine(StubState.Root, "stubs", "mcu", "mcu.py")) { WorkingDirectory = s.Dir, UseShellExecute = false }))
            {
                // The app watchdog starts enabled, so the 0 asserted below can only come from the
                // session-end handling.
                s["mcu"] = "app_wdt_mode=1\napp_wdt_timeout=3\n";
                string dir = Directory.GetCurrentDirectory();
                try
                {
                    Assert.True(StubState.WaitFor(() => File.Exists(Path.Combine(s.Dir, "COM3")), 10));
                    // The in-process code reads its profile from the current folder, so the test
                    // moves there and moves back in finally.
                    Directory.SetCurrentDirectory(s.Dir);
                    var window = new SessionWindow();
                    window.QueryEndSession();
                    Assert.Contains("app_wdt_mode=0\n", s["mcu"]);
                    // WaitOne(0) only tests the handle without waiting, so it fails at once if the
                    // handling did not set the shutdown event.
                    Assert.True(window.shutdown.WaitOne(0));
                }
                finally
                {
                    Directory.SetCurrentDirectory(dir);
                    // Killing the script in finally keeps it from outliving a failed assertion.
                    mcu.Kill();
                }
            }
        }

        [Fact]
        public void AbsentModuleEndsBeforeTheMenu()
        {
            using (var s = NewState())
            {
                // This GPIO value marks the module absent, so the program must stop before it
                // prints the menu.
                s["gpio/1280"] = "8";
                string output = s.Run("mx-lanbypass-ctl", "", "-1\n").Out;
                Assert.Contains("This model does not support this function", output);
                Assert.DoesNotContain("MENU", output);
            }
        }
    }
}
