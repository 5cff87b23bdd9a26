/*
 * Sends AT commands to a module's COM ports and builds fixed commands on top of that for identity,
 * SIM, radio function, diversity and GPS. Both SetAtCmd overloads try a write up to three times
 * and turn port-open and output failures into strings starting "AT ERROR:", so callers test
 * replies by substring. The two-port overload uses the second port only when the first cannot be
 * opened. InitialModuleConfig reads each profile setting before writing it, then sets the SIM slot
 * through MxModemControl, which can reboot the module. GPS commands come from per-model profile
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

using ComPortAccessLibWrap;

using YamlDotNet.Serialization;
using Newtonsoft.Json;
using System.Runtime.Remoting.Contexts;
using System.Security.Principal;
using MxDeviceMgmtLib;

namespace MxCellMgmtLib
{
    /*
    * MxModuleControl
    * Provide AT Cmd Control Function
    */
    public class MxModuleControl
    {
        private static Logger logger = new Logger();

        /// <summary>
        /// Makes up to three attempts with no pause. If the last status is not OK, open-port and
        /// output failures become fixed messages, and any other status returns whatever the last
        /// attempt left in ret.
        /// </summary>
        public static string SetAtCmd(int port, string atCmd)
        {
            string ret = "";
            int count = 0;
            AT_STATUS result;
            do
            {
                result = ComPortAccess.WriteAtCmdToComPort(port, atCmd, ref ret);
                count++;
            } while (result != AT_STATUS.OK && count < 3);
            if (result == AT_STATUS.OPEN_PORT_FAIL)
            {
                return "AT ERROR: Open port fail!";
            }
            else if (result == AT_STATUS.OUTPUT_ERROR)
            {
                return "AT ERROR: COM port output error!";
            }
            return ret;
        }

        /// <summary>
        /// Tries the first port up to three times with 100 ms between attempts. Only OPEN_PORT_FAIL
        /// moves to the second port, which gets the same three tries. After the second port, only
        /// an open failure gives the fixed error string; any other result returns ret.
        /// </summary>
        public static string SetAtCmd(int port1, int port2, string atCmd)
        {
            string ret = "";
            int count = 1;
            AT_STATUS result;
            result = ComPortAccess.WriteAtCmdToComPort(port1, atCmd, ref ret);
            while (result != AT_STATUS.OK && count < 3)
            {
                Thread.Sleep(100);
                result = ComPortAccess.WriteAtCmdToComPort(port1, atCmd, ref ret);
                count++;
            }
            if (result == AT_STATUS.OPEN_PORT_FAIL)
            {
                count = 1;
                AT_STATUS result2 = ComPortAccess.WriteAtCmdToComPort(port2, atCmd, ref ret);
                while (result2 != AT_STATUS.OK && count < 3)
                {
                    Thread.Sleep(100);
                    result2 = ComPortAccess.WriteAtCmdToComPort(port2, atCmd, ref ret);
                    count++;
                }
                if (result2 == AT_STATUS.OPEN_PORT_FAIL)
                {
                    return "AT ERROR: Open port fail!";
                }
            }
            else if (result == AT_STATUS.OUTPUT_ERROR)
            {
                return "AT ERROR: COM port output error!";
            }
            return ret;
        }

        public static void RefreshComPort(int port)
        {
            ComPortAccess.RefreshComPort(port);
        }

        public static string GetModuleManufacturer(int port)
        {
            string atCmd = "AT+CGMI";
            string atOut = MxModuleControl.SetAtCmd(port, atCmd);
            // Removes the echoed command text from the reply, leaving the answer and status lines.
            atOut = atOut.Replace(atCmd, "");
            return atOut;
        }

        public static string GetModuleIdentification(int port)
        {
            string atCmd = "AT+CGMM";
            string atOut = MxModuleControl.SetAtCmd(port, atCmd);
            atOut = atOut.Replace(atCmd, "");
            return atOut;
        }

        public static string GetIMEISVCode(int port)
        {
            return MxModuleControl.SetAtCmd(port, "AT+IMEISV");
        }

        public static string GetSimICCID(int port)
        {
            return MxModuleControl.SetAtCmd(port, "AT+ICCID");
        }

        public static string GetOperatorSelect(int port)
        {
            return MxModuleControl.SetAtCmd(port, "AT+COPS?");
        }

        public static string GetSimStatus(int port)
        {
            return MxModuleControl.SetAtCmd(port, "AT+CPIN?");

        }

        public static string SetSimPin(int port, string simPin)
        {
            return MxModuleControl.SetAtCmd(port, "AT+CPIN=" + simPin);
        }

        public static void SetPhoneFunc(int port, int fun)
        {
            MxModuleControl.SetAtCmd(port, String.Format("AT+CFUN={0}", fun));
        }

        public static void SetRxDiversity(int port, int enable)
        {
            string atCmd = String.Format("AT#RXDIV={0},1", enable);
            MxModuleControl.SetAtCmd(port, atCmd);
        }

        /// <summary>
        /// Clears outList first. For each line containing ':', it keeps the text after ": ", e.g.
        /// "+CFUN: 1" gives "1". Lines without a colon, such as "OK", are skipped.
        /// </summary>
        public static void GetAtFunctionOutput(string atOut, ref List<string> outList)
        {
            outList.Clear();
            string[] strArray = atOut.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string str in strArray)
            {
                if (str.Contains(':'))
                {
                    string output = str.Remove(0, str.IndexOf(':') + 2).Trim();
                    outList.Add(output);
                }
            }
        }

        public static void SetModuleShutdown(ModuleInfo moduleInfo)
        {
            string shutdownCmd = MxModuleProfile.GetBasicAtCmd(moduleInfo.manufacturer, moduleInfo.model, "shutdown");
            SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, shutdownCmd);
        }

        public static void InitialModuleConfig(ModuleInfo moduleInfo, ConnectProfile connectProfile)
        {
            //1. Initial AT CMD command
            List<string> initAtCmdList = new List<string>();
            MxModuleProfile.GetAtCmdList(moduleInfo.manufacturer, moduleInfo.model, "initial", ref initAtCmdList);
            bool needModuleReboot = false;
            foreach (string atCmd in initAtCmdList)
            {
                if (atCmd.Contains("AT"))
                {
                    // Splits "AT+X=val" into the read command "AT+X?" and the expected "val". If
                    // the read reply already lists val, the write is skipped.
                    string atReadCmd = atCmd.Remove(atCmd.IndexOf('=')) + "?";
                    string setValue = atCmd.Remove(0, atCmd.IndexOf('=') + 1);
                    string atOut = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, atReadCmd);
                    List<string> outList = new List<string>();
                    GetAtFunctionOutput(atOut, ref outList);
                    if (outList.Contains(setValue))
                        continue;

                    atOut = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, atCmd);
                    // Only a written USBCFG setting asks for a reboot.
                    if (atCmd.Contains("USBCFG"))
                    {
                        needModuleReboot = true;
                    }
                }
            }

            //2. Set SIM slot
            int simSlot = MxModemControl.GetSimSlot(moduleInfo);
            if (connectProfile.sim_slot != simSlot)
            {
                MxModemControl.SetSimSlot(moduleInfo, connectProfile.sim_slot);
                // SetSimSlot reboots through SwRebootModule, so the reboot in step 3 is dropped.
                needModuleReboot = false;
            }

            //3. Module soft reboot
            if (needModuleReboot)
            {
                string rebootCmd = MxModuleProfile.GetBasicAtCmd(moduleInfo.manufacturer, moduleInfo.model, "reboot");
                // This sends the reboot command without waiting for the port to return.
                MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, rebootCmd);
            }
        }

        public static void SetGpsGsvOn(ModuleInfo moduleInfo)
        {
            List<string> gpsOnCmdList = new List<string>();
            MxModuleProfile.GetBasicAtCmdList(moduleInfo.manufacturer, moduleInfo.model, "gps-gsv", ref gpsOnCmdList);
            for (int i = 0; i < gpsOnCmdList.Count; i++)
            {
                if (gpsOnCmdList[i].Contains("REBOOT"))
                    continue;
                MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, gpsOnCmdList[i]);
                Thread.Sleep(100);
            }
            // The list's reboot command is not sent in the loop: the reboot is done through
            // SwRebootModule, which waits for the ports to come back.
            var reboot_test = gpsOnCmdList.Where(cmd => cmd.Contains("REBOOT"));
            if (reboot_test.Count() > 0)
            {
                Console.WriteLine("Rebooting module...");
                MxModemControl.SwRebootModule(moduleInfo);
            }

            Console.WriteLine("GPS data can be obtained from COM {0}", moduleInfo.gpsPort);
        }

        public static void SetGpsOn(ModuleInfo moduleInfo)
        {

            List<string> gpsOnCmdList = new List<string>();
            MxModuleProfile.GetBasicAtCmdList(moduleInfo.manufacturer, moduleInfo.model, "gps-on", ref gpsOnCmdList);
            for (int i = 0; i < gpsOnCmdList.Count; i++)
            {
                // Uses the single-port overload. An open failure on modemPort1 stops the sequence,
                // and the remaining commands are not sent.
                string ret = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, gpsOnCmdList[i]);
                if (ret.Contains("Open port fail"))
                {
                    Console.WriteLine("COM{0} is occupied and cannot send AT command to module, please close COM{0} and try again.", moduleInfo.modemPort1);
                    return;
                }
                Thread.Sleep(100);
            }
            Console.WriteLine("GPS data can be obtained from COM {0}", moduleInfo.gpsPort);
        }

        public static void SetGpsOff(ModuleInfo moduleInfo)
        {
            List<string> gpsOffCmdList = new List<string>();
            MxModuleProfile.GetBasicAtCmdList(moduleInfo.manufacturer, moduleInfo.model, "gps-off", ref gpsOffCmdList);
            for (int i = 0; i < gpsOffCmdList.Count; i++)
            {
                // Uses both ports, so "Open port fail" appears only when neither port could be
                // opened.
                string ret = MxModuleControl.SetAtCmd(moduleInfo.modemPort1, moduleInfo.modemPort2, gpsOffCmdList[i]);
                if (ret.Contains("Open port fail"))
                {
                    Console.WriteLine("COM{0} is occupied, please close COM{0} and try again.", moduleInfo.modemPort1);
                    return;
                }
                Thread.Sleep(100);
            }
            Console.WriteLine("GPS data is off.");
        }
    }
}
