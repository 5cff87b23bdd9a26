/*
 * Drives the mx-cell-asst tool and the ComPortAccess, MxCellMgmtLib and MxWirelessSignalLib
 * classes against a made-up machine described in a fresh StubState for each test. Machine fills
 * the device list and modem records, rewrites CellularConfig.ini in the shared bin folder and runs
 * rescan, so every test starts from a rescanned config. The static constructor creates the network
 * interface that the adapter line names. Tests then run verbs, read the printed output with
 * carriage returns removed where line breaks matter, and check the ini file and modem records for
 * the state each verb left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ComPortAccessLibWrap;
using Xunit;

namespace Tests
{
    /// <summary>
    /// mx-cell-asst (005) over MxCellMgmtLib (010) and ComPortAccessLib (001): one Telit FN990 in
    /// socket M.2B_1 (USB port 4): modems on COM5 and COM6, NMEA on COM7, its adapter the veth
    /// "Cellular" (10.77.0.2, peer 10.77.0.1); SIM 1 ready, SIM 2 locked by PIN 1234.
    /// </summary>
    public class CellAsstTests
    {
        /// <summary>
        /// The config lives in the shared bin folder rather than the per-test state, so each
        /// Machine call overwrites it and assertions read it back from disk.
        /// </summary>
        static readonly string Ini = Path.Combine(StubState.Root, "bin", "CellularConfig.ini");
        /// <summary>
        /// A common tail for every Telit line: the same location, maker and modem record m1, so all
        /// four devices belong to one module.
        /// </summary>
        const string Loc = "|location=0000.0014.0000.004.000.000.000.000.000|manufacturer=Telit|modem=m1\n";
        // A Quectel RM520N in socket PCIE_1 (USB port 3): one modem port, COM9; its adapter is "Cellular 2".
        const string Quectel = "class=Modem|name=Quectel RM520N Modem|port=COM9|location=0000.0014.0000.003.000.000.000.000.000|manufacturer=Quectel|modem=m2\n" +
            "class=Net|name=Quectel RM520N Adapter|location=0000.0014.0000.003.000.000.000.000.000|manufacturer=Quectel|modem=m2\n";

        /// <summary>
        /// Runs once per test process. It creates the Cellular interface and its peer only when
        /// /sys/class/net has no Cellular entry, so an interface left from an earlier run is
        /// reused.
        /// </summary>
        static CellAsstTests()
        {
            if (!Directory.Exists("/sys/class/net/Cellular"))
                Process.Start("/bin/sh", "-c \"ip link add Cellular type veth peer name cellpeer; ip addr add 10.77.0.2/24 dev Cellular;" +
                    " ip addr add 10.77.0.1/24 dev cellpeer; ip link set Cellular up; ip link set cellpeer up\"").WaitForExit();
        }

        /// <summary>The machine above, its profile (SIM 1, PIN 0000) and check-alive target in the config, and a rescan.</summary>
        static StubState Machine(string modem = "", string target = "10.77.0.1", string more = "")
        {
            var s = new StubState();
            // Two modem ports, an NMEA port and the Net adapter whose ifname is the interface
            // share Loc. The more text is appended unchanged, so a second module can be added.
            s["devices"] = "class=Modem|name=Telit FN990 Modem|port=COM5" + Loc + "class=Modem|name=Telit FN990 Modem #2|port=COM6" + Loc +
                "class=Ports|name=Telit FN990 NMEA (COM7)|port=COM7" + Loc + "class=Net|name=Telit FN990 Adapter|ifname=Cellular" + Loc + more;
            s["modems/m2"] = "manufacturer=Quectel\nmodel=RM520N-GL\nsim1=89886920000000000033\nreboot_seconds=1\n";
            // m1 holds SIM numbers for both slots, a PIN only for slot 2 and a one-second reboot.
            // The modem text comes last so a test can add lines such as state=Connected or slot=2.
            s["modems/m1"] = "manufacturer=Telit\nmodel=FN990A28\nsim1=89886920000000000011\nsim2=89886920000000000022\npin2=1234\n" +
                "provider=Demo Telecom\nsignal=72\nreboot_seconds=1\n" + modem;
            s["modems/m1.nmea"] = "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\n$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A\n";
            // The profile's PIN 0000 differs from the 1234 that slot 2 needs, which the PIN and
            // diagnosis tests rely on. The target parameter sets the ping host.
            File.WriteAllText(Ini, "[Cellular1 Profile]\nInternet APN=internet\nSIM slot=1\nPin code=0000\nIP method=ipv4\n" +
                "[CheckAliveConfig]\nTargetHost=" + target + "\nPingTimeout=1\n");
            // Rescan must list both Telit modem ports as one module before any test goes on.
            Assert.Contains("Modem             : Telit FN990 Modem, Telit FN990 Modem #2", s.Run("mx-cell-asst", "rescan").Out);
            return s;
        }

        /// <summary>
        /// In these cases the interface name 5G is accepted, since switch_sim fails on slot 3
        /// rather than on the name, while Cellular2 without the space names no interface.
        /// </summary>
        [Theory]
        [InlineData("module_info", "Curr SIM slot     : 1")]
        [InlineData("status -i Cellular", "Cellular status: Connected")]
        [InlineData("signal -i Cellular", "Cellular signal strength: 72% (Level: Good)")]
        [InlineData("sim_status -i Cellular", "SIM status:\n+CPIN: READY")]
        [InlineData("switch_sim -i Cellular", "Current SIM slot: 1")]
        [InlineData("switch_sim -i 5G -s 3", "SIM slot index error.")]
        [InlineData("gps_off -i Cellular", "GPS data is off.")]
        [InlineData("cellular_diag -i Cellular", "| Ping Result: Pass")]
        [InlineData("unlock_pin -i Cellular2 -p 1234", "Interface Error!")]
        public void VerbPrintsWhatTheModuleHolds(string args, string expected)
        {
            // Every case gets a modem in the Connected state; \r is removed so expected texts that
            // contain \n match.
            using (var s = Machine("state=Connected\n"))
                Assert.Contains(expected, s.Run("mx-cell-asst", args).Out.Replace("\r", ""));
        }

        [Fact]
        public void RescanWritesTheModuleAndModuleInfoRescansWhenItIsGone()
        {
            // The Quectel module on USB port 6, which no slot of the device profile has, is listed without a slot.
            using (var s = Machine(more: Quectel.Replace("0000.003.", "0000.006.")))
            {
                // Only the model is checked here: a module whose USB port matches no slot must
                // still be written to the config.
                Assert.Contains("Model=RM520N", File.ReadAllText(Ini));
            }
            using (var s = Machine(more: Quectel))
            {
                // With the Quectel on its slot port, the ini gains a second entry, and its single
                // port COM9 fills both Port1 and Port2.
                foreach (var line in new[] { "CellName=Cellular", "Port1=5", "Port2=6", "GPS Port=7", "Slot interface=M.2B_1", "SIM switch method=AT CMD", "Model=FN990",
                    "CellName=Cellular 2", "Port1=9", "Port2=9", "Slot interface=PCIE_1", "Manufacturer=Quectel", "Model=RM520N" })
                    Assert.Contains(line, File.ReadAllText(Ini));
                // Emptying the device list makes module_info find no module and rewrite the config
                // with Count=0.
                s["devices"] = "";
                Assert.Contains("Total Cellular Count: 0", s.Run("mx-cell-asst", "module_info").Out);
                Assert.Contains("Count=0", File.ReadAllText(Ini));
            }
        }

        [Fact]
        public void RebootSendsEachMakersRebootCommand()
        {
            using (var s = Machine(more: Quectel))
            {
                // Each reboot leaves a down_until line in that modem's own record; the Quectel is
                // named by "Cellular 2", quoted because of the space.
                Assert.Contains("Reboot finished.", s.Run("mx-cell-asst", "reboot -i Cellular").Out);
                Assert.Contains("down_until=", s["modems/m1"]);
                Assert.Contains("Reboot finished.", s.Run("mx-cell-asst", "reboot -i \"Cellular 2\"").Out);
                Assert.Contains("down_until=", s["modems/m2"]);
                // A reboot whose ports never vanish ends after the wait for them.
                s["modems/m1"] = s["modems/m1"].Replace("reboot_seconds=1", "reboot_seconds=0");
                Assert.Contains("Reboot finished.", s.Run("mx-cell-asst", "reboot -i Cellular", timeoutMs: 90000).Out);
            }
        }

        [Fact]
        public void AtCommandIsCutFromBetweenTheSingleQuotes()
        {
            using (var s = Machine())
            {
                // The AT command sits inside single quotes within the double-quoted -a argument.
                // The escaped double quotes reach the modem as plain quotes around IP and
                // internet.
                Assert.Contains("\nOK", s.Run("mx-cell-asst", "at -a \"'at+cgdcont=1,\\\"IP\\\",\\\"internet\\\"'\" -p 5").Out);
                // Querying through port 6 reads back the context set through port 5, since both
                // ports belong to modem m1.
                Assert.Contains("+CGDCONT: 1,\"IP\",\"internet\"", s.Run("mx-cell-asst", "at -p 6 -a \"'AT+CGDCONT?'\"").Out);
                // Port 8 belongs to no device, so opening it fails.
                Assert.Contains("AT ERROR: Open port fail!", s.Run("mx-cell-asst", "at -p 8 -a \"'AT'\"").Out);
                // Without single quotes the parsed value is sent.
                Assert.Contains("+CPIN: READY", s.Run("mx-cell-asst", "at -p 5 -a AT+CPIN?").Out);
            }
        }

        [Fact]
        public void SwitchSimRebootsIntoTheOtherSimAndOnlyTheRightPinIsSaved()
        {
            using (var s = Machine())
            {
                // Switching to slot 2 reboots the module, so the run must take over 2000 ms. The
                // slot-2 SIM then reports SIM PIN because its PIN has not been entered yet.
                var watch = Stopwatch.StartNew();
                Assert.Contains("SIM status:\n+CPIN: SIM PIN", s.Run("mx-cell-asst", "switch_sim -i Cellular -s 2").Out.Replace("\r", ""));
                Assert.True(watch.ElapsedMilliseconds > 2000, "waited for the ports to vanish and return");
                Assert.Contains("slot=2", s["modems/m1"]);
                Assert.Contains("SIM slot=2", File.ReadAllText(Ini));

                // A wrong PIN leaves the ini's Pin code at 0000; only the accepted 1234 is
                // written, here through the interface name 5G.
                Assert.Contains("Incorrect PIN", s.Run("mx-cell-asst", "unlock_pin -i Cellular -p 4321").Out);
                Assert.Contains("Pin code=0000", File.ReadAllText(Ini));
                Assert.Contains("Unlock PIN OK", s.Run("mx-cell-asst", "unlock_pin -i 5G -p 1234").Out);
                Assert.Contains("Pin code=1234", File.ReadAllText(Ini));
                Assert.Contains("+CPIN: READY", s.Run("mx-cell-asst", "sim_status -i Cellular").Out);
            }
        }

        [Fact]
        public void DiagnosisShowsWrongPinAndFailedPing()
        {
            using (var s = Machine("slot=2\n", "10.77.0.9"))
            {
                string table = s.Run("mx-cell-asst", "cellular_diag -i Cellular").Out;
                Assert.Contains("| PIN: 0000                  | Verified Incorrect PIN ", table);
                Assert.Contains("| Ping Result: Fail ", table);
            }
        }

        [Fact]
        public void GpsOnStartsTheNmeaSentencesAndGpsOffStopsThem()
        {
            using (var s = Machine())
            {
                // ReadGpsData(7) gives 2 while the two-sentence NMEA record is being sent, and 0
                // after gps_off.
                Assert.Contains("GPS data can be obtained from COM 7", s.Run("mx-cell-asst", "gps_on -i Cellular").Out);
                Assert.Equal(2, ComPortAccess.ReadGpsData(7));
                s.Run("mx-cell-asst", "gps_off -i Cellular");
                Assert.Equal(0, ComPortAccess.ReadGpsData(7));
            }
        }

        // The two sample blocks of MxMbnControl's netsh reading: the first of 14 lines, the second without a connection State line.
        const string MbnSample =
            "Name                   : Cellular\nDescription            : NETGEAR MR6150 SDX55 Module\nAdapter Id             : {D045D3FE-01D6-4929-BE0B-C5B93E64B62F}\n" +
            "LUID                   : 0x000608204A020000\nGUID                   : {cdbc1adc-974d-11e9-19b5-de8808862e77}\nState                  : Connected\n" +
            "bInterfaceNumber       : 0x0\nDevice Type            : GSM\nDevice State           : READY\nState                  : Operational\n" +
            "Manufacturer           : NETGEAR\nModel                  : MR6150\nFirmware Version       : EM060KGLBMR6\nProvider               : Verizon\n\n" +
            "Name                   : Cellular 2\nDescription            : NETGEAR MR6150 SDX55 Module\nAdapter Id             : {ACA7810F-7CB5-436B-89AF-A419E5A272A4}\n" +
            "LUID                   : 0x000608204A020001\nGUID                   : {f02cbb5d-974d-11e9-19b5-de8808862e77}\nbInterfaceNumber       : 0x0\n" +
            "Device Type            : GSM\nDevice State           : READY\nState                  : Operational\nManufacturer           : NETGEAR\n" +
            "Model                  : MR6150\nFirmware Version       : EM060KGLBMR6\nProvider               : Verizon\n";

        // A netsh on PATH that prints the sample and refuses a connect with a capitalised "Error".
        [Fact]
        public void MbnBlocksAreReadByTheirTitlesAndAFailedConnectIsReported()
        {
            // A throwaway folder placed ahead of PATH holds a shell script named netsh.exe. For
            // the connect verb ($2) it prints a failure; otherwise it prints the sample file
            // beside it ($0.out). PATH is restored and the folder deleted in the finally block.
            string dir = Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "netsh.exe"), "#!/bin/sh\ncase \"$2\" in connect) echo 'Connection request failed: Error 0x8054820A';; *) cat \"$0.out\";; esac\n");
                File.WriteAllText(Path.Combine(dir, "netsh.exe.out"), MbnSample);
                Process.Start("chmod", "+x " + Path.Combine(dir, "netsh.exe")).WaitForExit();
                Environment.SetEnvironmentVariable("PATH", dir + ":" + path);

                var cells = new List<MxCellMgmtLib.CellInterfaceInfo>();
                MxCellMgmtLib.MxMbnControl.GetCellInterfaceInfoList(ref cells);
                // Each block gives one entry. In the first, the connection State line that comes
                // before the Operational one is the one used; the second has only the Operational
                // line.
                Assert.Equal(new[] { "Cellular Connected MR6150 Verizon", "Cellular 2 Operational MR6150 Verizon" },
                    cells.Select(c => c.name + " " + c.state + " " + c.model + " " + c.providerName));
                var signalCells = new List<MxWirelessSignalLib.CellInterfaceInfo>();
                new MxWirelessSignalLib.MxNetshControl().GetCellInterfaceInfoList(ref signalCells);
                Assert.Equal(new[] { "Cellular Connected", "Cellular 2 Operational" }, signalCells.Select(c => c.name + " " + c.state));
                // Connect must return false because the reply contains "Error".
                Assert.False(MxCellMgmtLib.MxMbnControl.Connect("Cellular", "MxProfile_internet_Cellular"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LibraryPicksTheFirstModemPortOrAsksForOne()
        {
            using (var s = Machine())
            {
                // The automatic and rescan lookups both pick COM5, the first modem port.
                // SelectModemComPort reads 6 from the replaced standard input, and SetPortNum
                // returns the number it is given.
                Assert.Equal(5, ComPortAccess.AutoSelectModemComPort());
                Assert.Equal(5, ComPortAccess.RescanModem());
                Console.SetIn(new StringReader("6\n\n"));
                Assert.Equal(6, ComPortAccess.SelectModemComPort());
                Assert.Equal(7, ComPortAccess.SetPortNum(7));
                // A holder that died with the port mutex leaves it to the next caller, who sends and frees it.
                var holder = new Thread(() => new Mutex(false, @"Global\MxLibComAccess").WaitOne());
                holder.Start();
                holder.Join();
                string reply = "";
                Assert.Equal(AT_STATUS.OK, ComPortAccess.WriteAtCmdToComPort(5, "AT+CPIN?", ref reply));
                var after = AT_STATUS.DEFAULT;
                var other = new Thread(() => after = ComPortAccess.WriteAtCmdToComPort(5, "AT+CPIN?", ref reply));
                other.Start();
                other.Join();
                Assert.Equal(AT_STATUS.OK, after);
                // With no devices, both lookups return -1.
                s["devices"] = "";
                Assert.Equal(-1, ComPortAccess.AutoSelectModemComPort());
                Assert.Equal(-1, ComPortAccess.RescanModem());
            }
        }
    }
}
