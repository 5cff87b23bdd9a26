/*
 * Works out which wireless module, cellular or Wi-Fi, sits in each hardware slot of the device.
 * GetSlotInfoList reads the per-model JSON profile into SLOT_ENTRY records, and
 * GetSlotWirelessInfoList takes those records, gathers cellular and Wi-Fi interfaces from
 * MxNetshControl and modems from SetupApiCtrl, and pairs each slot with an interface. Cellular
 * matching reads the modemDeviceList field, which only GetSlotWirelessInfoList refills, so that
 * call must come before any direct use of GetCellWirelessInfoBySlot. GetModemPnpDeviceList is a
 * separate WMI-based modem lookup, and the Show methods print the lists to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using Newtonsoft.Json.Linq;

using MxDeviceMgmtLib;
using MxWirelessSignalLib;

namespace MxWirelessSignalLib
{
    public class WirelessInfo
    {
        MxDeviceMgmtLib.Logger logger = new MxDeviceMgmtLib.Logger();

        private static String folderPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The format adds no separator, so this relies on BaseDirectory ending in one;
        /// GetSlotInfoList appends "[model].json" to this base to name the profile file.
        /// </summary>
        private static String profileBase = String.Format("{0}{1}", folderPath, @"SignalLedProfile\SignalLedProfile");

        /// <summary>
        /// Filled by GetSlotInfoList; when the serial number has no entry in the profile, the
        /// "SERIAL0" fallback is written into this field.
        /// </summary>
        private MxDeviceMgmtLib.DeviceInfo.ModelInfo _modelInfo = new MxDeviceMgmtLib.DeviceInfo.ModelInfo();

        MxNetshControl netshControl = new MxNetshControl();
        /// <summary>
        /// Shared between GetSlotWirelessInfoList, which refills it, and GetCellWirelessInfoBySlot,
        /// which matches slots against it by USB port.
        /// </summary>
        private List<ModemDevice> modemDeviceList = new List<ModemDevice>();


        public WirelessInfo()
        {
        }

        /// <summary>
        /// Rebuilds the output list from scratch, with one entry per input slot in the same order;
        /// a slot with no matching interface still gets an entry, with moduleExist false.
        /// </summary>
        public void GetSlotWirelessInfoList(List<SLOT_ENTRY> _slotInfoList, ref List<SlotWirelessInfo> _wirelessSlotList)
        {
            List<CellInterfaceInfo> cellInterfaceInfoList = new List<CellInterfaceInfo>();
            List<WiFiInterfaceInfo> wifiInterfaceInfoList = new List<WiFiInterfaceInfo>();

            // Interfaces are read once per call, so every slot is compared against the same
            // snapshot.
            netshControl.GetCellInterfaceInfoList(ref cellInterfaceInfoList);
            netshControl.GetWiFiInterfaceInfoList(ref wifiInterfaceInfoList);

            _wirelessSlotList.Clear();
            // Cleared before the refill so that modems seen in an earlier call cannot match a slot
            // now.
            modemDeviceList.Clear();

            // This has to happen before the loop because the cellular lookup inside
            // GetWirelessInfoBySlot reads modemDeviceList.
            SetupApiCtrl.GetModemDeviceList(ref modemDeviceList);

            for (int index = 0; index < _slotInfoList.Count; index++)
            {
                SlotWirelessInfo _slotWirelessInfo = new SlotWirelessInfo();

                _slotWirelessInfo.slotInfo = _slotInfoList[index];
                _slotWirelessInfo.moduleExist = GetWirelessInfoBySlot(_slotInfoList[index], cellInterfaceInfoList, wifiInterfaceInfoList, ref _slotWirelessInfo.wirelessInfo);
                _wirelessSlotList.Add(_slotWirelessInfo);
            }

        }

        /// <summary>
        /// Tries cellular first unless the slot is M.2E, then Wi-Fi only if no cellular match was
        /// found and the slot is not M.2B. For example, a PCIE slot with no modem on its port falls
        /// through to the Wi-Fi lookup. An empty list skips its lookup, and on false _wirelessInfo
        /// is left as it was.
        /// </summary>
        public bool GetWirelessInfoBySlot(SLOT_ENTRY _slotInfo, List<CellInterfaceInfo> _cellInfoList, List<WiFiInterfaceInfo> _wifiInfoList, ref WirelessInterfaceInfo _wirelessInfo)
        {
            bool ret;

            ret = false;

            if ((_slotInfo.slotInterface != "M.2E" && _cellInfoList.Count > 0))
            {
                ret = GetCellWirelessInfoBySlot(_slotInfo, _cellInfoList, ref _wirelessInfo);
            }

            if (!ret)
            {
                if ((_slotInfo.slotInterface != "M.2B" && _wifiInfoList.Count > 0))
                {
                    ret = GetWiFiWirelessInfoBySlot(_slotInfo, _wifiInfoList, ref _wirelessInfo);
                }
            }

            return ret;
        }

        /// <summary>
        /// Picks the first modem whose USB port equals either of the slot's ports. For example, a
        /// PCIE slot with usb2Port 5 and usb3Port -1 matches a modem on port 5. It then looks for a
        /// cellular interface whose description equals that modem's friendly name exactly. Only the
        /// first matching modem is tried.
        /// </summary>
        public bool GetCellWirelessInfoBySlot(SLOT_ENTRY _slotInfo, List<CellInterfaceInfo> _cellInfoList, ref WirelessInterfaceInfo _wirelessInfo)
        {
            IEnumerable<ModemDevice> query = modemDeviceList.Where(modem => ((modem.usbPort == _slotInfo.usb2Port) || (modem.usbPort == _slotInfo.usb3Port)));

            if (query.Count() > 0)
            {
                MxWirelessSignalLib.ModemDevice modemDevice = query.FirstOrDefault();
                var cellQuery = _cellInfoList.Where(cell => cell.description == modemDevice.friendlyName);

                if (cellQuery.Count() > 0)
                {
                    var cellInfo = cellQuery.FirstOrDefault();

                    _wirelessInfo.name = cellInfo.name;
                    _wirelessInfo.description = cellInfo.description;
                    _wirelessInfo.state = cellInfo.state;
                    _wirelessInfo.signal = cellInfo.signal;

                    // Only a cellular match is echoed to the console; Wi-Fi matches are not.
                    Console.WriteLine("Add {0}-{1}", _wirelessInfo.name, _wirelessInfo.description);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Wi-Fi adapters are matched by slot type, not by port. A PCIE slot takes the first
        /// adapter whose description contains the Qualcomm Atheros text, and an M.2E slot takes the
        /// first "Primary" adapter whose description contains "Wi-Fi 6E". Any other slot type
        /// returns false.
        /// </summary>
        public bool GetWiFiWirelessInfoBySlot(SLOT_ENTRY _slotInfo, List<WiFiInterfaceInfo> _wifiInfoList, ref WirelessInterfaceInfo _wirelessInfo)
        {
            IEnumerable<WiFiInterfaceInfo> query_atheros = _wifiInfoList.Where(wifiInfo =>
                    wifiInfo.description.Contains("Qualcomm Atheros QCA61x4A")
                );

            IEnumerable<WiFiInterfaceInfo> query_onboard = _wifiInfoList.Where(wifiInfo =>
                    wifiInfo.description.Contains("Wi-Fi 6E") && wifiInfo.interfaceType == "Primary"
                );

            WiFiInterfaceInfo _wifiInfo;

            if ((query_atheros.Count() > 0) && (_slotInfo.slotInterface == "PCIE"))
            {
                _wifiInfo = query_atheros.FirstOrDefault();
            }
            else if ((query_onboard.Count() > 0) && (_slotInfo.slotInterface == "M.2E"))
            {
                _wifiInfo = query_onboard.FirstOrDefault();
            }
            else
            {
                return false;
            }

            _wirelessInfo.name = _wifiInfo.name;
            _wirelessInfo.description = _wifiInfo.description;
            _wirelessInfo.state = _wifiInfo.state;
            _wirelessInfo.signal = _wifiInfo.signal;

            return true;
        }

        /// <summary>
        /// Loads the profile for the current model and fills the list with one SLOT_ENTRY per
        /// wireless module, after clearing it. Entries are looked up as json[model][serial].
        /// </summary>
        public void GetSlotInfoList(ref List<SLOT_ENTRY> _slotInfoList)
        {
            _slotInfoList.Clear();

            DeviceInfo.GetModelInfo(ref _modelInfo);

            string filePath = String.Format("{0}[{1}].json", profileBase, _modelInfo.modelName);

            dynamic json = ReadJson(filePath);

            JToken device = json[_modelInfo.modelName][_modelInfo.serialNumber];

            // A serial with no entry of its own falls back to the shared "SERIAL0" entry; for
            // model "X" with an unlisted serial, the config comes from json["X"]["SERIAL0"].
            if (device == null)
            {
                _modelInfo.serialNumber = "SERIAL0";
            }

            var deviceConfig = json[_modelInfo.modelName][_modelInfo.serialNumber];

            // The module count sets how many "WIRELESS_i" sections are read, with i running from 0
            // to count - 1.
            int numOfWirelessModule = deviceConfig["NUM_OF_WIRELESS_MODULE"];

            for (int i = 0; i < numOfWirelessModule; i++)
            {
                var slotInfo = ReadModuleConfig(deviceConfig, i);
                _slotInfoList.Add(slotInfo);
            }
        }

        /// <summary>
        /// Finds network-class devices whose location contains "0000." and keeps those that share
        /// an identical location string with a modem-class device. The USB port is taken from that
        /// location. The result is returned and does not touch the modemDeviceList field.
        /// </summary>
        public List<ModemPnpDevice> GetModemPnpDeviceList()
        {
            List<ModemPnpDevice> modemDeviceList = new List<ModemPnpDevice>();
            List<PnpDevice> modemSearchDevice = GetPnPSignedDriverInfo("MODEM");
            List<PnpDevice> usbNetSearchDevice = GetPnPSignedDriverInfo("NET");

            IEnumerable<PnpDevice> query_mbb = usbNetSearchDevice.Where(
                device => device.location.Contains("0000."));

            List<PnpDevice> filteredList_mbb = query_mbb.ToList();

            foreach (var usbNet in filteredList_mbb)
            {
                var query_search = modemSearchDevice.Where(
                    modemDevice => modemDevice.location == usbNet.location);

                if (query_search.Count() > 0)
                {
                    Console.WriteLine("GetModemDeviceList usbNet -> {0} - {1}", usbNet.friendlyName, usbNet.location);

                    // The location is split on dots and line breaks, and the fourth token is the
                    // port; "0000.0014.0000.003.000" gives "003", which parses to 3. A location
                    // with fewer than four tokens throws here.
                    string[] words = usbNet.location.Split(new char[] { '\n', '\r', '.' }, StringSplitOptions.RemoveEmptyEntries);
                    int usb_port = -1;
                    // TryParse overwrites the -1 with 0 when the token is not a number.
                    int.TryParse(words[3], out usb_port);

                    ModemPnpDevice modemPnpDevice = new ModemPnpDevice()
                    {
                        friendlyName = usbNet.friendlyName,
                        usbPort = usb_port
                    };

                    modemDeviceList.Add(modemPnpDevice);
                }
            }

            return modemDeviceList;
        }

        /// <summary>
        /// Runs a WMI query on Win32_PnPSignedDriver for one device class, keeping only rows that
        /// have both a name and a location. The class name is placed straight into the WQL text. On
        /// any WMI error the message is printed and an empty list is returned.
        /// </summary>
        private List<PnpDevice> GetPnPSignedDriverInfo(string deviceClass)
        {
            List<PnpDevice> pnpDevice = new List<PnpDevice>();
            string basicQuery = "SELECT FriendlyName, Location From Win32_PnPSignedDriver ";
            string query = String.Format("{0} WHERE DeviceClass = '{1}' ", basicQuery, deviceClass);

            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // ToList materializes the rows before the searcher is disposed at the end of
                    // the using block.
                    pnpDevice = searcher.Get().Cast<ManagementBaseObject>()
                                           .Where(x => x["FriendlyName"] != null && x["Location"] != null)
                                           .Select(x => new PnpDevice
                                           {
                                               friendlyName = Convert.ToString(x["FriendlyName"]),
                                               location = Convert.ToString(x["Location"])
                                           })
                                           .ToList();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + e.Message);
            }

            return pnpDevice;
        }

        /// <summary>
        /// Besides the interface fields, prints each entry's slotInfo with its interface, LED
        /// method and both USB ports.
        /// </summary>
        public void ShowAllWirelessInterfaceInfo(List<WirelessInterfaceInfo> _wirelessInfoList)
        {
            Console.WriteLine();
            Console.WriteLine("Wireless Interface:");

            foreach (var x in _wirelessInfoList)
            {
                var _wirelessInfo = x;
                Console.WriteLine("Name        :{0}", _wirelessInfo.name);
                Console.WriteLine("Description :{0}", _wirelessInfo.description);
                Console.WriteLine("State       :{0}", _wirelessInfo.state);
                Console.WriteLine("Signal      :{0}", _wirelessInfo.signal);

                Console.WriteLine("Interface   :{0}", _wirelessInfo.slotInfo.slotInterface);
                Console.WriteLine("method      :{0}", _wirelessInfo.slotInfo.method);
                Console.WriteLine("usb2Port    :{0}, usb3Port :{1}", _wirelessInfo.slotInfo.usb2Port, _wirelessInfo.slotInfo.usb3Port);
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Unlike the other Show methods, this one also writes each cellular name and description
        /// to the event log.
        /// </summary>
        public void ShowCellInterfaceInfo(List<CellInterfaceInfo> cellInfoList)
        {
            logger.LogEvent(String.Format("ShowCellInterfaceInfo - Cellular:"));
            Console.WriteLine();
            Console.WriteLine("Cellular:");

            foreach (var x in cellInfoList)
            {
                var _cellInfo = x;
                logger.LogEvent(String.Format("{0} - {1}", _cellInfo.name, _cellInfo.description));

                Console.WriteLine("Name        :{0}", _cellInfo.name);
                Console.WriteLine("Description :{0}", _cellInfo.description);
                Console.WriteLine("State       :{0}", _cellInfo.state);
                Console.WriteLine("Signal      :{0}", _cellInfo.signal);

                Console.WriteLine();
            }
        }

        public void ShowWiFiInterfaceInfo(List<WiFiInterfaceInfo> wifiInfoList)
        {
            Console.WriteLine();
            Console.WriteLine("WiFi:");

            foreach (var x in wifiInfoList)
            {
                var _wifiInfo = x;
                Console.WriteLine("Name        :{0}", _wifiInfo.name);
                Console.WriteLine("Description :{0}", _wifiInfo.description);
                Console.WriteLine("State       :{0}", _wifiInfo.state);
                Console.WriteLine("Signal      :{0}", _wifiInfo.signal);

                Console.WriteLine();
            }
        }
        /// <summary>
        /// The name, description, state and signal are printed even when moduleExist is false, so
        /// those lines show whatever the entry's wirelessInfo holds.
        /// </summary>
        public void ShowAllSlotWirelessInfo(List<SlotWirelessInfo> _slotWirelessInfoList)
        {
            Console.WriteLine();
            Console.WriteLine("All Slot Wireless Info:");

            foreach (var x in _slotWirelessInfoList)
            {
                var _slotWirelessInfo = x;
                Console.WriteLine("Interface:{0}", _slotWirelessInfo.slotInfo.slotInterface);

                Console.WriteLine("{0}", _slotWirelessInfo.moduleExist ? "Module Exist" : "No Module");

                Console.WriteLine("Wireless Name:{0} - {1}", _slotWirelessInfo.wirelessInfo.name, _slotWirelessInfo.wirelessInfo.description);

                Console.WriteLine("State:{0} - {1}", _slotWirelessInfo.wirelessInfo.state, _slotWirelessInfo.wirelessInfo.signal);
                Console.WriteLine();
            }
        }

        public void ShowAllSlotInfo(List<SLOT_ENTRY> _slotInfoList)
        {
            Console.WriteLine();
            Console.WriteLine("All Slot Info:");
            Console.WriteLine();
            foreach (var x in _slotInfoList)
            {
                var _slotInfo = x;
                Console.WriteLine("Interface    :{0}", _slotInfo.slotInterface);
                Console.WriteLine("method:{0}, usb2Port:{1}, usb3Port:{2}, ledCount:{3}",
                    _slotInfo.method,
                    _slotInfo.usb2Port,
                    _slotInfo.usb3Port,
                    _slotInfo.ledCount);

                // The LED map is printed only for this method, the only one for which
                // ReadModuleConfig fills cp2112Tca9535Led with ledCount entries.
                if (_slotInfo.method == "cp2112_tca9535")
                {
                    for (int i = 0; i < _slotInfo.ledCount; i++)
                    {
                        Console.WriteLine("LED{0}, cp2112_index={1}, tca9535_address={2}, port={3}, bit={4}, active={5}",
                            i,
                            _slotInfo.cp2112Tca9535Led[i].cp2112Index,
                            _slotInfo.cp2112Tca9535Led[i].tca9535Address,
                            _slotInfo.cp2112Tca9535Led[i].port,
                            _slotInfo.cp2112Tca9535Led[i].bit,
                            _slotInfo.cp2112Tca9535Led[i].active);
                    }
                }
                Console.WriteLine();

            }
        }

        /// <summary>
        /// WIRELESS_INTERFACE and LED_METHOD are arrays whose element i holds a "WIRELESS_i" key,
        /// and the module's own settings sit in a top-level "WIRELESS_i" section. For moduleIndex 1
        /// the interface comes from json["WIRELESS_INTERFACE"][1]["WIRELESS_1"].
        /// </summary>
        private SLOT_ENTRY ReadModuleConfig(dynamic json_device, int moduleIndex)
        {
            SLOT_ENTRY _slotInfo = new SLOT_ENTRY();
            //initial value;
            string moduleKey = String.Format("WIRELESS_{0}", moduleIndex);

            _slotInfo.slotInterface = json_device["WIRELESS_INTERFACE"][moduleIndex][moduleKey];
            _slotInfo.method = json_device["LED_METHOD"][moduleIndex][moduleKey];
            _slotInfo.ledCount = json_device[moduleKey]["LED_COUNT"];
            // Ports default to -1. M.2B slots read both ports, PCIE reads only USB2, and any other
            // interface keeps -1 for both.
            _slotInfo.usb3Port = -1;
            _slotInfo.usb2Port = -1;

            if (_slotInfo.slotInterface == "M.2B")
            {
                _slotInfo.usb3Port = json_device[moduleKey]["USB3_PORT"];
                _slotInfo.usb2Port = json_device[moduleKey]["USB2_PORT"];
            }

            if (_slotInfo.slotInterface == "PCIE")
            {
                _slotInfo.usb2Port = json_device[moduleKey]["USB2_PORT"];
            }

            if (_slotInfo.method == "cp2112_tca9535")
            {
                _slotInfo.cp2112Tca9535Led = ReadCP2112Tca9535LedInfo(json_device[moduleKey], _slotInfo.ledCount);
            }
            return _slotInfo;
        }

        /// <summary>
        /// Reads LED0 through LED{ledCount-1} from the module's LED_ADDRESS object, one array
        /// element per LED, with the keys spelled exactly as the profile has them. A ledCount of 0
        /// gives an empty array.
        /// </summary>
        private CP2112_TCA9535_LED[] ReadCP2112Tca9535LedInfo(dynamic json_device, int ledCount)
        {
            CP2112_TCA9535_LED[] cp2112Tca9535Led = new CP2112_TCA9535_LED[ledCount];
            for (int i = 0; i < ledCount; i++)
            {
                string ledIndex = String.Format("LED{0}", i);
                cp2112Tca9535Led[i].cp2112Index = json_device["LED_ADDRESS"][ledIndex]["CP2112_INDEX"];
                cp2112Tca9535Led[i].tca9535Address = json_device["LED_ADDRESS"][ledIndex]["ADRESS"];
                cp2112Tca9535Led[i].port = json_device["LED_ADDRESS"][ledIndex]["PORT"];
                cp2112Tca9535Led[i].bit = json_device["LED_ADDRESS"][ledIndex]["BIT"];
                cp2112Tca9535Led[i].active = json_device["LED_ADDRESS"][ledIndex]["ACTIVE"];
            }
            return cp2112Tca9535Led;
        }

        /// <summary>
        /// Reads the whole file and parses it into a JToken, which the caller indexes dynamically.
        /// Malformed JSON makes Parse throw, and that exception is not caught here.
        /// </summary>
        private object ReadJson(string filePath)
        {
            String jsonString = "";

            try
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    jsonString = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // The read error is printed and passed on, not parsed as an empty string.
                throw;
            }
            return JToken.Parse(jsonString);
        }

        /// <summary>
        /// One modem found by GetModemPnpDeviceList, holding the network adapter's friendly name
        /// and the port parsed from its location.
        /// </summary>
        public struct ModemPnpDevice
        {
            public string friendlyName;
            public int usbPort;
        }

        /// <summary>
        /// One row from the WMI driver query, holding its FriendlyName and Location as strings.
        /// </summary>
        public struct PnpDevice
        {
            public string friendlyName;
            public string location;
        }

    }


}
