/*
 * Runs the LowVoltageWarning program and the mx-batdet-ctl tool inside a fresh StubState for each
 * test. Each test sets the battery record by hand and checks exit codes, printed text, the event
 * log files and the scheduled-task record. Battery status 0 leads to the low-voltage path, while 1
 * and 2 do not. The -o option of mx-batdet-ctl chooses the action: 1 schedules, 2 deletes, 3
 * queries and 4 detects once; other values are refused.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>LowVoltageWarning (003) and mx-batdet-ctl (004) on the battery and task stand-ins.</summary>
    public class BatteryTests
    {
        /// <summary>
        /// The state record that receives the schedule; it reads as null once the task has been
        /// deleted.
        /// </summary>
        const string Task = "tasks/BatteryDetectTask";

        /// <summary>
        /// Joins every .log file under the state folder's eventlog directory, including subfolders,
        /// so a message is found wherever it was logged. Directory.GetFiles throws if that
        /// directory does not exist.
        /// </summary>
        static string EventLog(StubState s) => string.Concat(Directory.GetFiles(Path.Combine(s.Dir, "eventlog"),
            "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));

        // Only status 0 builds the window: with no display to show it on, that failure is logged.
        [Fact]
        public void WarningOnlyForLowBattery()
        {
            // DISPLAY is saved and then set to a value the test expects to reach no display
            // server. The finally block restores it even when an assertion fails.
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            Environment.SetEnvironmentVariable("DISPLAY", ":4711");
            try
            {
                using (var s = new StubState())
                {
                    s["battery"] = "status=1\n";
                    // Status 1 is not low: the program must exit with 0 and write nothing
                    // containing "fail".
                    Assert.Equal(0, s.Run("LowVoltageWarning", "").Code);
                    Assert.DoesNotContain("fail", EventLog(s));
                    s["battery"] = "status=0\n";
                    // The exit code is not checked here; only the logged failure to build the
                    // window matters.
                    s.Run("LowVoltageWarning", "");
                    Assert.Contains("Check Battery Status fail", EventLog(s));
                }
            }
            finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
        }

        [Fact]
        public void MissingLibraryIsLogged()
        {
            // The native library in the shared bin folder is renamed away for this test only, and
            // the finally block moves it back.
            string lib = Path.Combine(StubState.Root, "bin", "libMxBatDet.so");
            File.Move(lib, lib + ".off");
            try
            {
                using (var s = new StubState())
                {
                    s["battery"] = "status=0\n";
                    // A missing library still ends with exit code 0; the problem shows only in the
                    // event log.
                    Assert.Equal(0, s.Run("LowVoltageWarning", "").Code);
                    Assert.Contains("BatteryDetLib.dll not found", EventLog(s));
                }
            }
            finally { File.Move(lib + ".off", lib); }
        }

        [Fact]
        public void ScheduleQueryAndDelete()
        {
            using (var s = new StubState())
            {
                // Day 1 with hour 8 gives a weekly task on Monday at 08:00, whose command line
                // ends in the quoted LowVoltageWarning.exe path.
                Assert.Contains("setting completed", s.Run("mx-batdet-ctl", "-o 1 --hour 8 --day 1").Out);
                Assert.Contains("Schedule=WEEKLY", s[Task]);
                Assert.Contains("Days=MON", s[Task]);
                Assert.Contains("StartTime=08:00", s[Task]);
                Assert.Contains("LowVoltageWarning.exe\"", s[Task]);
                Assert.Contains("in progress", s.Run("mx-batdet-ctl", "-o 3").Out);
                Assert.Contains("detection stopped", s.Run("mx-batdet-ctl", "-o 2").Out);
                Assert.Null(s[Task]);
                Assert.Contains("is not detected", s.Run("mx-batdet-ctl", "-o 3").Out);
                // Deleting a task that is already gone must print the failure text and exit
                // non-zero, without an unhandled exception message reaching the output.
                var again = s.Run("mx-batdet-ctl", "-o 2");
                Assert.Contains("Stop detecting RTC battery fail", again.Out);
                Assert.DoesNotContain("Unhandled", again.Out);
                Assert.NotEqual(0, again.Code);
            }
        }

        // --boot 1 wins over --hour; an hour without a day is daily, as HH:mm.
        [Fact]
        public void TriggerFromOptions()
        {
            using (var s = new StubState())
            {
                // --boot 1 gives a logon trigger with no start time, even though --hour is also
                // given.
                s.Run("mx-batdet-ctl", "-o 1 --boot 1 --hour 8");
                Assert.Contains("Schedule=ONLOGON", s[Task]);
                Assert.DoesNotContain("StartTime", s[Task]);
                s.Run("mx-batdet-ctl", "-o 1 --hour 7");
                Assert.Contains("Schedule=DAILY", s[Task]);
                Assert.Contains("StartTime=07:00", s[Task]);
            }
        }

        // The weekly path checks the range itself; the daily one leaves it to schtasks.
        [Fact]
        public void RejectedSettingsScheduleNothing()
        {
            using (var s = new StubState())
            {
                // Hour 25 with a day is refused before anything is scheduled, and -o 1 with no
                // hour is refused as a missing time.
                Assert.Contains("[FAIL]: Time is out of range", s.Run("mx-batdet-ctl", "-o 1 --hour 25 --day 1").Out);
                Assert.Contains("[FAIL]: No time entered", s.Run("mx-batdet-ctl", "-o 1").Out);
                // Hour 24 without a day passes the tool's own checks and fails only when the task
                // is created. The Null assertion then shows that none of the three attempts left a
                // task behind.
                Assert.Contains("Start detecting RTC battery fail", s.Run("mx-batdet-ctl", "-o 1 --hour 24").Out);
                Assert.Null(s[Task]);
                Assert.Contains("Wrong command", s.Run("mx-batdet-ctl", "-o 5").Out);
                Assert.Contains("Usage:", s.Run("mx-batdet-ctl", "").Out);
            }
        }

        [Fact]
        public void DetectOnce()
        {
            using (var s = new StubState())
            {
                s["battery"] = "status=0\n";
                // Status 0 prints the low-voltage text and status 2 prints the normal one.
                Assert.Contains("Low voltage, please replace the RTC battery soon!", s.Run("mx-batdet-ctl", "-o 4").Out);
                s["battery"] = "status=2\n";
                Assert.Contains("Normal voltage", s.Run("mx-batdet-ctl", "-o 4").Out);
            }
        }
    }
}
