/*
 * Drives a cellular module through AT commands and the mobile broadband layer: choosing the SIM
 * slot, unlocking the SIM, writing the APN, connecting, rebooting and measuring signal.
 * StartNetwork is the main path. It compares and switches the SIM slot, which reboots the module,
 * then cycles the radio with AT+CFUN 4 and 1, checks or unlocks the SIM, and writes the APN both
 * as a broadband profile and as a PDP context before connecting. The helpers are static and take a
 * ModuleInfo whose modemPort1 carries commands; the two-port SetAtCmd overload falls back to
 * modemPort2. Reboots go through SwRebootModule, which blocks until the COM port has vanished,
 * returned and answers AT again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ComPortAccessLibWrap;

using MxDeviceMgmtLib;

namespace MxCellMgmtLib
{
    /*
    * MxModemControl
    * Provide cellular control funtions
    */
    public class MxModemControl
    {
        public MxModemControl()
        {
        }

        public MxModemControl(ModuleInfo module)
        {
        }

        public MxModemControl(string cellName)
        {
            List<ModuleInfo> moduleList = new List<ModuleInfo>();
            ModuleInformation.GetModuleInfoList(ref moduleList);
            IEnumerable<ModuleInfo> modules = moduleList.Where(module => module.cellName == cellName);
            ModuleInfo selectedModule = modules.FirstOrDefault();

            int atPort = selectedModule.modemPort1;
            int backAtPort = selectedModule.modemPort2;
        }

        public void SetCellInterface(string cellName)
        {

        }

        public void SetModemPort(int port)
        {

        }

        static Logger logger = new Logger();
        /// <summary>
        /// Receives one readable progress line per step, each prefixed with "[Info]" and the cell
        /// name.
        /// </summary>
        public delegate void StatusCallBack(string msg);
        /// <summary>
        /// Reports failures only through callBack and returns early on Incorrect_PIN or Error. A
        /// connection is attempted only when the profile has a non-empty APN. Every path that
        /// reaches the end sleeps 5 s before returning.
        /// </summary>
        public static void StartNetwork(ModuleInfo module, ConnectProfile profile, StatusCallBack callBack)
        {
            //Set sim slot
            int sim_slot = GetSimSlot(module);
            // GetSimSlot returns -1 when the slot cannot be read, and that differs from any
            // configured slot, so it also leads to SetSimSlot. SetSimSlot itself ignores slots
            // other than 1 and 2.
            if (sim_slot != profile.sim_slot)
            {
                Console.WriteLine("[Info] Set Sim slot and Waiting for module reboot...");
                callBack(String.Format("[Info] {0} - Set old Sim slot {1} to {2} and Waiting for module reboot...", module.cellName, sim_slot, profile.sim_slot));
                // SetSimSlot ends in SwRebootModule, so this call blocks until the modem port is
                // back or its waits run out.
                SetSimSlot(module, profile.sim_slot);
            }

            //Check SIM Ready
            MxModuleControl.SetPhoneFunc(module.modemPort1, 4);
            Thread.Sleep(1000);
            // With the CFUN=4 call above, this takes the radio to flight mode and back to full
            // function before the SIM status is queried.
            MxModuleControl.SetPhoneFunc(module.modemPort1, 1);
            Thread.Sleep(1000);

            Console.WriteLine("[Info] Check Sim Ready...");
            // CheckSimReady may send the PIN itself. Ready and Unlock_PIN_OK both go on to the APN
            // step.
            var resultStatus = CheckSimReady(module, profile.pin_code);
            if (resultStatus == SIM_STATUS.Ready)
            {
                callBack(String.Format("[Info] {0} - SIM Ready", module.cellName));
            }
            else if (resultStatus == SIM_STATUS.Unlock_PIN_OK)
            {
                callBack(String.Format("[Info] {0} - Unlock PIN OK", module.cellName));
            }
            else if (resultStatus == SIM_STATUS.Incorrect_PIN)
            {
                callBack(String.Format("[Info] {0} - Incorrect SIM PIN", module.cellName));
                callBack(String.Format("[Info] {0} - Connect process failed.", module.cellName));
                return;
            }
            else if (resultStatus == SIM_STATUS.Error)
            {
                callBack(String.Format("[Info] {0} - SIM status error!", module.cellName));
                callBack(String.Format("[Info] {0} - Connect process failed.", module.cellName));
                return;
            }

            //Check APN
            if (profile.internetApn != "")
            {
                // Any active connection is dropped before the APN changes.
                if (MxMbnControl.GetConnectionStatusByMbn(module.cellName) == "Connected")
                {
                    MxMbnControl.Disconnect(module.cellName);
                }
                //根據運營商網路
                //必須設定再重新註冊,才會生效
                Console.WriteLine("[Info] Set APN...");
                callBack(String.Format("[Info] {0} - Set APN...", module.cellName));
                // SetApn returns without writing anything when ip_method is not recognised, and
                // the radio cycle and Connect below still run.
                SetApn(module.cellName, module.modemPort1, profile.internetApn, profile.ip_method);

                MxModuleControl.SetPhoneFunc(module.modemPort1, 4);
                Thread.Sleep(1000);
                MxModuleControl.SetPhoneFunc(module.modemPort1, 1);
                // This wait after returning to full function is longer than the earlier ones and
                // comes right before the Connect call.
                Thread.Sleep(3000);

                Console.WriteLine("[Info] Connect...");
                callBack(String.Format("[Info] {0} - Connecting...", module.cellName));
                // Each cell gets its own profile name, e.g. cell "Cellular 1" gives
                // "MxProfile_internet_Cellular 1".
                string profile_internet = String.Format("MxProfile_internet_{0}", module.cellName);
                MxMbnControl.Connect(module.cellName, profile_internet);
            }
            Thread.Sleep(5000);
        }

        public static void StopNetwork(string cell_interface)
        {
            MxMbnControl.Disconnect(cell_interface);
        }

        /// <summary>
        /// Maps the AT+CPIN? reply by substring. "READY" is checked first, and "SIM PIN" causes
        /// pin_code to be sent once. Any other reply gives Error, including the "AT ERROR" strings
        /// from SetAtCmd.
        /// </summary>
        public static SIM_STATUS CheckSimReady(ModuleInfo module, string pin_code)
        {
            string ret = MxModuleControl.GetSimStatus(module.modemPort1);
            if (ret.Contains("READY"))
            {
                return SIM_STATUS.Ready;
            }
            else if (ret.Contains("SIM PIN"))
            {
                // The PIN is sent once per call when the SIM asks for it, so each call with a
                // wrong PIN uses up one of the SIM's attempts.
                string result = MxModuleControl.SetSimPin(module.modemPort1, pin_code);
                if (result.Contains("OK"))
                {
                    return SIM_STATUS.Unlock_PIN_OK;
                }
                else
                {
                    return SIM_STATUS.Incorrect_PIN;
                }
            }
            else
                return SIM_STATUS.Error;

        }

        /// <summary>
        /// Chooses the switching method from sim_switch_method. With any value other than "AT CMD"
        /// or "gpio", nothing is switched, but the slot is still written to the config and the
        /// module still reboots.
        /// </summary>
        public static void SetSimSlot(ModuleInfo moduleInfo, int slot)
        {
            if (slot != 1 && slot != 2)
            {
                Console.WriteLine("SIM slot out of range!");
                return;
            }
            if (moduleInfo.sim_switch_method == "AT CMD")
            {
                // The profile's sim-switch command gets "=slot" appended, so for slot 2 the module
                // is sent "<cmd>=2".
                string sim_slot_cmd = MxModuleProfile.GetBasicAtCmd(moduleInfo.manufacturer, moduleInfo.model, "sim-switch");
                string ret = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, String.Format("{0}={1}", sim_slot_cmd, slot));
                // The write is tried once more if the first reply lacks "OK". A second failure
                // leaves the config and the module as they are.
                if (!ret.Contains("OK"))
                {
                    ret = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, String.Format("{0}={1}", sim_slot_cmd, slot));
                }
                if (!ret.Contains("OK"))
                {
                    Console.WriteLine("Set SIM slot fail!");
                    return;
                }
            }
            else if (moduleInfo.sim_switch_method == "gpio")
            {
                DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
                DeviceInfo.GetModelSerial(ref model_info);

                GPIO sim_ctrl_gpio = MxDeviceProfile.GetSimCtrlGpio(model_info, moduleInfo);
                string gpio_ctrl_method = MxDeviceProfile.GetGpioCtrlMethod(model_info, moduleInfo);

                // Slot 1 drives the inverse of the active level and slot 2 drives the active
                // level. For example, with active = 1, slot 1 writes 0 and slot 2 writes 1.
                // GetSimSlot reads the pin back with the same mapping.
                if (slot == 1)
                    MxModulePowerCtrl.SetGpioValue(sim_ctrl_gpio, sim_ctrl_gpio.active ^ 1, gpio_ctrl_method);
                else if (slot == 2)
                    MxModulePowerCtrl.SetGpioValue(sim_ctrl_gpio, sim_ctrl_gpio.active, gpio_ctrl_method);
            }
            // The config write and the reboot happen only after the switch step has not returned
            // early.
            MxCellConfig.WriteProfileSimSlotToConfig(moduleInfo.cellName, slot);
            SwRebootModule(moduleInfo);
        }

        /// <summary>
        /// Returns 1 or 2, or -1 when the AT reply contains ERROR or the method is unknown. If the
        /// text after ':' does not parse, TryParse leaves 0.
        /// </summary>
        public static int GetSimSlot(ModuleInfo moduleInfo)
        {
            int simSlot = -1;
            if (moduleInfo.sim_switch_method == "AT CMD")
            {
                string sim_slot_cmd = MxModuleProfile.GetBasicAtCmd(moduleInfo.manufacturer, moduleInfo.model, "sim-switch");
                string ret = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, String.Format("{0}?", sim_slot_cmd));
                if (!ret.Contains("OK"))
                {
                    ret = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, String.Format("{0}?", sim_slot_cmd));
                }
                if (ret.Contains("ERROR"))
                {
                    return -1;
                }
                // Takes the two characters after the first ':' and trims them. For example, "...:
                // 2\r\n\r\nOK" yields " 2", which becomes "2".
                string slot = ret.Substring(ret.IndexOf(':') + 1, 2).Trim();
                int.TryParse(slot, out simSlot);
            }
            else if (moduleInfo.sim_switch_method == "gpio")
            {
                DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
                DeviceInfo.GetModelSerial(ref model_info);

                GPIO sim_ctrl_gpio = MxDeviceProfile.GetSimCtrlGpio(model_info, moduleInfo);
                string gpio_ctrl_method = MxDeviceProfile.GetGpioCtrlMethod(model_info, moduleInfo);

                int current_state = MxModulePowerCtrl.GetGpioValue(sim_ctrl_gpio, gpio_ctrl_method);

                // This mirrors SetSimSlot's GPIO mapping: the pin at its active level means slot
                // 2.
                if (current_state == sim_ctrl_gpio.active)
                    simSlot = 2;
                else
                    simSlot = 1;
            }
            return simSlot;
        }

        /// <summary>
        /// Returns the second non-empty line of the AT+CPIN? reply. The first line is the echoed
        /// command, since CheckAtPort turns echo on with ATE1. For example, "AT+CPIN?\r\n+CPIN:
        /// READY\r\n\r\nOK" gives "+CPIN: READY".
        /// </summary>
        public static string GetSimStatus(ModuleInfo moduleInfo)
        {
            string simStatus = MxModuleControl.GetSimStatus(moduleInfo.modemPort1);
            string[] result = simStatus.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return result[1];
        }

        /// <summary>
        /// The PIN is saved to the cell config only after the module answers OK to it.
        /// </summary>
        public static void UnlockPin(ModuleInfo moduleInfo, string pinCode)
        {
            string simStatus = GetSimStatus(moduleInfo);
            if (simStatus.Contains("SIM PIN"))
            {
                Console.WriteLine("Unlock SIM PIN...");
                string ret = MxModuleControl.SetSimPin(moduleInfo.modemPort1, pinCode);
                if (ret.Contains("OK"))
                {
                    MxCellConfig.WriteCellPinCode(moduleInfo.cellName, pinCode);
                    Console.WriteLine("Unlock PIN OK");
                }
                else
                {
                    Console.WriteLine("Incorrect PIN");
                }
            }
            else
            {
                Console.WriteLine("{0}", simStatus);
            }
        }

        /// <summary>
        /// Returns "READY" or the empty string. Every other state, including a locked SIM, gives
        /// "".
        /// </summary>
        public static string CheckSimPin(int modemPort)
        {
            string status = "";
            string ret = MxModuleControl.GetSimStatus(modemPort);
            if(ret.Contains("READY"))
            {
                Console.WriteLine("SIM READY");
                status = "READY";
            }
            return status;
        }

        /// <summary>
        /// Accepts ip, ipv4, ipv6, ipv4v6 or default in any case, then normalises the value. It is
        /// lowercased, 'd' becomes 'D' and "ip" becomes "IP". For example, "ipv4v6" becomes
        /// "IPv4v6", "DEFAULT" becomes "Default" and "ip" becomes "IP".
        /// </summary>
        public static void SetApn(string cell_interface, int modemPort, string internetApn, string ip_method)
        {
            if (string.Compare(ip_method.ToLower(), "ip") != 0 && //IPV4
                string.Compare(ip_method.ToLower(), "ipv4") != 0 &&
                string.Compare(ip_method.ToLower(), "ipv6") != 0 &&
                string.Compare(ip_method.ToLower(), "ipv4v6") != 0 &&
                string.Compare(ip_method.ToLower(), "default") != 0)
            {
                Console.WriteLine("Invalid IP Type...");
                return;
            }
            ip_method = ip_method.ToLower();
            ip_method = ip_method.Replace('d', 'D');
            ip_method = ip_method.Replace("ip", "IP");

            // Both paths get the same normalised type. The broadband write can skip itself when no
            // ICCID is read, but the AT write always runs.
            SetApnByMbn(cell_interface, modemPort, internetApn, ip_method);
            SetApnByAtCmd(modemPort, internetApn, ip_method);
        }

        static void SetApnByMbn(string cell_interface, int modemPort, string internetApn, string ip_method)
        {
            // The ICCID identifies the SIM for the broadband profile. Without one, nothing is
            // written through this path.
            string iccId = GetSimCardID(modemPort);
            string operatorStatus = MxModuleControl.GetOperatorSelect(modemPort);
            if (iccId == "")
            {
                Console.WriteLine("Please check SIM card.");
                return;
            }
            // One carrier, recognised by its name in the AT+COPS? reply, also gets an attach APN
            // before the internet APN is set.
            if (operatorStatus.Contains("Verizon"))
            {
                MxMbnControl.MbnSetAttachApn(cell_interface, iccId, internetApn, ip_method);
            }
            MxMbnControl.MbnSetApn(cell_interface, "internet", iccId, internetApn, ip_method);
        }

        static void SetApnByAtCmd(int modemPort, string internetApn, string ip_method)
        {
            string pdp_context = "";
            string operatorStatus = MxModuleControl.GetOperatorSelect(modemPort);
            // For that carrier, context 1 gets a fixed APN and the user's APN goes to context 3.
            // For any other operator, the user's APN goes to context 1. For example, type "IP"
            // with APN "internet" gives AT+CGDCONT=1,"IP","internet".
            if (operatorStatus.Contains("Verizon"))
            {
                pdp_context = String.Format("1,\"{0}\",\"{1}\"", ip_method, "vzwadmin");
                pdp_context = "AT+CGDCONT=" + pdp_context;
                MxModuleControl.SetAtCmd(modemPort, pdp_context);
                pdp_context = String.Format("3,\"{0}\",\"{1}\"", ip_method, internetApn);
            }
            else
            {
                pdp_context = String.Format("1,\"{0}\",\"{1}\"", ip_method, internetApn);
            }
            Console.WriteLine("Set pdp context = {0}", pdp_context);
            pdp_context = "AT+CGDCONT=" + pdp_context;
            MxModuleControl.SetAtCmd(modemPort, pdp_context);
        }

        /// <summary>
        /// Measures the averaged signal with receive diversity on, then off, rebooting before each
        /// measurement, and finally leaves diversity on. It fails if either reading is 0 or the off
        /// reading is below a third of the on reading. For example, on 60 % and off 19 % gives
        /// Antenna Error, while off 20 % passes.
        /// </summary>
        public static bool CheckAntennaSignalByMbn(ModuleInfo moduleInfo)
        {
            Console.WriteLine("Checking Antenna Signal...");
            double enableSignal = 0;
            double disableSignal = 0;

            string ret = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, "AT#RXDIV?");
            ret = ret.Replace(" ", "");
            // Spaces are removed before the compare, so "#RXDIV: 0,1" matches. Diversity is then
            // enabled and the module rebooted, so the first measurement is taken with diversity
            // on.
            if (ret.Contains("RXDIV:0,1"))
            {
                MxModuleControl.SetRxDiversity(moduleInfo.modemPort1, 1);
                Thread.Sleep(4000);
                SwRebootModule(moduleInfo);
            }
            // Each average cycles the radio itself and waits about 25 s in total.
            GetAvgSignalStrengthByMbn(moduleInfo.cellName, moduleInfo.modemPort1, ref enableSignal);
            Console.WriteLine(String.Format("Get signal strength = {0:F1} %", enableSignal));

            Console.WriteLine("Set Rx Diversity Disabled");
            MxModuleControl.SetRxDiversity(moduleInfo.modemPort1, 0);
            Thread.Sleep(4000);

            Console.WriteLine("Rebooting Cellular module...");
            SwRebootModule(moduleInfo);

            GetAvgSignalStrengthByMbn(moduleInfo.cellName, moduleInfo.modemPort1, ref disableSignal);
            Console.WriteLine(String.Format("Get signal strength = {0:F1} %", disableSignal));

            Console.WriteLine("Set Rx Diversity Enabled");
            MxModuleControl.SetRxDiversity(moduleInfo.modemPort1, 1);
            Thread.Sleep(4000);
            Console.WriteLine("Rebooting Cellular module...");
            SwRebootModule(moduleInfo);

            if ((enableSignal == 0 || disableSignal == 0) ||
                (disableSignal < enableSignal / 3))
            {
                Console.WriteLine("Antenna Error!");
                return false;
            }
            else
            {
                Console.WriteLine("Antenna Ready!");
                return true;
            }
        }

        /// <summary>
        /// Writes one log file per call under a Log folder next to the program, named from the cell
        /// name and the current date and time.
        /// </summary>
        public static void RecordCellDiagnosisLog(ModuleInfo moduleInfo)
        {
            Console.WriteLine("{0} Connection Diagnosis Analysis...", moduleInfo.cellName);
            //get log file path
            string currentPath = AppDomain.CurrentDomain.BaseDirectory;
            string logFileName = String.Format("DiagnosisLog_[{0}]_{1:yyyy-MM-dd}_{1:HH-mm-ss}.txt", moduleInfo.cellName, DateTime.Now);
            string logFile = String.Format(@"{0}\Log\{1}", currentPath, logFileName);

            Logger logger = new Logger(logFile);
            logger.LogEvent(String.Format("---------------- [Diagnosis Log] ----------------"));
            logger.LogEvent(String.Format("Interface: {0}", moduleInfo.cellName));
            if (!MxMbnControl.CheckCellularExist(moduleInfo.cellName))
            {
                logger.LogEvent(String.Format("Cellular Interface disappear..."));
            }
            else
            {
                logger.LogEvent(String.Format("Cellular Interface Exist..."));
                string cellSignal = MxMbnControl.GetCellSignal(moduleInfo.cellName);
                logger.LogEvent(String.Format("Signal Strength: {0}", cellSignal));
                List<string> atCmdList = new List<string>();
                MxModuleProfile.GetAtCmdList(moduleInfo.manufacturer, moduleInfo.model, "disconnect-log", ref atCmdList);
                foreach (string atCmd in atCmdList)
                {
                    // Entries of the "disconnect-log" list that contain "AT" are sent, and their
                    // replies are logged. Other entries are written to the log verbatim.
                    if (atCmd.Contains("AT"))
                    {
                        string atOut = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, atCmd);
                        logger.LogEvent(atOut);
                    }
                    else
                    {
                        logger.LogEvent(atCmd);
                    }
                }
            }
        }

        public static void RebootCellular(string cellName)
        {
        }

        public static void PowerCycleModule()
        {
        }

        public static void SwRebootModule(ModuleInfo moduleInfo)
        {
            string cmd = MxModuleProfile.GetBasicAtCmd(moduleInfo.manufacturer, moduleInfo.model, "reboot");
            MxModuleControl.SetAtCmd(moduleInfo.modemPort1, cmd);
            // The port is first waited on to disappear and then to reappear, for about 30 and 60
            // seconds at most; after either the reboot goes on as if the port had changed.
            WaitModemPortRelease(moduleInfo.modemPort1);
            WaitModemPortComeBack(moduleInfo.modemPort1);
            // After the port returns, the 2 s pause and the port refresh come before
            // WaitAtPortReady polls ATE1 up to six times, 3 s apart.
            Thread.Sleep(2000);
            MxModuleControl.RefreshComPort(moduleInfo.modemPort1);
            WaitAtPortReady(moduleInfo.modemPort1);
        }

        static void WaitModemPortRelease(int modemPort)
        {
            int waitCount = 0;
            // The port is checked before the counter, so a port that is already gone returns at
            // once without sleeping.
            while (CheckModemPort(modemPort) && waitCount++ < 30)
            {
                Thread.Sleep(1000);
            }
        }

        static void WaitModemPortComeBack(int modemPort)
        {
            int waitCount = 0;
            while (!CheckModemPort(modemPort) && waitCount++ < 60)
            {
                Thread.Sleep(1000);
            }
        }

        public static void WaitAtPortReady(int modemPort)
        {
            int atCheckCount = 0;
            while (!CheckAtPort(modemPort))
            {
                atCheckCount++;
                if (atCheckCount > 5)
                {
                    return;
                }
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Sending "ate1" also turns command echo on. Any exception counts as not ready.
        /// </summary>
        static bool CheckAtPort(int atPort)
        {
            try
            {
                string ret = MxModuleControl.SetAtCmd(atPort, "ate1");
                if (ret.Contains("OK"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the COM ports that SetupAPI currently reports and matches by name, e.g. port 5
        /// matches "COM5".
        /// </summary>
        static bool CheckModemPort(int modemPort)
        {
            List<ComPortAccess.PortInfo> ports = new List<ComPortAccess.PortInfo>();
            ComPortAccess.GetComPortInfoBySetupApi(ref ports);
            var found = ports.Where(port => port.portName == String.Format("COM{0}", modemPort));
            if (found.Count() > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// After a radio cycle and a 15 s settle, takes three readings 3 s apart. Each reading is
        /// the text before '%', e.g. "72 %" gives 72. The sum is divided as a double, so 70, 71 and
        /// 73 give 71.33.
        /// </summary>
        static void GetAvgSignalStrengthByMbn(string cellName, int modemPort, ref double cellSignal)
        {
            MxModuleControl.SetAtCmd(modemPort, "AT+CFUN=4");
            Thread.Sleep(1000);
            MxModuleControl.SetAtCmd(modemPort, "AT+CFUN=1");
            Thread.Sleep(15000);

            int signalSum = 0;
            for (int i = 0; i < 3; i++)
            {
                string mbnStrength = MxMbnControl.GetCellSignal(cellName);
                mbnStrength = mbnStrength.Remove(mbnStrength.IndexOf('%')).Trim();
                int intStrength = Convert.ToInt32(mbnStrength);
                signalSum += intStrength;
                Thread.Sleep(3000);
            }
            cellSignal = signalSum / 3.0;
        }

        /// <summary>
        /// Maps the percentage to bands: 37 or less is None, 38–52 Poor, 53–69 Fair, 70–84 Good and
        /// 85 or more Excellent. A failed parse leaves percent at 0, which gives None.
        /// </summary>
        public static SIGNAL_LEVEL GetCellSignalLevel(string cellName)
        {
            SIGNAL_LEVEL level = SIGNAL_LEVEL.Disconnect;
            string strength = MxMbnControl.GetCellSignal(cellName);
            int percent = -1;
            int.TryParse(strength.Remove(strength.IndexOf('%')), out percent);
            if (percent <= 37)
            {
                level = SIGNAL_LEVEL.None;
            }
            else if (percent >= 38 && percent <= 52)
            {
                level = SIGNAL_LEVEL.Poor;
            }
            else if (percent >= 53 && percent <= 69)
            {
                level = SIGNAL_LEVEL.Fair;
            }
            else if (percent >= 70 && percent <= 84)
            {
                level = SIGNAL_LEVEL.Good;
            }
            else if (percent >= 85)
            {
                level = SIGNAL_LEVEL.Excellent;
            }
            return level;

        }

        /// <summary>
        /// Returns "" when the reply contains ERROR. Otherwise it takes the first line containing
        /// "CCID:" and drops everything through the ": ", so "+ICCID: &lt;digits&gt;" gives the
        /// digits.
        /// </summary>
        public static string GetSimCardID(int modemPort)
        {
            string ret = MxModuleControl.GetSimICCID(modemPort);
            if (ret.Contains("ERROR"))
            {
                Console.WriteLine("Get SIM ICCID ERROR");
                return "";
            }
            string[] result = ret.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var iccidLines = result.Where(str => str.Contains("CCID:"));
            string iccid = iccidLines.FirstOrDefault();
            iccid = iccid.Remove(0, (iccid.IndexOf(':') + 2)).Trim();
            return iccid;
        }

        public static bool GetLteModuleStatusBySocket(PCIE_SOCKET_INFO pcie)
        {
            // Reports enabled only when the power control returns exactly 1.
            int enabled = MxModulePowerCtrl.GetLteModuleStatus(pcie);
            return enabled == 1 ? true : false;
        }

        public static bool GetNrModuleStatusBySocket(M2B_SOCKET_INFO m2b)
        {
            // Reports enabled only when the power control returns exactly 1.
            int enabled = MxModulePowerCtrl.GetNrModuleStatus(m2b);
            return enabled == 1 ? true : false;
        }
    }
}
