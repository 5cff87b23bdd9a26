using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MxDeviceMgmtLib;

namespace ComPortAccessLibWrap
{
    //enum AT_STATUS
    public enum AT_STATUS
    {
        /// <summary>
        /// Only OK means a reply was read. DEFAULT is also what comes back when the mutex wait
        /// times out or an exception is swallowed.
        /// </summary>
        DEFAULT = -3,
        OUTPUT_ERROR = -2,
        OPEN_PORT_FAIL = -1,
        OK = 0
    }

    /*********************************************************************************************//**
     * @class ComPortAccess
     * @brief Provides access to COM port operations including AT commands and serial communication.
     * @details This class provides a managed wrapper around the native ComPortAccessLib.dll which
     * implements access to the COM port and standard operations can be done via AT command.
     * Supports COM port scanning, mutex protected modem access, and GPS data reading.
     *********************************************************************************************/
    public class ComPortAccess
    {
        private static readonly string mutexName = @"Global\MxLibComAccess";
        private static object thisLock = new object();
        private static List<PortInfo> portLists = new List<PortInfo>();

        /*********************************************************************************************//**
         * @brief Per port information
         * *********************************************************************************************/
        public struct PortInfo
        {
            /*********************************************************************************************//**
             * @brief COM port
             * *********************************************************************************************/
            public string portName { get; set; }

            /*********************************************************************************************//**
             * @brief For the discription matching
             * *********************************************************************************************/
            public string discription { get; set; }

            /*********************************************************************************************//**
             * @brief Constructor of the structure
             * *********************************************************************************************/
            public PortInfo(string port, string disc)
            {
                portName = port;
                discription = disc;
            }

            /*********************************************************************************************//**
             * @brief Return the string combined with "portNum" and "discription"
             * *********************************************************************************************/
            public override string ToString()
            {
                return portName + " - " + discription;
            }
        }

