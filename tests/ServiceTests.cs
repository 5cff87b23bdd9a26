/*
 * Starts, controls and stops MxCellAsstService through sc.exe with one modem module in the PCIE_1
 * socket. It then reads the outcome from the service record, the modem entry, the socket's I2C
 * register and the shared CellularConfig.ini, whose Status line the service rewrites as it moves
 * between states. The last test calls the power library directly instead of going through the
 * service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MxCellMgmtLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MxCellAsstService (009) started, driven and stopped through sc.exe under the service-manager
    /// stand-in, on one LTE module in socket PCIE_1 of DEMO-1000 (stubs/README.md).
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The ini lives in bin, not in the state folder, so every test overwrites the same file;
        /// xUnit runs the tests of one class one after another.
        /// </summary>
        static readonly string Ini = Path.Combine(StubState.Root, "bin", "CellularConfig.ini");
        const string Loc = "location=0000.0014.0000.003.000.000.000.000.000|manufacturer=Telit|modem=m1";

        static StubState Module(string simPin, string profilePin)
        {
            var s = new StubState();
            // Two modem ports and the network adapter share one location and modem=m1, grouping
            // COM5, COM6 and the adapter as the one module in m1.
            s["devices"] = $"class=Modem|name=Telit LN940 Modem|{Loc}|port=COM5\nclass=Modem|name=Telit LN940 Modem #2|{Loc}|port=COM6\n" +
                $"class=Net|name=Telit LN940 Mobile Broadband Adapter|{Loc}\n";
            s["modems/m1"] = $"manufacturer=Telit\nmodel=LN940\nprovider=Demo\nsim1=8988600000000000001\npin1={simPin}\nsignal=80\n";
            s["i2c/0-32-0"] = "9";  // PCIE_1 powered, module selected
            s["i2c/follow"] = "0-32-0.4 = 0-32-0.0 & m1";  // alive follows power while the modem is not shut down
            s["services/MxCellAsstService"] = "StartType=Automatic\nPath=MxCellAsstService.exe\n";
            // Each test passes the same pin for the SIM and the profile, either empty or 1234; the
            // check-alive section targets the local host with a 1 s ping timeout.
            File.WriteAllText(Ini, $"[Cellular1 Profile]\nInternet APN=demo.apn\nSIM slot=1\nPin code={profilePin}\nIP method=ipv4\n" +
                "[CheckAliveConfig]\nTargetHost=127.0.0.1\nPingTimeout=1\nCheckInterval=10\nRetryThreshold=1\n");
            return s;
        }

        static bool IniStatus(string status) => File.ReadAllText(Ini).Contains("Status=SVC_STATUS_" + status);

        static void StopService(StubState s)
        {
            StubState.Sc("stop MxCellAsstService");
            // Stopping may take up to 150 s; only after the record says Stopped is the ini
            // expected to show STOP.
            Assert.True(StubState.WaitFor(() => s["services/MxCellAsstService"].Contains("Status=Stopped"), 150));
            Assert.True(IniStatus("STOP"));
        }

        [Fact]
        public void StartConnectsTheModuleAndStopPowersItOff()
        {
            using (var s = Module("", ""))
            {
                StubState.Sc("start MxCellAsstService");
                // A check-alive restart before the first connect pass has ended.
                Assert.True(StubState.WaitFor(() => s["services/MxCellAsstService"].Contains("Status=Running"), 30));
                // The test relies only on what follows the custom control code: the service
                // reaching CHECK_ALIVE with the APN sent and the modem connected.
                StubState.Sc("control MxCellAsstService 129");
                Assert.True(StubState.WaitFor(() => IniStatus("CHECK_ALIVE"), 150));
                Assert.Contains("+CGDCONT=1,\"IPv4\",\"demo.apn\"", s["modems/m1"]);
                Assert.Contains("state=Connected", s["modems/m1"]);
                StopService(s);
                // The follow rule shows that bit 0 is power, so a cleared bit means stopping the
                // service removed power from the module.
                Assert.Equal(0, int.Parse(s["i2c/0-32-0"]) & 1);
            }
        }

        [Fact]
        public void CustomCommandsReconnectAndKeepTheModulePowered()
        {
            using (var s = Module("1234", "1234"))
            {
                StubState.Sc("start MxCellAsstService");
                Assert.True(StubState.WaitFor(() => IniStatus("CHECK_ALIVE"), 150));
                Assert.Contains("state=Connected", s["modems/m1"]);
                StubState.Sc("control MxCellAsstService 128");
                // After control 128, the ini must show CONNECT while the modem is disconnected,
                // and the service then reconnects within 60 s without further input.
                Assert.True(StubState.WaitFor(() => IniStatus("CONNECT") && s["modems/m1"].Contains("state=Not connected"), 30));
                Assert.True(StubState.WaitFor(() => s["modems/m1"].Contains("state=Connected"), 60));
                StubState.Sc("control MxCellAsstService 133");
                StopService(s);
                Assert.Contains("state=Connected", s["modems/m1"]);
                // Unlike the first test, the stop after control 133 leaves the module connected
                // with bit 0 still set.
                Assert.Equal(1, int.Parse(s["i2c/0-32-0"]) & 1);
            }
        }

        // A powered PCIE module whose alive pin drops on the shutdown command has its power removed.
        [Fact]
        public void SoftPowerOffRemovesPowerOnceTheModuleIsOff()
        {
            using (var s = Module("", ""))
            {
                var model = new MxDeviceMgmtLib.DeviceInfo.ModelInfo();
                MxDeviceMgmtLib.DeviceInfo.GetModelSerial(ref model);
                var sockets = new List<SOCKET_INFO>();
                MxDeviceProfile.GetTotalDeviceProfileInfo(model, ref sockets);
                var module = new ModuleInfo { manufacturer = "Telit", model = "LN940", modemPort1 = 5, modemPort2 = 6 };
                // Single throws unless the profile has exactly one PCIE socket, and the 20 s bound
                // makes a power-off that never returns fail instead of blocking. Ports 5 and 6
                // match COM5 and COM6 above.
                Assert.True(Task.Run(() => MxModulePowerCtrl.SoftPowerOffLte(sockets.Single(x => x.method == "PCIE").pcie, module)).Wait(20000));
                Assert.Equal(0, int.Parse(s["i2c/0-32-0"]) & 1);
            }
        }
    }
}
