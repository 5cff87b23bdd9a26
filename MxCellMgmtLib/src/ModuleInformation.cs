/*
 * Discovers the cellular modules attached to the device, describes each one as a ModuleInfo, and
 * keeps that list in CellularConfig.ini beside the executable. GetModuleInfoList reads the list
 * back from the INI. It falls back to RescanModuleInfoList when the INI holds no modules or names
 * a cell interface the mobile broadband layer no longer reports. A rescan enumerates modem devices
 * through SetupApi and merges each with the WMI driver entries at the same USB location. It then
 * asks the module for its model by AT command, maps its USB port to a slot in the device JSON
 * profile, and sorts and writes the list back to the INI. The INI reader and writer share one
 * section and key layout, and the static model info is filled before the device JSON is loaded.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using MxDeviceMgmtLib;
using static MxDeviceMgmtLib.DeviceInfo;
using ComPortAccessLibWrap;

namespace MxCellMgmtLib
{
    /// <summary>
    /// All members are static and share the INI path and model info fields; the instance
    /// constructor only resets the shared model info.
    /// </summary>
    public class ModuleInformation
    {
        private static string deviceConfigFile = "MxDeviceProfile\\DeviceConfig.json";
        private static string cellConfigFile = "CellularConfig.ini";
        private static string folderPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The INI path is fixed once, at type initialisation, from the application base directory,
        /// so every read and write in the class goes to the same file.
        /// </summary>
        private static string cellConfigPath = string.Format("{0}\\{1}", folderPath, cellConfigFile);
        public static MxDeviceMgmtLib.Logger logger = new MxDeviceMgmtLib.Logger();
        /// <summary>
        /// Shared by every call: both GetTotalModemInfo overloads refill it through
        /// DeviceInfo.GetModelSerial before loading the device JSON for that model name.
        /// </summary>
        private static DeviceInfo.ModelInfo _modelInfo = new DeviceInfo.ModelInfo();

        [DllImport("Kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Copies the value for the section and key into retVal, or the default when the key or
        /// file is missing; callers pass 255 as size on 256-capacity buffers, so longer values are
        /// cut.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public ModuleInformation()
        {
            // Creating an instance clears the model name and serial held in the static field,
            // which affects every later static caller until GetModelSerial refills it.
            _modelInfo.modelName = string.Empty;
            _modelInfo.serialNumber = string.Empty;
        }

        /// <summary>
        /// Fills a connection profile from the INI section named after the WWAN adapter plus "
        /// Profile"; for adapter "X" the section is "X Profile". Missing keys read as empty
        /// strings.
        /// </summary>
        public static void GetProfileInfoByWwanAdapter(string wwanAdapter, ref ConnectProfile _profileInfo)
        {
            // One buffer is reused; each read overwrites it, so each value is copied out with
            // ToString before the next call.
            StringBuilder buf = new StringBuilder(256);
            GetPrivateProfileString(wwanAdapter + " Profile", "CellName", "", buf, 255, cellConfigPath);
            _profileInfo.cellName = buf.ToString();
            GetPrivateProfileString(wwanAdapter + " Profile", "Internet APN", "", buf, 255, cellConfigPath);
            _profileInfo.internetApn = buf.ToString();
            GetPrivateProfileString(wwanAdapter + " Profile", "Attach APN", "", buf, 255, cellConfigPath);
            _profileInfo.attachApn = buf.ToString();
            GetPrivateProfileString(wwanAdapter + " Profile", "SIM slot", "", buf, 255, cellConfigPath);
            // TryParse writes 0 into sim_slot when the value is missing or not a number.
            int.TryParse(buf.ToString(), out _profileInfo.sim_slot);
            GetPrivateProfileString(wwanAdapter + " Profile", "Pin code", "", buf, 255, cellConfigPath);
            _profileInfo.pin_code = buf.ToString();
            GetPrivateProfileString(wwanAdapter + " Profile", "IP method", "", buf, 255, cellConfigPath);
            _profileInfo.ip_method = buf.ToString();
        }

        /// <summary>
        /// Re-detects modules until CheckModuleInfoValid reports that no rescan is needed or three
        /// scans have run. Each scan clears the list, detects the hardware again and overwrites the
        /// INI, so the INI holds the result of the last scan.
        /// </summary>
        public static void RescanModuleInfoList(ref List<ModuleInfo> _moduleInfoList)
        {
            int rescanCount = 0;
            var result = false;
            do
            {
                _moduleInfoList.Clear();

                GetNewModuleInfoList(ref _moduleInfoList);

                result = CheckModuleInfoValid(_moduleInfoList);

                rescanCount++;

                // The one-second pause follows every scan, the last one included, so a full run of
                // three scans adds three seconds.
                System.Threading.Thread.Sleep(1000);

            } while (result == true && rescanCount < 3);
        }

        /// <summary>
        /// Returns true when the list needs a rescan, not when it is valid. That happens when any
        /// module's cell name lacks "Cellular" or its model is not in its manufacturer's support
        /// list. An empty list returns false.
        /// </summary>
        public static bool CheckModuleInfoValid(List<ModuleInfo> _moduleInfoList)
        {
            // These queries are deferred: they run when Count is called below, and the
            // support-list lookup runs once per module at that point.
            var _nonCellularList = _moduleInfoList.Where(module => !module.cellName.Contains("Cellular"));

            // Each module's model is checked against its own manufacturer's list, so a model that
            // list does not contain counts as a mismatch, including an empty model string.
            var _unsupportedModelList = _moduleInfoList.Where(module =>
            {
                List<string> supportModelList = new List<string>();
                MxModuleProfile.GetSupportModleList(module.manufacturer, ref supportModelList);
                return !supportModelList.Contains(module.model);
            });

            List<string> supportVender = new List<string>();
            MxModuleProfile.GetSupportVendorList(ref supportVender);

            // Because || stops at the first true term, the model check does not run once a
            // non-cellular name has been found.
            if (_nonCellularList.Count() > 0 || _unsupportedModelList.Count() > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the saved INI list and only touches the hardware when the INI has no modules or
        /// one of its cell names is no longer reported.
        /// </summary>
        public static void GetModuleInfoList(ref List<ModuleInfo> _moduleInfoList)
        {
            GetModuleInfoListFromConfig(ref _moduleInfoList);

            if (_moduleInfoList.Count == 0)
            {
                RescanModuleInfoList(ref _moduleInfoList);
            }
            else
            {
                // Each saved cell name is searched for in the full MBN interface text; an empty
                // saved name always counts as found, since every string contains the empty string.
                string content = MxMbnControl.GetMbnAllInterfaceInfo();
                foreach (var module in _moduleInfoList)
                {
                    if (!content.Contains(module.cellName))
                    {
                        // The break is needed because the rescan clears and refills the very list
                        // this foreach is walking; one missing name triggers exactly one rescan.
                        RescanModuleInfoList(ref _moduleInfoList);
                        break;
                    }
                }
            }          
        }

        /// <summary>
        /// Rebuilds the list from the INI written by SaveModuleInfoToConfig. The Count under
        /// CellInterface gives N, and sections Cellular1 through CellularN each hold one module,
        /// keyed exactly as the writer keys them. A missing or non-numeric Count leaves the list
        /// empty.
        /// </summary>
        public static void GetModuleInfoListFromConfig(ref List<ModuleInfo> _moduleInfoList)
        {
            // The list is cleared first, so a bad Count gives the caller an empty list rather than
            // stale entries.
            _moduleInfoList.Clear();

            StringBuilder buf = new StringBuilder(256);
            int moduleCount = 0;

            GetPrivateProfileString("CellInterface", "Count", "", buf, 255, cellConfigPath);
            if(int.TryParse(buf.ToString(), out moduleCount))
            {
                for (int i = 0; i < moduleCount; i++)
                {
                    ModuleInfo _moduleInfo = new ModuleInfo();

                    StringBuilder buf2 = new StringBuilder(256);

                    // Section numbers are 1-based: i = 0 reads Cellular1.
                    GetPrivateProfileString("Cellular" + (i + 1).ToString() , "Print", "", buf2, 255, cellConfigPath);
                    _moduleInfo.print = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "CellName", "", buf2, 255, cellConfigPath);
                    _moduleInfo.cellName = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "Model", "", buf2, 255, cellConfigPath);
                    _moduleInfo.model = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "Modem1", "", buf2, 255, cellConfigPath);
                    _moduleInfo.modemName1 = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "Modem2", "", buf2, 255, cellConfigPath);
                    _moduleInfo.modemName2 = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "Port1", "", buf2, 255, cellConfigPath);
                    // Numeric keys go through TryParse, which stores 0 for a missing or
                    // non-numeric value.
                    int.TryParse(buf2.ToString(), out _moduleInfo.modemPort1);

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "Port2", "", buf2, 255, cellConfigPath);
                    int.TryParse(buf2.ToString(), out _moduleInfo.modemPort2);

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "Slot interface", "", buf2, 255, cellConfigPath);
                    _moduleInfo.slotInterface = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "SIM slot count", "", buf2, 255, cellConfigPath);
                    _moduleInfo.sim_slot_count = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "SIM switch method", "", buf2, 255, cellConfigPath);
                    _moduleInfo.sim_switch_method = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "GPS Port", "", buf2, 255, cellConfigPath);
                    int.TryParse(buf2.ToString(), out _moduleInfo.gpsPort);

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "Manufacturer", "", buf2, 255, cellConfigPath);
                    _moduleInfo.manufacturer = buf2.ToString();

                    GetPrivateProfileString("Cellular" + (i + 1).ToString(), "WWAN Adapter", "", buf2, 255, cellConfigPath);
                    _moduleInfo.wwanAdapter = buf2.ToString();

                    // usbPort is not among the saved keys, so modules read from the INI keep the
                    // default usbPort.
                    _moduleInfoList.Add(_moduleInfo);
                }
            }
        }

        /// <summary>
        /// Builds a fresh list from the hardware and persists it, so every call rewrites the INI.
        /// </summary>
        public static void GetNewModuleInfoList(ref List<ModuleInfo> _moduleInfoList)
        {
            _moduleInfoList.Clear();

            //Get Modem device
            List<SetupDiDeviceInfo> _setupDiModemList = new List<SetupDiDeviceInfo>();
            SetupApiCtrl.GetModemDeviceList(ref _setupDiModemList);

            // Sorting by friendly name fixes which of two modems sharing a location is seen first.
            // That modem becomes modemName1 and the other is skipped as its modemName2.
            _setupDiModemList.Sort((x, y) => x.friendlyName.CompareTo(y.friendlyName));

            GetTotalModemInfo(_setupDiModemList, ref _moduleInfoList);

            try
            {
                // The sort compares cellName strings, and a null cellName makes CompareTo throw.
                // The catch logs the error, and the list is still saved below.
                _moduleInfoList.Sort((x, y) => x.cellName.CompareTo(y.cellName));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Sort _moduleInfoList Ex:");
                Console.WriteLine(ex.Message.ToString());
            }

            SaveModuleInfoToConfig(_moduleInfoList);
        }

        #region MxDeviceManager

        /// <summary>
        /// Turns the SetupApi modem list into modules, one per physical module. Each modem is first
        /// checked against the modemName2 of modules already built, so the second modem of a
        /// two-modem module adds no entry of its own.
        /// </summary>
        public static void GetTotalModemInfo(List<SetupDiDeviceInfo> _setupDiModemList, ref List<ModuleInfo> _moduleList)
        {
            // The model name read here selects the device JSON that maps USB ports to slots.
            DeviceInfo.GetModelSerial(ref _modelInfo);
            var path = string.Format("{0}\\MxDeviceProfile\\\\DeviceConfigProfile[{1}].json", folderPath, _modelInfo.modelName);
            var json_device = MxDeviceProfile.ReadModelJsonDevice(_modelInfo);

            foreach (var _modem in _setupDiModemList)
            {
                var _modem2Matches = _moduleList.Where(module => module.modemName2 == _modem.friendlyName);

                if (_moduleList.Count == 0 || _modem2Matches.Count() == 0)
                {
                    var tempModuleInfo = new ModuleInfo();

                    tempModuleInfo.modemName1 = _modem.friendlyName;
                    tempModuleInfo.usbPort = GetUsbPortInt(_modem.location);
                    // WMI is queried after modemName1 is set, because it uses that name to tell
                    // the second modem apart. Its adapter and GPS values are then overwritten by
                    // the SetupApi lookups below.
                    GetModuleInfoByUsbLocationFromWmi(_modem.location, ref tempModuleInfo);

                    tempModuleInfo.wwanAdapter = GetAdapterNameByUsbLocation(_modem.location);
                    tempModuleInfo.gpsPort = GetGpsPortByUsbLocation(_modem.location);
                    tempModuleInfo.modemPort1 = GetPortInt(_modem.portName);

                    // Only two manufacturer strings are recognised; for any other, the
                    // manufacturer field keeps its default value.
                    if (_modem.manufacture.Contains("Telit"))
                    {
                        tempModuleInfo.manufacturer = "Telit";
                    }
                    else if (_modem.manufacture.Contains("Quectel"))
                    {
                        tempModuleInfo.manufacturer = "Quectel";
                    }

                    if (tempModuleInfo.manufacturer.Contains("Telit"))
                    {
                        // For the first vendor, the second modem is the other SetupApi modem at
                        // the same USB location, and its COM port becomes modemPort2.
                        var result = _setupDiModemList.Where(diModem => diModem.location == _modem.location && diModem.friendlyName != _modem.friendlyName);
                        var secondModem = result.FirstOrDefault();
                        tempModuleInfo.modemName2 = secondModem.friendlyName;

                        tempModuleInfo.modemPort2 = GetPortInt(_setupDiModemList.Find(modem => modem.friendlyName == tempModuleInfo.modemName2).portName);
                    }
                    else if(tempModuleInfo.manufacturer.Contains("Quectel"))
                    {
                        tempModuleInfo.manufacturer = "Quectel";
                        // For the second vendor no second modem is looked up; modemPort2 repeats
                        // modemPort1.
                        tempModuleInfo.modemPort2 = tempModuleInfo.modemPort1;
                    }

                    // The slot name comes from matching usbPort against the JSON port numbers;
                    // GetModuleSlotInterface decides which match wins.
                    tempModuleInfo.slotInterface = GetModuleSlotInterface(json_device, tempModuleInfo.usbPort);
                    // The slot name from GetModuleSlotInterface is the key into the device JSON,
                    // so an unmatched USB port looks up an empty-string key and leaves these null.
                    tempModuleInfo.sim_slot_count = json_device[tempModuleInfo.slotInterface]?["NUM_OF_SIM_SLOT"];
                    tempModuleInfo.sim_switch_method = json_device[tempModuleInfo.slotInterface]?["SIM_SWITCH_METHOD"];
                    tempModuleInfo.print = json_device[tempModuleInfo.slotInterface]?["PRINT"];

                    var _cellInterfaceInfo = new CellInterfaceInfo();
                    // The cell name comes from the MBN interface whose description matches the
                    // WWAN adapter name; CheckModuleInfoValid later requires it to contain
                    // "Cellular".
                    MxMbnControl.GetCellInterfaceInfoByDescription(tempModuleInfo.wwanAdapter, ref _cellInterfaceInfo);
                    tempModuleInfo.cellName = _cellInterfaceInfo.name;

                    // The model is read on modemPort1 and must appear in the support list for the
                    // detected manufacturer; otherwise it is empty.
                    tempModuleInfo.model = GetModuleIdentificationFromAtCmd(tempModuleInfo.manufacturer, tempModuleInfo.modemPort1);
                    // For this one model the GPS port is replaced by modemPort1, overriding the
                    // NMEA port found earlier.
                    if(tempModuleInfo.model == "LE910C4-WWXD")
                    {
                        tempModuleInfo.gpsPort = tempModuleInfo.modemPort1;
                    }

                    _moduleList.Add(tempModuleInfo);
                }
            }
        }

        #endregion

        #region WMI

        public struct PcbInfo
        {
            public string modelNameEng;
            public string modelNameNum;
            public string pcbSerial;
            public string pcbType;
            public string pcbVersion;
        }

        /// <summary>
        /// One WMI MODEM entry as filled by GetModemDeviceList; manufacturer is null when WMI
        /// reports none.
        /// </summary>
        public struct WmiModemDevice
        {
            public string friendlyName;
            public string location;
            public string manufacturer;
        }

        /// <summary>
        /// Performs the same merge as the SetupApi overload, but driven by WMI entries. Modem COM
        /// ports come from matching SetupApi port descriptions to friendly names. The manufacturer
        /// comes from an AT query instead of the driver string, and the WWAN adapter and GPS port
        /// come only from the WMI lookup.
        /// </summary>
        public static void GetTotalModemInfo(List<WmiModemDevice> _wmiModemList, ref List<ModuleInfo> _moduleList)
        {
            DeviceInfo.GetModelSerial(ref _modelInfo);
            var path = string.Format("{0}\\MxDeviceProfile\\\\DeviceConfigProfile[{1}].json", folderPath, _modelInfo.modelName);
            var json_device = MxDeviceProfile.ReadModelJsonDevice(_modelInfo);

            var mbnCtrl = new MxMbnControl();

            var comPortInfoList = new List<ComPortAccess.PortInfo>();
            // Port info is read once before the loop and searched by description for each modem.
            ComPortAccess.GetComPortInfoBySetupApi(ref comPortInfoList);

            foreach (var _modem in _wmiModemList)
            {
                var _modem2Matches = _moduleList.Where(module => module.modemName2 == _modem.friendlyName);

                if (_moduleList.Count == 0 || _modem2Matches.Count() == 0)
                {
                    ModuleInfo tempModuleInfo = new ModuleInfo();

                    tempModuleInfo.modemName1 = _modem.friendlyName;
                    tempModuleInfo.usbPort = GetUsbPortInt(_modem.location);
                    GetModuleInfoByUsbLocationFromWmi(_modem.location, ref tempModuleInfo);

                    // The modem's COM port is the port whose SetupApi description equals
                    // modemName1; GetPortInt strips the first three characters, so "COM4" gives 4.
                    tempModuleInfo.modemPort1 = GetPortInt(comPortInfoList.Find(portInfo => portInfo.discription == tempModuleInfo.modemName1).portName);

                    // The manufacturer is the first supported vendor name found in the module's AT
                    // reply, or empty after three failed tries.
                    tempModuleInfo.manufacturer = GetModuleManufacturerFromAtCmd(tempModuleInfo.modemPort1);

                    if (tempModuleInfo.manufacturer.Contains("Telit"))
                    {
                        // Here modemName2 was set by the WMI step from the other MODEM entry at
                        // the same location, and its description locates the second COM port.
                        tempModuleInfo.modemPort2 = GetPortInt(comPortInfoList.Find(portInfo => portInfo.discription == tempModuleInfo.modemName2).portName);
                    }
                    else if (tempModuleInfo.manufacturer.Contains("Quectel"))
                    {
                        tempModuleInfo.manufacturer = "Quectel";
                        tempModuleInfo.modemPort2 = tempModuleInfo.modemPort1;
                    }

                    tempModuleInfo.slotInterface = GetModuleSlotInterface(json_device, tempModuleInfo.usbPort);
                    tempModuleInfo.sim_slot_count = json_device[tempModuleInfo.slotInterface]?["NUM_OF_SIM_SLOT"];
                    tempModuleInfo.sim_switch_method = json_device[tempModuleInfo.slotInterface]?["SIM_SWITCH_METHOD"];
                    tempModuleInfo.print = json_device[tempModuleInfo.slotInterface]?["PRINT"];

                    var _cellInterfaceInfo = new CellInterfaceInfo();
                    // wwanAdapter here is only what the WMI step found as the NET entry; if there
                    // was none, the field's default is passed as the description.
                    MxMbnControl.GetCellInterfaceInfoByDescription(tempModuleInfo.wwanAdapter, ref _cellInterfaceInfo);
                    tempModuleInfo.cellName = _cellInterfaceInfo.name;

                    tempModuleInfo.model = GetModuleIdentificationFromAtCmd(tempModuleInfo.manufacturer, tempModuleInfo.modemPort1);
                    if (tempModuleInfo.model == "LE910C4-WWXD")
                    {
                        tempModuleInfo.gpsPort = tempModuleInfo.modemPort1;
                    }

                    Console.WriteLine("  Add {0} - {1}", tempModuleInfo.cellName, tempModuleInfo.modemName1);

                    _moduleList.Add(tempModuleInfo);

                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the friendly name of the first SetupApi modem adapter at the given USB location,
        /// or an empty string when none matches. Each call enumerates the adapters again.
        /// </summary>
        public static string GetAdapterNameByUsbLocation(string usbLocation)
        {
            String retVal = string.Empty;

            List<SetupDiDeviceInfo> _setupDiModemAdapterList = new List<SetupDiDeviceInfo>();
            SetupApiCtrl.GetModemAdapterList(ref _setupDiModemAdapterList);

            var result = _setupDiModemAdapterList.Where(modemAdapter => modemAdapter.location == usbLocation);

            if (result.Count() > 0)
            {
                retVal = result.FirstOrDefault().friendlyName;
            }

            return retVal;
        }

        /// <summary>
        /// Finds the first port at the USB location whose name contains NMEA and parses its COM
        /// number; returns -1 when there is no such port.
        /// </summary>
        public static int GetGpsPortByUsbLocation(string usbLocation)
        {
            int retVal = -1;

            List<SetupDiDeviceInfo> _setupDiModulePortInfoList = new List<SetupDiDeviceInfo>();
            SetupApiCtrl.GetModulePortList(ref _setupDiModulePortInfoList);

            var result = _setupDiModulePortInfoList.Where(_port => _port.location == usbLocation && _port.friendlyName.Contains("NMEA"));

            if (result.Count() > 0)
            {
                var findPort = result.FirstOrDefault();

                var portName = findPort.friendlyName;
                // Example: "NMEA Port (COM7)" gives the position of the last "(", so Substring
                // yields "(COM7)". Trimming gives "COM7", removing three characters gives "7", and
                // the result is 7.
                var start = portName.LastIndexOf('(');
                char[] charsToTrim = { '(', ')' };
                portName = portName.Substring(start).Trim(charsToTrim);
                portName = portName.Remove(0, 3);

                // If the digits do not parse, TryParse stores 0, replacing the -1 default.
                int.TryParse(portName, out retVal);
            }

            return retVal;
        }


        /// <summary>
        /// Asks the module for its manufacturer by AT command up to three times, pausing 200 ms
        /// before each try. A reply counts only if it contains OK and a supported vendor name. The
        /// first vendor in list order that appears is returned, so list order settles a reply
        /// naming two vendors. After three misses it returns an empty string.
        /// </summary>
        public static string GetModuleManufacturerFromAtCmd(int modem_port)
        {
            var content = string.Empty;
            var atCmdRetry = 0;
            List<string> atCmdVenderList = new List<string>();
            MxModuleProfile.GetSupportVendorList(ref atCmdVenderList);

            do
            {
                System.Threading.Thread.Sleep(200);

                content = MxModuleControl.GetModuleManufacturer(modem_port);

                if (content.Contains("OK"))
                {
                    foreach (var _vender in atCmdVenderList)
                    {
                        if (content.Contains(_vender))
                        {
                            return _vender;
                        }
                    }
                }

                atCmdRetry++;

            } while (atCmdRetry < 3);

            return string.Empty;
        }

        /// <summary>
        /// Works like GetModuleManufacturerFromAtCmd but matches against the manufacturer's model
        /// list. Matching is by substring, so an earlier, shorter model name can match a longer one
        /// in the reply.
        /// </summary>
        public static string GetModuleIdentificationFromAtCmd(string manufacturer, int modem_port)
        {
            var content = string.Empty;
            var atCmdRetry = 0;
            List<string> atCmdModelList = new List<string>();
            // If the list for this manufacturer is empty, no reply can match, and the method
            // returns an empty string after three tries.
            MxModuleProfile.GetSupportModleList(manufacturer, ref atCmdModelList);

            do
            {
                System.Threading.Thread.Sleep(200);

                content = MxModuleControl.GetModuleIdentification(modem_port);

                if (content.Contains("OK"))
                {
                    foreach (var _model in atCmdModelList)
                    {
                        if(content.Contains(_model))
                        {
                            return _model;
                        }
                    }
                }

                atCmdRetry++;

            } while (atCmdRetry < 3);

            return string.Empty;
        }

        /// <summary>
        /// Maps a USB port number to a slot name, using the slot counts and per-slot port numbers
        /// in the device JSON. PCIE slots are checked first and M.2B slots after, and a later match
        /// overwrites an earlier one. So an M.2B match beats a PCIE match, and a higher slot index
        /// beats a lower one. Example: usbPort 5, with PCIE_2 USB2_PORT 5 and M.2B_1 USB3_PORT 5,
        /// returns "M.2B_1". No match returns an empty string.
        /// </summary>
        public static string GetModuleSlotInterface(dynamic json_device, int usbPort)
        {
            string retVal = string.Empty;

            int pcie_port_count = json_device["NUM_OF_PCIE_PORTS"];
            int m2_port_count = json_device["NUM_OF_M2B_PORTS"];

            // Slots are numbered from 1, so a count of 2 checks PCIE_1 and PCIE_2.
            for (int i = 1; i < pcie_port_count + 1; i++)
            {
                int port = json_device["PCIE_" + i.ToString()]["USB2_PORT"];
                if (usbPort == port)
                {
                    retVal = "PCIE_" + i.ToString();
                }
            }

            for (int i = 1; i < m2_port_count + 1; i++)
            {
                int usb2_port = json_device["M.2B_" + i.ToString()]["USB2_PORT"];
                int usb3_port = json_device["M.2B_" + i.ToString()]["USB3_PORT"];
                // An M.2B slot matches on either its USB2 or its USB3 port number.
                if (usbPort == usb2_port)
                {
                    retVal = "M.2B_" + i.ToString();
                }
                else if (usbPort == usb3_port)
                {
                    retVal = "M.2B_" + i.ToString();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes the list in the layout GetModuleInfoListFromConfig reads: Count under
        /// CellInterface, then one CellularN section per module, starting at 1.
        /// </summary>
        public static void SaveModuleInfoToConfig(List<ModuleInfo> _moduleInfoList)
        {
            int size = _moduleInfoList.Count;

            // Sections beyond the new Count are left in the file, but the reader stops at Count,
            // so they are not read back.
            WritePrivateProfileString("CellInterface", "Count", size.ToString(), cellConfigPath);

            for (int i = 0; i < size; i++)
            {
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Print", _moduleInfoList[i].print, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "CellName", _moduleInfoList[i].cellName, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Model", _moduleInfoList[i].model, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Modem1", _moduleInfoList[i].modemName1, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Modem2", _moduleInfoList[i].modemName2, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Port1", _moduleInfoList[i].modemPort1.ToString(), cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Port2", _moduleInfoList[i].modemPort2.ToString(), cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Slot interface", _moduleInfoList[i].slotInterface, cellConfigPath);
                // A null value makes WritePrivateProfileString delete the key, which then reads
                // back as an empty string; this happens when the slot lookup found nothing.
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "SIM slot count", _moduleInfoList[i].sim_slot_count, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "SIM switch method", _moduleInfoList[i].sim_switch_method, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "GPS Port", _moduleInfoList[i].gpsPort.ToString(), cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "Manufacturer", _moduleInfoList[i].manufacturer, cellConfigPath);
                WritePrivateProfileString("Cellular" + (i + 1).ToString(), "WWAN Adapter", _moduleInfoList[i].wwanAdapter, cellConfigPath);
            }
        }

        /// <summary>
        /// Collects WMI MODEM-class driver entries that have both a location and a friendly name.
        /// The ref list is replaced with a new list rather than cleared, so the caller's old list
        /// object is left as it was. A WMI error is logged, and the list keeps the entries added
        /// before it.
        /// </summary>
        public static void GetModemDeviceList(ref List<WmiModemDevice> modemDeviceList)
        {
            modemDeviceList = new List<WmiModemDevice>();

            try
            {
                // Query Win32_PnPSignedDriver WMI class
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPSignedDriver Where DeviceClass = 'MODEM'"))

                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["Location"] != null && obj["FriendlyName"] != null)
                        {
                            var _signedModemDevice = new WmiModemDevice();

                            _signedModemDevice.friendlyName = obj["FriendlyName"].ToString();
                            _signedModemDevice.location = obj["Location"].ToString();
                            _signedModemDevice.manufacturer = obj["Manufacturer"]?.ToString();

                            Console.WriteLine("  Add {0} - {1}", _signedModemDevice.friendlyName, _signedModemDevice.location);
                            modemDeviceList.Add(_signedModemDevice);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
            }  
        }

        /// <summary>
        /// Fills modemName2, wwanAdapter and gpsPort by device class from every signed driver at
        /// the given USB location. modemName1 must be set first, since a MODEM entry counts as the
        /// second modem only when its name differs; with several such entries, the last one read
        /// wins.
        /// </summary>
        public static void GetModuleInfoByUsbLocationFromWmi(string usbLocation, ref ModuleInfo _module)
        {
            try
            {
                // Backslashes are doubled and single quotes escaped so the location fits inside
                // the quoted WQL string; a null location becomes an empty one.
                var safeLocation = (usbLocation ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using (var searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_PnPSignedDriver Where Location = '{0}'", safeLocation)))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["DeviceClass"] != null && obj["FriendlyName"] != null)
                        {
                            var _deviceClass = obj["DeviceClass"].ToString();
                            var _name = obj["FriendlyName"].ToString();

                            if (_deviceClass == "MODEM")
                            {
                                if (_name != _module.modemName1)
                                {
                                    _module.modemName2 = _name;
                                }
                            }

                            if (_deviceClass == "NET")
                            {
                                _module.wwanAdapter = _name;
                            }

                            if (_deviceClass == "PORTS")
                            {
                                if (_name.Contains("NMEA"))
                                {
                                    var portName = _name;
                                    var start = portName.LastIndexOf('(');
                                    char[] charsToTrim = { '(', ')' };
                                    portName = portName.Substring(start).Trim(charsToTrim);
                                    // Uses the same parsing as GetGpsPortByUsbLocation, so
                                    // "(COM9)" becomes 9. A name with no parenthesis makes
                                    // Substring throw, and the catch below logs it.
                                    portName = portName.Remove(0, 3);

                                    int.TryParse(portName, out _module.gpsPort);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes the fourth part of the location, split on dots and line breaks with empty parts
        /// dropped, as the USB port: "a.b.c.7" gives 7. Fewer than four parts make the index throw,
        /// and a non-numeric fourth part yields 0.
        /// </summary>
        public static int GetUsbPortInt(string location)
        {
            var locationParts = location.Split(new char[] { '\n', '\r', '.' }, StringSplitOptions.RemoveEmptyEntries);

            int usb_port = -1;
            int.TryParse(locationParts[3], out usb_port);

            return usb_port;
        }

        /// <summary>
        /// Strips the first three characters of a COM port name and parses the rest, so "COM12"
        /// gives 12. Names shorter than three characters make Remove throw, and unparsable digits
        /// give 0.
        /// </summary>
        public static int GetPortInt(string comPort)
        {
            int _port = -1;
            var port = comPort.Remove(0, 3);
            int.TryParse(port, out _port);

            return _port;
        }
    }
}
