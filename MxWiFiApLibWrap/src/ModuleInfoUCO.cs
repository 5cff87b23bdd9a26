/*
 * Finds the Wi-Fi network modules on a Windows host and tracks which one is the publisher used to
 * set up the Wi-Fi AP. Modules come from a PowerShell Get-PnpDevice query, which is joined to .NET
 * NetworkInterface entries by description to get adapter name and MAC address. Wi-Fi Direct
 * virtual adapters are dropped, and the rest are sorted by name and saved through ServiceConfig.
 * Later calls read that saved list, so the 1-based publisher index in the config refers to
 * positions in it. The publisher is found by matching MAC strings whose first octet is zeroed, and
 * the two private lists are scratch state that several public methods clear and refill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Net.NetworkInformation;

namespace MxWiFiApLibWrap
{
    public class ModuleInfoUCO
    {
        // methods
        public List<WiFiDeviceInfo> GetModuleInfoList(int rescanMode)
        {
            List<WiFiDeviceInfo> moduleInfos = new List<WiFiDeviceInfo>();

            // The saved list is used as is unless it is empty or rescanMode is 1, so any
            // rescanMode other than 1 behaves like 0.
            GetWiFiNetworkInfoFromConfig(ref moduleInfos);

            if ((moduleInfos.Count == 0) || (rescanMode == 1))
            {
                moduleInfos.Clear();
                wifiNetworkInfos.Clear();
                wifiModuleInfos.Clear();
                GetWiFiNetworkInfoByPs(ref wifiNetworkInfos);
                // Devices are dropped by a substring test on FriendlyName, so any adapter whose
                // name contains the Wi-Fi Direct virtual adapter text is excluded.
                var tempInfo = from wifiInfo in wifiNetworkInfos where wifiInfo.FriendlyName.Contains("Microsoft Wi-Fi Direct Virtual Adapter") != true select wifiInfo;
                wifiModuleInfos = tempInfo.ToList();
                
                // Sorting by adapter Name fixes the order that the 1-based config indexes refer
                // to, while wifiModuleInfos keeps scan order.
                moduleInfos = wifiModuleInfos.OrderBy(x => x.Name).ToList();

                svcConfig.SetModuleInfoToConfig(moduleInfos);
            }
            return moduleInfos;
        }
        public WiFiDeviceInfo GetCurrPublisher()
        {
            WiFiDeviceInfo publisher = new WiFiDeviceInfo();
            // Falls back to a MAC lookup only when the config yields no publisher, then stores its
            // 1-based position. IndexOf compares the struct by value over all four fields, so a
            // publisher not found in the list gives -1 and 0 is stored. When no module matches the
            // MAC, the returned struct has every field null.
            if (svcConfig.GetPublisherFromConfig(ref publisher) == false)
            {
                publisher = GetCurrPublisherByMacAddr();
                wifiModuleInfos.Clear();
                // Reloads the list in the same order SetWiFiPublisher indexes, reading the config
                // first and scanning only when it is empty.
                wifiModuleInfos = GetModuleInfoList(0);
                int index = wifiModuleInfos.IndexOf(publisher);
                svcConfig.SetPublisherToConfig(index+1);
            }
            return publisher;
        }

        public void SetWiFiPublisher(int index)
        {
            // set _wifiInfo from config
            WiFiDeviceInfo _wifiInfo = new WiFiDeviceInfo();
            wifiModuleInfos.Clear();
            // Uses only the saved list, never a fresh scan, so the index matches what the last
            // listing showed; nothing is stored when the list is empty or the index is out of
            // range.
            GetWiFiNetworkInfoFromConfig(ref wifiModuleInfos);

            if (wifiModuleInfos.Count != 0)
            {
                // index is 1-based, as shown by the console listing.
                if (index < 1 || index > wifiModuleInfos.Count)
                {
                    Console.WriteLine("Module index must be 1 to {0}", wifiModuleInfos.Count);
                    return;
                }
                _wifiInfo = wifiModuleInfos[index - 1];
                svcConfig.SetPublisherToConfig(index);
                Console.WriteLine("Set");
                Console.WriteLine("{0} - {1}", _wifiInfo.Name, _wifiInfo.FriendlyName);
                Console.WriteLine("to setup WiFi AP");
            }
            else
            {
                Console.WriteLine("Please using command \"module_info\" or \"rescan\" first");
            }
        }
        public WiFiDeviceInfo GetCurrPublisherByMacAddr()
        {
            // update all mac address from ps command and netsh command
            wifiNetworkInfos.Clear();
            // Rescans adapters, then takes the virtual Wi-Fi MAC from the first Wi-Fi Direct
            // virtual adapter or, if none was found, from Get-NetAdapter. It returns the first
            // module whose MAC string equals that value exactly. Both sources zero the first
            // octet, so a module that differs from the virtual adapter only in that octet still
            // matches; with no match, the default struct comes back.
            GetWiFiNetworkInfoByPs(ref wifiNetworkInfos);
            var tempInfo = from wifiInfo in wifiNetworkInfos where wifiInfo.FriendlyName.Contains("Microsoft Wi-Fi Direct Virtual Adapter") != true select wifiInfo;
            wifiModuleInfos.Clear();
            wifiModuleInfos = tempInfo.ToList();

            // get device's virtual wifi mac address
            var tempInfoVirtualWiFi = from wifiInfo in wifiNetworkInfos where wifiInfo.FriendlyName.Contains("Microsoft Wi-Fi Direct Virtual Adapter") == true select wifiInfo;

            string virtualWiFiMacAddr = string.Empty;
            if (tempInfoVirtualWiFi.Count() > 0)
            {
                // get mac address from ps
                WiFiDeviceInfo _wifiInfo = tempInfoVirtualWiFi.FirstOrDefault();
                virtualWiFiMacAddr = _wifiInfo.MacAddress;
            }
            else
            {
                // get mac addres from netsh command
                virtualWiFiMacAddr = GetVirtualWiFiMacAddressFromPs();
            }

            // get publisher from module list
            var tempInfoPublisher = from module in wifiModuleInfos where module.MacAddress.CompareTo(virtualWiFiMacAddr) == 0 select module;
            WiFiDeviceInfo publisher = tempInfoPublisher.FirstOrDefault();
            return publisher;
        }

        private string GetVirtualWiFiMacAddressFromPs()
        {
            List<string> wifiInterfaces = new List<string>();
            // Returns the MAC of the first 'Wi-Fi*' adapter whose name netsh does not list as a
            // WLAN interface. For example, A4-B1-C2-D3-E4-F5 loses its first two characters and
            // becomes 00-B1-C2-D3-E4-F5, the same form GetMacAddress builds. The result is empty
            // when PowerShell reports an error or every such adapter is a WLAN interface.
            GetWiFiInterfaceList(ref wifiInterfaces);

            string psCmd = "Get-NetAdapter | Where-Object{$_.Name -like 'Wi-Fi*'} | Select-Object -Property Name, InterfaceDescription, Status, MacAddress";
            List<string> psReqList = new List<string>();
            psReqList.Add(psCmd);
            Collection<PSObject> rslt = new Collection<PSObject>();
            if (RunPowerShell(psReqList, ref rslt) == 0)
            {
                foreach (var item in rslt)
                {
                    string wifiName = item.Members["Name"].Value.ToString();

                    // Names that netsh reports as WLAN interfaces are skipped.
                    var tempInfo = from wifi in wifiInterfaces where wifiName == wifi select wifiName;
                    if (tempInfo.Count() > 0)
                    {
                        continue;
                    }

                    string macAddr = item.Members["MacAddress"].Value.ToString();
                    macAddr = macAddr.Remove(0, 2);
                    macAddr = string.Format("00{0}", macAddr);
                    return macAddr;
                }
            }

            return "";
        }
        private string GetMacAddress(NetworkInterface[] nics, string friendlyName)
        {
            // Adapters are matched on Description against the PnP FriendlyName; when none matches,
            // the MAC address is empty.
            var tempInfo = from nic in nics where nic.Description == friendlyName select nic;
            NetworkInterface nic_info = tempInfo.FirstOrDefault();
            if (nic_info == null)
                return string.Empty;
            // Zeroing byte 0 before formatting yields text such as 00-1A-2B-3C-4D-5E, which is
            // directly string-comparable with GetVirtualWiFiMacAddressFromPs output.
            PhysicalAddress mac_info = nic_info.GetPhysicalAddress();
            byte[] tmp = mac_info.GetAddressBytes();
            tmp[0] = 0;

            return MacByteArrayToStr(tmp);
        }

        private string GetAdapterName(NetworkInterface[] nics, string friendlyName)
        {
            // Same Description match as GetMacAddress, returning the adapter's Name or an empty
            // string when nothing matches.
            var tempInfo = from nic in nics where nic.Description == friendlyName select nic;
            NetworkInterface nic_info = tempInfo.FirstOrDefault();
            return nic_info?.Name ?? string.Empty;
        }
        public void GetWiFiInterfaceList(ref List<string> _wifiInfoList)
        {
            _wifiInfoList.Clear();

            string outStr = string.Empty;
            string cmdStr = "wlan show interface";
            // The netsh result flag is not checked, so output read before a timeout is still
            // parsed.
            RunNetshCmd(cmdStr, ref outStr);

            try 
            { 
                string[] wifiInfoArray = outStr.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                var len = wifiInfoArray.Length;

                for (int i = 0; i < len; i++)
                {
                    string tempStr;
                    // A line containing Name followed by a line containing Description marks an
                    // interface, and its value is the text after the first colon, trimmed, so "
                    // Name : Wi-Fi 2" gives "Wi-Fi 2".
                    if (wifiInfoArray[i].Contains("Name") && wifiInfoArray[i + 1].Contains("Description"))
                    {
                        tempStr = wifiInfoArray[i].Remove(0, wifiInfoArray[i].IndexOf(':') + 1).Trim();
                        _wifiInfoList.Add(tempStr);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the scan and is only reported, leaving the names already
                // added in the list.
                Console.WriteLine(string.Format("[Exception] GetWiFiInterfaceList Error: {0}", ex.Message.ToString()));
            }
        }
        public void GetWiFiNetworkInfoByPs(ref List<WiFiDeviceInfo> wifiInfos)
        {
            // get network adapter list
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            // Builds one entry per NET-class PnP device with status OK whose friendly name
            // contains Wi-Fi or Qualcomm. The NIC snapshot above is taken once for all devices. If
            // PowerShell reports an error, rslt stays the empty collection created here, so the
            // list ends up empty.
            wifiInfos.Clear();

            // using powershell
            string psCmd = "Get-PnpDevice | Where-Object{($_.Class -eq 'NET') -and ($_.Status -eq 'OK') -and (($_.FriendlyName -like '*Wi-Fi*') -or ($_.FriendlyName -like '*Qualcomm*'))} | Select-Object -Property FriendlyName, InstanceId";
            List<string> psReqList = new List<string>();
            psReqList.Add(psCmd);
            Collection<PSObject> rslt = new Collection<PSObject>();

            RunPowerShell(psReqList, ref rslt);
            foreach (var item in rslt)
            {
                WiFiDeviceInfo wifiInfo;
                wifiInfo = new WiFiDeviceInfo();

                wifiInfo.FriendlyName = item.Members["FriendlyName"].Value.ToString();
                wifiInfo.InstanceId = item.Members["InstanceId"].Value.ToString();
                wifiInfo.Name = GetAdapterName(nics, item.Members["FriendlyName"].Value.ToString());
                wifiInfo.MacAddress = GetMacAddress(nics, item.Members["FriendlyName"].Value.ToString());

                wifiInfos.Add(wifiInfo);
            }
        }
        private void GetWiFiNetworkInfoFromConfig(ref List<WiFiDeviceInfo> wifiInfos)
        {
            // Clearing first means entries come only from the config.
            wifiInfos.Clear();
            svcConfig.GetModuleInfoFromConfig(ref wifiInfos);
        }
        private void ShowAllInfo(List<WiFiDeviceInfo> allInfos)
        {
            foreach (WiFiDeviceInfo _wifiInfo in allInfos)
            {
                Console.WriteLine("Name = {0}", _wifiInfo.Name);
                Console.WriteLine("Friendly Name = {0}", _wifiInfo.FriendlyName);
                Console.WriteLine("Instancd ID   = {0}", _wifiInfo.InstanceId);
                Console.WriteLine("Mac Address   = {0}", _wifiInfo.MacAddress);
                Console.WriteLine();
            }
        }
        private string MacByteArrayToStr(byte[] bytes)
        {
            // Each byte becomes two uppercase hex digits joined by hyphens, so {0x00,0x1A,0xFF}
            // gives 00-1A-FF and an empty array gives an empty string.
            string macStr = string.Empty;
            for (int i = 0; i < bytes.Length; i++)
            {
                macStr += bytes[i].ToString("X2");
                if (i != bytes.Length - 1)
                {
                    macStr += "-";
                }
            }

            return macStr;
        }
        
        // Run Powershell
        public int RunPowerShell(List<string> psCmdList, ref Collection<PSObject> psOut)
        {
            // Adds every script to one PowerShell instance and invokes it once, returning 0 and
            // the results on success. On error, psOut is left untouched, so callers keep the
            // collection they passed in.
            Collection<PSObject> results = new Collection<PSObject>();
            using (PowerShell powershell = PowerShell.Create())
            {
                foreach (var psCmd in psCmdList)
                {
                    powershell.AddScript(psCmd);
                }
                results = powershell.Invoke();

                PSDataCollection<ErrorRecord> errors = powershell.Streams.Error;
                if ((errors != null) && (errors.Count > 0))
                {
                    Console.WriteLine("\n[Error]\n");
                    foreach (var error in errors)
                    {
                        Console.WriteLine("Error: {0}", error.ToString());
                        // Returning inside the loop means only the first error is printed before
                        // -1 is returned.
                        return -1;
                    }
                }
            }
            psOut = results;
            return 0;
        }
        private bool RunNetshCmd(string netshArg, ref string outStr)
        {
            var netshFileName = System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe");
            Process procNetsh = new Process();

            procNetsh.StartInfo.FileName = netshFileName;
            procNetsh.StartInfo.Arguments = netshArg;
            procNetsh.StartInfo.UseShellExecute = false;
            procNetsh.StartInfo.RedirectStandardOutput = true;
            procNetsh.StartInfo.RedirectStandardInput = true;
            procNetsh.StartInfo.CreateNoWindow = true;
            procNetsh.Start();

            // Output is read to the end before waiting, so the 5000 ms wait starts after netsh
            // closes its output. On timeout, the process is killed and false is returned, but
            // outStr still holds what was read.
            outStr = procNetsh.StandardOutput.ReadToEnd();

            bool r = procNetsh.WaitForExit(5000);
            if (!r)
            {

                Console.WriteLine("process time out, process kill");
                procNetsh.Kill();
                return false;
            }

            procNetsh.Close();

            return true;
        }

        //members
        public struct WiFiDeviceInfo
        {
            /// <summary>
            /// Name and MacAddress stay empty when no NetworkInterface description equals
            /// FriendlyName, and MacAddress otherwise has its first octet zeroed.
            /// </summary>
            public string Name;
            public string FriendlyName;
            public string InstanceId;
            public string MacAddress;
        }

        private ServiceConfig svcConfig = new ServiceConfig();
        /// <summary>
        /// Every scanned device, Wi-Fi Direct virtual adapters included, as refilled by
        /// GetModuleInfoList and GetCurrPublisherByMacAddr.
        /// </summary>
        private List<WiFiDeviceInfo> wifiNetworkInfos = new List<WiFiDeviceInfo>();
        /// <summary>
        /// Modules without virtual adapters, either in scan order or as loaded from config. It is
        /// reassigned by several methods, so its contents depend on the last call.
        /// </summary>
        private List<WiFiDeviceInfo> wifiModuleInfos = new List<WiFiDeviceInfo>();
    }
}
