/*
 * Wraps a native Wi-Fi access point library and the Windows service around it.
 * InitialWiFiDirectLegacyApObj reads the stored credentials through ServiceConfig, creates the
 * native instance and configures it. The start and stop methods then act on that handle until
 * ReleaseWiFiApObj destroys it. Publication status depends on the OS product name read from the
 * registry, which selects a PowerShell check of virtual adapters or of physical Wi-Fi adapters
 * through ModuleInfoUCO. The service is started, stopped and restarted with PowerShell cmdlets,
 * and its startup type is set through sc.exe.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;

namespace MxWiFiApLibWrap
{
    public class WiFiApUCO
    {
        /// <summary>
        /// Each value equals an index into db_os_version_list, which lets GetOsVersion cast IndexOf
        /// directly; -1 means no match.
        /// </summary>
        public enum OS_VERSION
        {
            None = -1,
            W10LTSC21H2 = 0,
            W11LTSC24H2 = 1
        }
        /// <summary>
        /// The order matters: each string's position must equal its OS_VERSION value.
        /// </summary>
        public List<string> db_os_version_list = new List<string>() 
        { 
            "Windows 10 Enterprise LTSC 2021", 
            "Windows 10 Enterprise LTSC 2024"            
        };

        ModuleInfoUCO moduleInfoUco = new ModuleInfoUCO();
        ServiceConfig svcConfig = new ServiceConfig();

        /// <summary>
        /// Stays IntPtr.Zero until InitialWiFiDirectLegacyApObj runs. Start, stop and release pass
        /// on whatever handle is held here.
        /// </summary>
        IntPtr wifiApClassInstance = IntPtr.Zero;

        [DllImport("MxWiFiApLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateWiFiApClass();

        [DllImport("MxWiFiApLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CallSetConnectionConfig(IntPtr instance, [MarshalAs(UnmanagedType.LPStr)] string ssid, [MarshalAs(UnmanagedType.LPStr)] string pass);

        [DllImport("MxWiFiApLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CallStartWiFiAp(IntPtr instance);

        [DllImport("MxWiFiApLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CallStopWiFiAp(IntPtr instance);

        [DllImport("MxWiFiApLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroyWiFiApClass(IntPtr instance);

        public void InitialWiFiDirectLegacyApObj()
        {
            string ssid = string.Empty;
            string password = string.Empty;

            // The result is not checked. Without the login file, ssid and password stay empty
            // strings and are passed to the native library as they are.
            GetLoginInfo(ref ssid, ref password);
            wifiApClassInstance = CreateWiFiApClass();
            CallSetConnectionConfig(wifiApClassInstance, ssid, password);
        }

        public void StartWiFiDirectLegacyAp()
        {
            CallStartWiFiAp(wifiApClassInstance);
        }

        public void StopWiFiDirectLegacyAp()
        {
            CallStopWiFiAp(wifiApClassInstance);
        }

        public void ReleaseWiFiApObj()
        {
            DestroyWiFiApClass(wifiApClassInstance);
        }

        public bool CheckLoginInfo()
        {
            return svcConfig.CheckLoginConfigExist();
        }

        public bool GetLoginInfo(ref string ssid, ref string password)
        {
            return svcConfig.GetLoginInfoFromConfig(ref ssid, ref password);
        }

        public OS_VERSION GetOsVersion()
        {
            OS_VERSION retval = OS_VERSION.None;
            // Reads the 32-bit registry view of CurrentVersion. If the key or ProductName is
            // absent, the following lines throw instead of returning None.
            string opsVerKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion";
            RegistryKey local_machine = Registry.LocalMachine;
            RegistryKey opsVer = local_machine.OpenSubKey(opsVerKeyPath);

            string osVerVal = opsVer.GetValue("ProductName").ToString();
            opsVer.Close();

            // For example, "Windows 10 Enterprise LTSC 2024" is at index 1 and maps to
            // W11LTSC24H2, while any name not in the list gives -1, which maps to None.
            retval = (OS_VERSION)db_os_version_list.IndexOf(osVerVal);

            return retval;
        }

        public bool CheckWiFiDirectPublicStatus()
        {
            bool isPublished = false;
            OS_VERSION currentOsVersion = GetOsVersion();

            // None and any unlisted value leave isPublished false.
            switch (currentOsVersion)
            {
                case OS_VERSION.None:
                    break;
                case OS_VERSION.W10LTSC21H2:
                    isPublished = CheckWiFiVirtualAdapterStatus();
                    break;
                case OS_VERSION.W11LTSC24H2:
                    isPublished = CheckWin11WiFiDirectPublicStatus();
                    break;
                default:
                    break;
            }

            return isPublished;
        }

        public bool CheckWin11WiFiDirectPublicStatus()
        {
            bool isPublished = false;
            ModuleInfoUCO.WiFiDeviceInfo publisher = moduleInfoUco.GetCurrPublisher();

            // The publisher's FriendlyName is matched by substring. A 6E module checks physical
            // Wi-Fi adapters, skipping the names that GetWiFiInterfaceList puts in the list. A
            // QCA61x4A module checks virtual adapters. Any other module returns false.
            if(publisher.FriendlyName.Contains("Wi-Fi 6E"))
            {
                var skipWiFiDevice = new List<string>();

                moduleInfoUco.GetWiFiInterfaceList(ref skipWiFiDevice);
                isPublished = CheckWiFiStatus(skipWiFiDevice);
            }
            else if(publisher.FriendlyName.Contains("Qualcomm Atheros QCA61x4A"))
            {
                isPublished = CheckWiFiVirtualAdapterStatus();
            }

            return isPublished;
        }

        public bool CheckWiFiStatus(List<string> skipWiFi)
        {
            // Lists adapters whose names start with "Wi-Fi", with their Status and other columns,
            // as PSObjects.
            string script = @"Get-NetAdapter | Where-Object{$_.Name -like 'Wi-Fi*'} | Select-Object -Property Name, InterfaceDescription, Status, MacAddress";

            List<string> scripts = new List<string>();
            scripts.Add(script);

            Collection<PSObject> results = new Collection<PSObject>();

            // Only a return value of 0 is treated as success; any other value makes the method
            // return false.
            if(moduleInfoUco.RunPowerShell(scripts, ref results) == 0)
            {
                foreach (PSObject result in results)
                {
                    string wifiName = result.Members["Name"].Value.ToString();
                    // This is a case-sensitive, exact membership test of wifiName against the skip
                    // list.
                    var skipTheWiFi = from wifi in skipWiFi
                                      where wifiName == wifi
                                      select wifiName;

                    if (skipTheWiFi.Count() > 0)
                    {
                        continue;
                    }

                    string status = result.Members["Status"].Value.ToString();

                    // The first adapter that is not skipped and has Status exactly "Up" gives
                    // true. For example, with a skip list of ["Wi-Fi"], adapters "Wi-Fi" Up and
                    // "Wi-Fi 2" Disconnected give false.
                    if (status == "Up")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool CheckWiFiVirtualAdapterStatus()
        {
            // Any adapter whose description contains "Virtual Adapter" counts, and the first one
            // that is Up gives true.
            string script = @"Get-NetAdapter | Where-Object{$_.InterfaceDescription -like '*Virtual Adapter*'} | Select-Object -Property Name, InterfaceDescription, Status";

            List<string> scripts = new List<string>();
            scripts.Add(script);

            Collection<PSObject> results = new Collection<PSObject>();

            if (moduleInfoUco.RunPowerShell(scripts, ref results) == 0)
            {
                foreach (PSObject result in results)
                {
                    string status = result.Members["Status"].Value.ToString();


                    if (status == "Up")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void SetLoginInfo(string ssid, string password)
        {
            svcConfig.SetLoginInfoToConfig(ssid, password);
        }

        public void StartWiFiApService()
        {
            // Codes for SetServiceStatus are 0 to stop, 1 to start and 2 to restart. The returned
            // success flag is discarded.
            SetServiceStatus("MxWiFiApService", 1);
        }

        public void StopWiFiApService() 
        {
            SetServiceStatus("MxWiFiApService", 0);
        }
        public void RestartWiFiApService()
        {
            SetServiceStatus("MxWiFiApService", 2);
        }

        /// <summary>
        /// autoMode 0 sets manual (demand) start and 1 sets delayed automatic start. Any other
        /// value leaves the sc.exe arguments empty.
        /// </summary>
        public void SetWiFiApServiceStartType(int autoMode)
        {
            SetServiceStartTypeBySc("MxWiFiApService", autoMode);
        }

        public bool GetWiFiApServiceStartType()
        {
            string startType = string.Empty;
            string script = string.Empty;

            script = string.Format("Get-Service -Name \"{0}\" | Select-Object -Property StartType", "MxWiFiApService");

            List<string> scripts = new List<string>();
            scripts.Add(script);

            Collection<PSObject> results = new Collection<PSObject>();

            if (moduleInfoUco.RunPowerShell(scripts, ref results) == 0)
            {
                // The loop keeps the StartType of the last row. With no rows, or with a failed
                // run, startType stays empty and the method returns false.
                foreach (PSObject result in results)
                {
                    startType = result.Members["StartType"].Value.ToString();
                }
            }

            if(startType == "Automatic")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool SetServiceStartType(string svcName, int type)
        {
            string script = string.Empty;

            switch (type)
            {
                case 0:
                    script = string.Format("Set-Service -Name \"{0}\" -StartupType Manual", svcName);
                    break;
                case 1:
                    script = string.Format("Set-Service -Name \"{0}\" -StartupType Automatic", svcName);
                    break;
            }

            List<string> scripts = new List<string>();
            scripts.Add(script);

            Collection<PSObject> results = new Collection<PSObject>();

            if (moduleInfoUco.RunPowerShell(scripts, ref results) == 0)
            {
                foreach (PSObject result in results)
                {
                }
                return true;
            }
            else 
                return false;
        }

        /// <summary>
        /// Returns sc.exe's standard output, or "Timeout". Output is read only after the process
        /// exits.
        /// </summary>
        private string SetServiceStartTypeBySc(string svcName, int type)
        {
            string arguments = string.Empty;

            switch (type)
            {
                case 0:
                    arguments = string.Format("config {0} start=demand", svcName);
                    break;
                case 1:
                    arguments = string.Format("config {0} start=delayed-auto", svcName);
                    break;
            }

            var exeName = System.IO.Path.Combine(Environment.SystemDirectory, "sc.exe");

            System.Diagnostics.Process procSc = new System.Diagnostics.Process();
            procSc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            procSc.StartInfo.FileName = exeName;
            procSc.StartInfo.Arguments = arguments;
            procSc.StartInfo.UseShellExecute = false;
            procSc.StartInfo.CreateNoWindow = true;
            procSc.StartInfo.RedirectStandardOutput = true;
            procSc.StartInfo.RedirectStandardInput = true;
            procSc.Start();

            string scOutput = "";
            // Waits up to 30000 ms. On timeout the process is killed and "Timeout" replaces the
            // output.
            if (procSc.WaitForExit(30000) == true)
            {
                scOutput += procSc.StandardOutput.ReadToEnd();
            }
            else
            {
                procSc.Kill();
                scOutput = "Timeout";
            }
            procSc.Dispose();

            return scOutput;
        }

        private bool SetServiceStatus(string svcName, int svcStatus)
        {
            string script = string.Empty;

            // An unknown svcStatus leaves the script empty, which is still passed to
            // RunPowerShell.
            switch (svcStatus)
            {
                case 0:
                    script = string.Format("Stop-Service -Name \"{0}\"", svcName);
                    break;
                case 1:
                    script = string.Format("Start-Service -Name \"{0}\"", svcName);
                    break;
                case 2:
                    script = string.Format("Restart-Service -Name \"{0}\"", svcName);
                    break;
            }

            List<string> scripts = new List<string>();
            scripts.Add(script);

            Collection<PSObject> results = new Collection<PSObject>();
            
            // Returns true only when RunPowerShell returns 0. The loop over results has no effect.
            if (moduleInfoUco.RunPowerShell(scripts, ref results) == 0)
            {
                foreach (PSObject result in results)
                {
                }
                return true;
            }
            else
                return false;
        }
    }
}
