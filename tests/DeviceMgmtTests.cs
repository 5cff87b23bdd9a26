/*
 * Checks that mx-cell-asst read_config reports the model name and serial from the model entry, the
 * two sockets of the device profile and a WLMC status taken from one I2C bit. It also checks that
 * Logger writes formatted events either to a path it is given or to a dated file under the current
 * folder.
 */
using MxDeviceMgmtLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MxDeviceMgmtLib: the model and the device profile's sockets (mx-cell-asst read_config),
    /// and the logger.
    /// </summary>
    public class DeviceMgmtTests
    {
        [Fact]
        public void ReadConfigShowsModelSocketsAndWlmc()
        {
            using (var s = new StubState())
            {
                s["model"] = "name=DEMO-1000\nserial=TB2345678\n";
                // Run starts the program with the state folder as its working folder and returns
                // its output, so the model entry written above supplies the name and serial.
                var r = s.Run("mx-cell-asst", "read_config");
                Assert.Contains("Model Name: DEMO-1000", r.Out);
                Assert.Contains("Serial Num: TB2345678", r.Out);
                Assert.Contains("socket len=2", r.Out);
                Assert.Contains("wlmc        : index=0, addr=32, port=0, bit=3, RW=1, active=1", r.Out);
                Assert.Contains("Module - quectel_rm520n : index=0, addr=33, port=0, bit=1, RW=1, active=1", r.Out);
                Assert.Contains("WLMC Status=0", r.Out);

                // 8 is 1 << 3, which sets only bit 3 of the register at address 32, port 0, the
                // bit the wlmc line names, so the status flips from 0 to 1.
                s["i2c/0-32-0"] = "8";
                Assert.Contains("WLMC Status=1", s.Run("mx-cell-asst", "read_config").Out);
            }
        }

        [Fact]
        public void LoggerWritesToThePathItWasGiven()
        {
            using (var s = new StubState())
            {
                // The logs folder does not exist yet, so the read below also shows that the logger
                // creates missing folders.
                string path = System.IO.Path.Combine(s.Dir, "logs", "mylog.txt");
                var logger = new Logger();
                logger.SetLogPath(path);
                logger.LogEvent("slot {0} up", 2);
                Assert.EndsWith(" slot 2 up" + System.Environment.NewLine, System.IO.File.ReadAllText(path));

                // Without a path, a dated file under the current folder.
                string folder = System.Environment.CurrentDirectory;
                // CurrentDirectory is process-wide, so it is restored in finally even if LogEvent
                // throws.
                System.Environment.CurrentDirectory = s.Dir;
                try { new Logger().LogEvent("dated"); }
                finally { System.Environment.CurrentDirectory = folder; }
                var now = System.DateTime.Now;
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(s.Dir, now.ToString("yyyy"), now.ToString("MM"), now.ToString("yyyy-MM-dd") + ".txt")));
            }
        }
    }
}