        #region DllImport List
        // Open the COM port
        [DllImport

        #region Mx Library Access - Update it accordingly per Project
            ("ComPortAccessLib.dll", EntryPoint = "OpenSerialPort",
            CharSet = CharSet.Ansi, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        #endregion
        public static extern int OpenSerialPort(int comPort);

        // Write the AT command and get the response.
        [DllImport

        #region Mx Library Access - Update it accordingly per Project
            ("ComPortAccessLib.dll", EntryPoint = "WriteAtCommand",
            CharSet = CharSet.Ansi, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        #endregion
        public static extern int WriteAtCommand(string command, StringBuilder res);

        // Close the COM port
        [DllImport

        #region Mx Library Access - Update it accordingly per Project
            ("ComPortAccessLib.dll", EntryPoint = "CloseSerialPort",
            CharSet = CharSet.Ansi, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        #endregion
        public static extern void CloseSerialPort();

        // Refresh the COM port
        [DllImport

        #region Mx Library Access - Update it accordingly per Project
            ("ComPortAccessLib.dll", EntryPoint = "RefreshSerialPort",
            CharSet = CharSet.Ansi, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        #endregion
        public static extern void RefreshSerialPort(int comPort);

        // Close existing file handle
        [DllImport

        #region Mx Library Access - Update it accordingly per Project
            ("ComPortAccessLib.dll", EntryPoint = "CloseExistHandle",
            CharSet = CharSet.Ansi, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        #endregion
        public static extern void CloseExistHandle();

        // Read GPS data from COM port
        [DllImport

        #region Mx Library Access - Update it accordingly per Project
            ("ComPortAccessLib.dll", EntryPoint = "ReadGpsData",
            CharSet = CharSet.Ansi, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        #endregion
        public static extern int ReadGpsData(int comPort);
        #endregion

        #region Public Function

        public static void RefreshComPort(int serialPort)
        {
            RefreshSerialPort(serialPort);
        }

        public static void CloseComPortHandle()
        {
            CloseExistHandle();
        }

        public static AT_STATUS WriteAtCmdToComPort(int serialPort, string atCmd, ref string outMsg)
        {
            AT_STATUS ret = AT_STATUS.DEFAULT;

            // The process-wide lock serialises callers in this process, and the named Global mutex
            // below serialises port access across processes and sessions. Each call opens and
            // closes the port itself, so no port handle is kept between calls.
            lock (thisLock)
            {
                bool createdNew = false;
                using (Mutex comMutex = new Mutex(false, mutexName, out createdNew))
                {
                    bool acquired = false;
                    try
                    {
                        // Waits at most 300 ms. If another holder keeps the mutex longer, nothing
                        // is sent, outMsg is left unchanged and DEFAULT is returned. A holder that
                        // died with it leaves it owned by this thread, which goes on and frees it.
                        try
                        {
                            acquired = comMutex.WaitOne(300);
                        }
                        catch (AbandonedMutexException)
                        {
                            acquired = true;
                        }
                        if (acquired)
                        {
                            // OpenPort returns 0 on success. On failure ClosePort still runs so
                            // the native side is left closed before reporting OPEN_PORT_FAIL.
                            if (OpenPort(serialPort) != 0)
                            {
                                ClosePort();
                                ret = AT_STATUS.OPEN_PORT_FAIL;
                            }
                            else
                            {
                                // The native call writes the reply into this buffer, so 4096
                                // characters is the largest reply that can come back.
                                StringBuilder buffer = new StringBuilder(4096);
                                string apiResp = string.Empty;

                                WriteAtCommand(atCmd, buffer);
                                apiResp = buffer.ToString();
                                buffer.Clear();

                                if (apiResp.Contains("ERROR"))
                                {
                                    // A reply containing ERROR still counts as AT_STATUS.OK: the
                                    // call succeeded and the modem's answer is passed back in
                                    // outMsg. The text is cut right after the word, so
                                    // "AT+X\r\nERROR\r\n" becomes "AT+X\r\nERROR". ERROR is
                                    // checked before OK so that a reply holding both reports the
                                    // error.
                                    apiResp = apiResp.Remove(apiResp.IndexOf("ERROR") + 5);
                                    ret = AT_STATUS.OK;
                                }
                                else if (apiResp.Contains("OK"))
                                {
                                    // Keeps everything up to and including the first "OK" and
                                    // drops the trailing line breaks, e.g.
                                    // "ATI\r\nModel\r\nOK\r\n" becomes "ATI\r\nModel\r\nOK".
                                    apiResp = apiResp.Remove(apiResp.IndexOf("OK") + 2);
                                    ret = AT_STATUS.OK;
                                }
                                else if (atCmd.Contains("ate123"))
                                {
                                    apiResp = "ERROR";
                                    ret = AT_STATUS.OK;
                                }
                                else
                                {
                                    // Neither result word was found. outMsg still receives the
                                    // full untrimmed reply.
                                    ret = AT_STATUS.OUTPUT_ERROR;
                                }

                                outMsg = apiResp;
                                apiResp = null;

                                ClosePort();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The mutex is released only if it was acquired, because releasing an
                        // unowned mutex throws. Any exception from the native calls is swallowed,
                        // and then ret keeps its last assigned value.
                        if (acquired)
                            comMutex.ReleaseMutex();
                    }
                }
            }

            return ret;
        }

        // To input comport number by user manually.
        public static int SetPortNum(int defaultPortNum)
        {
            Console.Write("Enter COM port number (Default: {0}): ", defaultPortNum);
            string input = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(input))
                return defaultPortNum;
            // Non-numeric input, or a value outside the Int16 range, also gives the default.
            short portNum;
            if (!Int16.TryParse(input, out portNum))
                return defaultPortNum;
            return portNum;
        }

        // To query the driver.inf and start connect modem.
        public static int SelectModemComPort()
        {
            // This local list hides the static portLists, so the selection does not touch the
            // shared WMI results.
            List<PortInfo> portLists = new List<PortInfo>();

            Console.WriteLine("Select Modem Com Port:");

            GetComPortInfoBySetupApi(ref portLists);
            foreach (PortInfo pi in portLists) Console.WriteLine(pi.ToString());

            Console.Write("Enter Modem COM port number (Default: 1): ");
            string input = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(input))
                return 1;
            // Blank or non-numeric input returns the default port 1.
            short portNum;
            if (!Int16.TryParse(input, out portNum))
                return 1;
            return portNum;
        }

        public static int AutoSelectModemComPort()
        {
            int selectModemPortNum = -1;
            List<PortInfo> portLists = new List<PortInfo>();

            GetComPortInfoBySetupApi(ref portLists);

            if (portLists.Count > 0)
            {
                // Drops the first three characters of the port name, e.g. "COM7" gives 7, and
                // takes the first device after the sort by friendly name. Returns -1 when no modem
                // is listed. A name that is not "COM" followed by a number throws.
                selectModemPortNum = Int16.Parse(portLists[0].portName.Remove(0, 3));
            }

            return selectModemPortNum;
        }

        /*********************************************************************************************//**
         * @brief Rescan the modem COM port after unexpected port number change.
         * @return int Modem port number. Return -1 if rescan failed or modem port not found.
         * *********************************************************************************************/
        public static int RescanModem()
        {
            List<PortInfo> portLists = new List<PortInfo>();

            try
            {
                GetComPortInfoBySetupApi(ref portLists);
            }
            catch
            {
                // An enumeration failure is reported as -1, the same as finding no modem.
                return -1;
            }

            int modemPort = -1;

            if (portLists.Count > 0)
            {
                // Same parsing as AutoSelectModemComPort: the first modem by friendly name, "COMn"
                // gives n.
                modemPort = Int16.Parse(portLists[0].portName.Remove(0, 3));
            }

            return modemPort;
        }

        // To query the driver.inf - get modem's COM port number.
        public static void GetComPortInfoBySetupApi(ref List<PortInfo> _portInfoList)
        {
            List<SetupDiDeviceInfo> modemDevList = new List<SetupDiDeviceInfo>();
            // The list passed in is appended to, not cleared, so callers should pass an empty list
            // to avoid duplicates.
            SetupApiCtrl.GetModemDeviceList(ref modemDevList);
            //Sort with friendly name
            modemDevList.Sort((x, y) => x.friendlyName.CompareTo(y.friendlyName));
            foreach (var pdi in modemDevList)
            {
                PortInfo pi = new PortInfo(pdi.portName, pdi.friendlyName);
                _portInfoList.Add(pi);
            }
        }

        // To query Microsoft's WMI API - get modem's COM port number.
        public static void GetComPortInfoFromWmi(ref List<PortInfo> _portInfoList)
        {
            // Both the shared static list and the caller's list are cleared, so the results of
            // this call replace any earlier ones.
            portLists.Clear();
            _portInfoList.Clear();

            try
            {
                // Win32_SerialPort有串口號沒有描述, Win32_PnPEntity有串口號與描述
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                {
                    string[] portnames = System.IO.Ports.SerialPort.GetPortNames();
                    var ports = searcher.Get().Cast<System.Management.ManagementBaseObject>().ToList().Select(p => p["Caption"].ToString());

                    foreach (var name in portnames)
                    {
                        // The description is the first PnP caption that holds "(port name)", so
                        // "COM1" does not match "(COM10)". It may be null when no caption matches.
                        PortInfo pi = new PortInfo(name, ports.FirstOrDefault(p => p.Contains("(" + name + ")")));
                        portLists.Add(pi);
                    }
                }

                //With POTSModem
                string comName = string.Empty;
                string description = string.Empty;

                using (var modemClass = new System.Management.ManagementClass("Win32_POTSModem"))
                {
                    System.Management.ManagementObjectCollection moc = modemClass.GetInstances();
                    foreach (System.Management.ManagementObject mo in moc)
                    {
                        // comName and description are declared outside the loop, so a modem that lacks
                        // one of these properties carries over the value from the previous modem.
                        if (mo["AttachedTo"] != null) { comName = mo["AttachedTo"].ToString(); }
                        if (mo["Name"] != null) { description = mo["Name"].ToString(); }

                        PortInfo pi = new PortInfo(comName, description);
                        //--- Remove duplicate data
                        PortInfo dupData = portLists.Find(p => p.portName == comName);
                        // A POTS modem entry replaces any serial-port entry with the same name, so
                        // each port appears once with the modem's name as its description.
                        portLists.Remove(dupData);
                        portLists.Add(pi);
                        mo.Dispose();
                    }

                    moc.Dispose();
                    modemClass.Dispose();
                }

                //Sort with port name
                portLists.Sort((x, y) => x.portName.CompareTo(y.portName));
            }
            catch
            {
            }

            // Only entries whose description contains "Modem" are returned. Any exception raised
            // during the query is swallowed, and whatever entries were collected before it are
            // still filtered here.
            foreach (var pi in portLists)
            {
                //Modem
                if (pi.discription != null && pi.discription.Contains("Modem"))
                    _portInfoList.Add(pi);
            }
        }
        #endregion

        #region Private Function

        public static int OpenPort(int portNum)
        {
            return OpenSerialPort(portNum);
        }

        public static void ClosePort()
        {
            CloseSerialPort();
        }

        // To test reading GPS data from COM port.
        public static void ReadGpsDataFromComPort(int portNum)
        {
            Console.WriteLine("Reading GPS Data...");
            ReadGpsData(portNum);
        }
        #endregion
    }
}
