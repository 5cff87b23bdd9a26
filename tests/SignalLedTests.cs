/*
 * Runs WirelessSignalDisplaySvc with a cellular module and a Wi-Fi adapter and watches its LED
 * registers follow their signals and go dark on stop. It also checks the service record
 * installutil writes. Two library pieces are tested on their own: the mapping from state and
 * signal text to a level, and the choice of Wi-Fi adapter for each slot. Register values are read
 * back as integers whose bits are the LEDs the class comment lays out.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using MxWirelessSignalLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// WirelessSignalDisplaySvc (013) over MxWirelessSignalLib (012). The DEMO-1000 LED profile puts
    /// the M.2B slot's LEDs 0-2 on bits 0-2 of i2c/0-34-0, the PCIE slot's on its bits 4-6 and the
    /// M.2E slot's on bits 0-2 of i2c/0-34-1. netsh wlan lists a Wi-Fi adapter while its interface
    /// exists: a veth pair here.
    /// </summary>
    public class SignalLedTests
    {
        const string Cell = "class=Net|name=Telit FN990 Mobile Broadband Adapter|location=0000.0014.0000.004.000.000.000.000.000|modem=m1\n";
        const string Wifi = "class=Net|name=Intel(R) Wi-Fi 6E AX211 160MHz|ifname=Wi-Fi-L1|wlan=Primary|state=connected|signal=";
        const string Modem = "state=Connected\nsim1=8988600000000000001\nprovider=Demo\nsignal=";

        /// <summary>
        /// Returns -1 when the register entry is missing or not a number, so polls compare false
        /// instead of throwing; TryParse accepts the trailing newline the tests write.
        /// </summary>
        static int Reg(StubState s, int port)
        {
            int value;
            return int.TryParse(s["i2c/0-34-" + port], out value) ? value : -1;
        }

        [Fact]
        public async Task ServiceShowsEachSlotsSignalFollowsChangesAndTurnsAllOffOnStop()
        {
            // The veth pair must exist before the service starts, since the Wi-Fi adapter is
            // listed only while its interface exists; finally deletes it even when an assertion
            // fails.
            StubState.Ip("link add Wi-Fi-L1 type veth peer name wfl1");
            try
            {
                using (var s = new StubState())
                {
                    s["services/Tca9535InitialService"] = "Status=Running\n";
                    s["modems/m1"] = Modem + "90\n";
                    s["devices"] = Cell + Wifi + "45\n";
                    // 112 sets bits 4 to 6 and 7 sets bits 0 to 2, so every LED starts lit and the
                    // values expected below can only come from the service.
                    s["i2c/0-34-0"] = "112\n";
                    s["i2c/0-34-1"] = "7\n";
                    // Run waits for the service to end, so it runs on a task that is awaited after
                    // the stop; 180 s bounds a service that never ends.
                    var run = Task.Run(() => s.Run("WirelessSignalDisplaySvc", "", timeoutMs: 180000));

                    // 90 %: three LEDs; PCIE empty: off; 45 %: LED 0 only.
                    Assert.True(StubState.WaitFor(() => Reg(s, 0) == 7 && Reg(s, 1) == 1, 30), s["i2c/0-34-0"] + "/" + s["i2c/0-34-1"]);

                    // The service reads the signals again every 30 s: 20 % blinks LED 0, 60 % lights two.
                    s["modems/m1"] = Modem + "20\n";
                    s["devices"] = Cell + Wifi + "60\n";
                    // Polling for up to 45 s gives the next refresh time to land, wherever in the
                    // 30 s cycle the change fell.
                    Assert.True(StubState.WaitFor(() => Reg(s, 1) == 3, 45));
                    // Seeing 1, then 0, then 1 within 3 s each proves that LED 0 is blinking
                    // rather than steadily on or off.
                    Assert.True(StubState.WaitFor(() => Reg(s, 0) == 1, 3) && StubState.WaitFor(() => Reg(s, 0) == 0, 3) && StubState.WaitFor(() => Reg(s, 0) == 1, 3));

                    StubState.Sc("stop MxWirelessSignalDisplaySvc");
                    // Awaiting the run shows that the stop ended the process with code 0 before
                    // the registers are read, so the final zeros are what the service left behind.
                    Assert.Equal(0, (await run).Code);
                    Assert.Equal(0, Reg(s, 0));
                    Assert.Equal(0, Reg(s, 1));
                    Assert.Contains("Status=Stopped", s["services/MxWirelessSignalDisplaySvc"]);
                }
            }
            finally
            {
                StubState.Ip("link del Wi-Fi-L1");
            }
        }

        [Fact]
        public void InstallutilRegistersTheServiceToStartAutomatically()
        {
            using (var s = new StubState())
            {
                // Mono's installutil takes an argument starting with '/' for an option.
                string exe = new Uri(s.Dir + "/").MakeRelativeUri(new Uri(Path.Combine(StubState.Root, "bin", "WirelessSignalDisplaySvc.exe"))).ToString();
                Assert.Equal(0, s.Run("installutil", exe).Code);
                string record = s["services/MxWirelessSignalDisplaySvc"];
                Assert.Contains("Status=Stopped", record);
                Assert.Contains("StartType=Automatic", record);
                Assert.Contains("DisplayName=MxWirelessSignalDisplaySvc", record);
                Assert.Contains("Description=Selmeria Wireless Module Signal Strength LED Display Service", record);
                // The record keeps the absolute path even though installutil was given a relative
                // one.
                Assert.Contains("Path=" + Path.Combine(StubState.Root, "bin", "WirelessSignalDisplaySvc.exe"), record);
            }
        }

        [Theory]
        [InlineData("connected", "85%", SIGNAL_LEVEL.Excellent)]
        [InlineData("Connected", "70%", SIGNAL_LEVEL.Good)]
        [InlineData("connected", "53%", SIGNAL_LEVEL.Fair)]
        [InlineData("connected", "38%", SIGNAL_LEVEL.Poor)]
        [InlineData("connected", "37%", SIGNAL_LEVEL.None)]
        [InlineData("disconnected", "90%", SIGNAL_LEVEL.Disconnect)]
        [InlineData("associating", "", SIGNAL_LEVEL.None)]
        public void SignalBandsAndDisconnectedStates(string state, string signal, SIGNAL_LEVEL level)
        {
            // State is matched without regard to case, and a disconnected state wins over any
            // signal. 38 % against 37 % pins the lower edge of Poor, and an unknown state with no
            // signal gives None.
            Assert.Equal(level, LEDBehaviorLib.GetSignalStrengthLevel(new WirelessInterfaceInfo { state = state, signal = signal }));
        }

        [Fact]
        public void WiFiAdaptersGoOnlyToTheirSlots()
        {
            // The Secondary adapter is listed first, so M.2E must pass over it for the Primary
            // one; PCIE gets the Primary adapter with the other description, and M.2B finds
            // nothing.
            var wifi = new List<WiFiInterfaceInfo>
            {
                new WiFiInterfaceInfo { name = "Wi-Fi 2", description = "Intel(R) Wi-Fi 6E AX211", interfaceType = "Secondary" },
                new WiFiInterfaceInfo { name = "Wi-Fi", description = "Intel(R) Wi-Fi 6E AX211", interfaceType = "Primary" },
                new WiFiInterfaceInfo { name = "Wi-Fi 3", description = "Qualcomm Atheros QCA61x4A Wireless Network Adapter", interfaceType = "Primary" },
            };
            var none = new List<CellInterfaceInfo>();
            var info = new WirelessInfo();
            var found = new WirelessInterfaceInfo();
            // found is reused across calls and each true result overwrites it, so every name check
            // reads the latest match.
            Assert.True(info.GetWirelessInfoBySlot(new SLOT_ENTRY { slotInterface = "M.2E" }, none, wifi, ref found));
            Assert.Equal("Wi-Fi", found.name);
            Assert.True(info.GetWirelessInfoBySlot(new SLOT_ENTRY { slotInterface = "PCIE" }, none, wifi, ref found));
            Assert.Equal("Wi-Fi 3", found.name);
            Assert.False(info.GetWirelessInfoBySlot(new SLOT_ENTRY { slotInterface = "M.2B" }, none, wifi, ref found));
        }
    }
}
