/*
 * Checks that the WMI-backed library calls and the rescan command take their results from a text
 * device list placed in shared test state. Module writes one line per device as pipe-separated
 * key=value fields, all sharing one manufacturer, modem key and USB location. Devices combines a
 * Quectel module on USB port 4, an optional Telit module on port 3, and a plain COM1 serial port.
 * Each test fills the "devices" entry inside a using block so the state is disposed afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using ComPortAccessLibWrap;
using MxCellMgmtLib;
using MxWirelessSignalLib;
using Xunit;

namespace Tests
{
    /// <summary>The WMI queries of 001, 010 and 012, answered by the System.Management stand-in from the device list.</summary>
    public class WmiTests
    {
        /// <summary>
        /// The usb digit becomes the fourth location group, so usb 4 gives
        /// 0000.0014.0000.004.000.000.000.000.000; only a single digit keeps that group three
        /// digits long.
        /// </summary>
        static string Module(string vendor, int usb, string modem, params string[] devices) =>
            string.Concat(devices.Select(d => d + "|location=0000.0014.0000.00" + usb + ".000.000.000.000.000|manufacturer=" + vendor + "|modem=" + modem + "\n"));

        // A Quectel module with two modems on USB port 4, a Telit one on port 3, and a plain serial port.
        static string Devices(bool telit) =>
            Module("Quectel", 4, "q1", "class=Modem|name=Quectel RM520N USB AT Modem|port=COM11", "class=Modem|name=Quectel RM520N Modem|port=COM10",
                "class=Ports|name=Quectel USB NMEA Port (COM12)|port=COM12", "class=Net|name=Quectel RM520N Mobile Broadband Adapter|ifname=Cellular")
            + (telit ? Module("Telit", 3, "t1", "class=Modem|name=Telit LN940 Mobile Broadband Modem|port=COM5", "class=Modem|name=Telit LN940 Modem|port=COM6",
                "class=Net|name=Telit LN940 Mobile Broadband Adapter|ifname=Cellular 2") : "")
            + "class=Ports|name=Communications Port (COM1)|port=COM1\n";

        [Fact]
        public void RescanTakesTheQuectelSecondModemFromWmi()
        {
            using (var s = new StubState())
            {
                s["devices"] = Devices(false);
                // The key suffix q1 matches the modem field that Module gives every Quectel device
                // line.
                s["modems/q1"] = "manufacturer=Quectel\nmodel=RM520N\nsim1=8988000000000000001\n";
                var r = s.Run("mx-cell-asst", "rescan");
                Assert.DoesNotContain("WMI", r.Out);
                // The second modem is listed before the AT modem, which is the reverse of their
                // order in the device list.
                Assert.Contains("Modem             : Quectel RM520N Modem, Quectel RM520N USB AT Modem", r.Out);
                // Port 12 comes from the NMEA device, whose class is Ports rather than Modem.
                Assert.Contains("GPS port          : 12", r.Out);
            }
        }

        // Only the modems' ports, by name; the modems with their location; the adapters that share a modem's location.
        [Fact]
        public void LibraryCallsListTheModules()
        {
            using (var s = new StubState())
            {
                s["devices"] = Devices(true);
                var ports = new List<ComPortAccess.PortInfo>();
                ComPortAccess.GetComPortInfoFromWmi(ref ports);
                // COM1 and the NMEA port are left out because their class is Ports. The expected
                // order is ordinal by port name, so COM10 comes before COM11 and COM5 after both.
                Assert.Equal(new[] { "COM10 Quectel RM520N Modem", "COM11 Quectel RM520N USB AT Modem", "COM5 Telit LN940 Mobile Broadband Modem", "COM6 Telit LN940 Modem" },
                    ports.Select(p => p.portName + " " + p.discription));

                var modems = new List<ModuleInformation.WmiModemDevice>();
                ModuleInformation.GetModemDeviceList(ref modems);
                // Each module contributes its two Modem-class devices, giving four in all.
                Assert.Equal(4, modems.Count);
                Assert.Equal("0000.0014.0000.003.000.000.000.000.000", modems.Single(m => m.friendlyName == "Telit LN940 Modem").location);
                Assert.Equal(2, MxModulePowerCtrl.GetUsbPortInt("USB (1, 0. 1, 2)"));

                // Each adapter is paired with its USB port number, 4 or 3, read from the location
                // it shares with its modems.
                Assert.Equal(new[] { "Quectel RM520N Mobile Broadband Adapter 4", "Telit LN940 Mobile Broadband Adapter 3" },
                    new WirelessInfo().GetModemPnpDeviceList().Select(d => d.friendlyName + " " + d.usbPort));
            }
        }
    }
}
