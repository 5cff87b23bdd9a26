using System.Collections.Generic;
using System.Linq;
using MxDeviceMgmtLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MxDeviceMgmtLib: the model and the device profile's sockets (mx-cell-asst read_config),
    /// and the device lists from SetupAPI.
    /// </summary>
    public class DeviceMgmtTests
    {
        [Fact]
        public void ReadConfigShowsModelSocketsAndWlmc()
        {
            using (var s = new StubState())
            {
                s["model"] = "name=DEMO-1000\nserial=TB2345678\n";
                var r = s.Run("mx-cell-asst", "read_config");
                Assert.Contains("Model Name: DEMO-1000", r.Out);
                Assert.Contains("Serial Num: TB2345678", r.Out);
                Assert.Contains("socket len=2", r.Out);
                Assert.Contains("wlmc        : index=0, addr=32, port=0, bit=3, RW=1, active=1", r.Out);
                Assert.Contains("Module - quectel_rm520n : index=0, addr=33, port=0, bit=1, RW=1, active=1", r.Out);
                Assert.Contains("WLMC Status=0", r.Out);

                s["i2c/0-32-0"] = "8";
                Assert.Contains("WLMC Status=1", s.Run("mx-cell-asst", "read_config").Out);
            }
        }

        [Fact]
        public void LoggerWritesToThePathItWasGiven()
        {
            using (var s = new StubState())
            {
                string path = System.IO.Path.Combine(s.Dir, "logs", "mylog.txt");
                var logger = new Logger();
                logger.SetLogPath(path);
                logger.LogEvent("slot {0} up", 2);
                Assert.EndsWith(" slot 2 up" + System.Environment.NewLine, System.IO.File.ReadAllText(path));
            }
        }

        [Fact]
        public void DeviceListsHoldPresentDevicesOfTheirClass()
        {
            using (var s = new StubState())
            {
                const string loc = "|location=0000.0014.0000.003.000.000.000.000.000|manufacturer=Telit|modem=m1";
                s["devices"] = "class=Modem|name=LN940 Modem|port=COM5" + loc + "\n" +
                    "class=Ports|name=LN940 NMEA (COM7)|port=COM7" + loc + "\n" +
                    "class=Net|desc=LN940 Adapter" + loc + "\n" +
                    "class=Modem|name=RM520N Modem|port=COM9|location=0000.0014.0000.004.000.000.000.000.000|manufacturer=Quectel|modem=m2\n";
                s["modems/m2"] = "down_until=" + (System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600) + "\n";

                var list = new List<SetupDiDeviceInfo>();
                Assert.Equal(0, SetupApiCtrl.GetModemDeviceList(ref list));
                var modem = Assert.Single(list);
                Assert.Equal(("LN940 Modem", "COM5", "Telit"), (modem.friendlyName, modem.portName, modem.manufacture));
                Assert.Equal("0000.0014.0000.003.000.000.000.000.000", modem.location);

                SetupApiCtrl.GetModulePortList(ref list);
                Assert.Equal("COM7", Assert.Single(list).portName);
                SetupApiCtrl.GetModemAdapterList(ref list);
                Assert.Equal(("LN940 Adapter", ""), (Assert.Single(list).friendlyName, list[0].portName));

                s["modems/m2"] = "down_until=0\n";
                SetupApiCtrl.GetModemDeviceList(ref list);
                Assert.Equal(new[] { "COM5", "COM9" }, list.Select(d => d.portName).OrderBy(p => p));
            }
        }
    }
}
