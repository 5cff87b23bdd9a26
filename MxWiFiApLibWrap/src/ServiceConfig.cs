/*
 * Keeps Wi-Fi module details and the current publisher in an INI file in the application base
 * folder, using the Win32 private-profile functions. It keeps the access point's SSID and password
 * in a separate file encrypted with DPAPI. SetModuleInfoToConfig writes a device count plus one
 * numbered section per device, and GetModuleInfoFromConfig reads them back. SetPublisherToConfig
 * records a section name, which GetPublisherFromConfig then uses to read a single device. The
 * login pair is written and read as two lines, SSID= and PASS=.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MxWiFiApLibWrap
{
    public class ServiceConfig
    {
        private static string folderPath
            = AppDomain.CurrentDomain.BaseDirectory;

        private static string configFile = "WiFiApSvcConfiguration.ini";
        private static string configPath = string.Format("{0}\\{1}", folderPath, configFile);
        private static string sensitiveConfigPath = string.Format("{0}\\{1}", folderPath, "WiFiDirectConfig.cfg");

        /// <summary>
        /// Writes key=val under [section] in the INI file at filePath, creating the file, section
        /// or key when it is absent.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Copies the value, or def when the key is missing, into retVal, truncated to fit size
        /// characters including the terminator. Callers here pass 255 against a capacity of 256.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern long GetPrivateProfileString(string section,string key, string def, StringBuilder retVal, int size, string filePath);
      
        /// <summary>
        /// Not used; login data is stored as "SSID=" and "PASS=" lines instead.
        /// </summary>
        struct SensitiveConfig
        { 
            public string ssid;
            public string pass;
        }

        public void SetConfig()
        {
        }

        /// <summary>
        /// Sections are numbered from 1: two devices give [WiFiModule] Count=2, [WiFi1] and
        /// [WiFi2]. Writing a shorter list later leaves the old higher-numbered sections in the
        /// file, but readers stop at Count.
        /// </summary>
        public void SetModuleInfoToConfig(List<ModuleInfoUCO.WiFiDeviceInfo> wifiInfos)
        {
            int count = wifiInfos.Count;
            WritePrivateProfileString("WiFiModule", "Count", count.ToString(), configPath);
            for (int i = 0; i < wifiInfos.Count; i++)
            {
                WritePrivateProfileString("WiFi" + (i + 1).ToString(), "Name", wifiInfos[i].Name, configPath);
                WritePrivateProfileString("WiFi" + (i + 1).ToString(), "FriendlyName", wifiInfos[i].FriendlyName, configPath);
                WritePrivateProfileString("WiFi" + (i + 1).ToString(), "InstanceId", wifiInfos[i].InstanceId, configPath);
                WritePrivateProfileString("WiFi" + (i + 1).ToString(), "Mac", wifiInfos[i].MacAddress, configPath);
            }
        }

        /// <summary>
        /// Returns 0 whenever Count parses, even when it is 0 and nothing is added. Returns -1 when
        /// Count is missing or not a number. Devices are appended to the caller's list, which is
        /// not cleared first.
        /// </summary>
        public int GetModuleInfoFromConfig(ref List<ModuleInfoUCO.WiFiDeviceInfo> wifiInfos)
        { 
            int retval = -1;
            StringBuilder countVal = new StringBuilder(256);

            GetPrivateProfileString("WiFiModule", "Count", "", countVal, 255, configPath);

            int count = 0;
            // A missing Count key reads as the empty default, and TryParse then fails, so the
            // result stays -1.
            if (int.TryParse(countVal.ToString(), out count))
            {
                for (int i = 0; i < count; i++)
                {
                    ModuleInfoUCO.WiFiDeviceInfo wifiInfo = new ModuleInfoUCO.WiFiDeviceInfo();
                    StringBuilder nameVal = new StringBuilder(256);
                    StringBuilder friendlyNameVal = new StringBuilder(256);
                    StringBuilder instanceIdVal = new StringBuilder(256);
                    StringBuilder macVal = new StringBuilder(256);

                    // Each key missing from the section reads as an empty string. Values longer
                    // than 254 characters come back truncated.
                    GetPrivateProfileString("WiFi" + (i + 1).ToString(), "Name", "", nameVal, 255, configPath);
                    GetPrivateProfileString("WiFi" + (i + 1).ToString(), "FriendlyName", "", friendlyNameVal, 255, configPath);
                    GetPrivateProfileString("WiFi" + (i + 1).ToString(), "InstanceId", "", instanceIdVal, 255, configPath);
                    GetPrivateProfileString("WiFi" + (i + 1).ToString(), "Mac", "", macVal, 255, configPath);

                    wifiInfo.Name = nameVal.ToString();
                    wifiInfo.FriendlyName = friendlyNameVal.ToString();
                    wifiInfo.InstanceId = instanceIdVal.ToString();
                    wifiInfo.MacAddress = macVal.ToString();
                    wifiInfos.Add(wifiInfo);
                }
                retval = 0;
            }

            return retval;
        }

        /// <summary>
        /// wifiIndex must follow the 1-based numbering of SetModuleInfoToConfig; for example, 2
        /// points the publisher at [WiFi2].
        /// </summary>
        public void SetPublisherToConfig(int wifiIndex)
        {
            WritePrivateProfileString("Publisher", "CurrentPublisher", "WiFi" + wifiIndex.ToString(), configPath);
        }

        /// <summary>
        /// When no publisher is recorded, returns false and leaves wifiInfo untouched. When the
        /// named section doesn't exist, the fields are set to empty strings and the method still
        /// returns true.
        /// </summary>
        public bool GetPublisherFromConfig(ref ModuleInfoUCO.WiFiDeviceInfo wifiInfo)
        {
            string wifiSection = string.Empty;
            StringBuilder currPublisher = new StringBuilder(256);

            GetPrivateProfileString("Publisher", "CurrentPublisher", "", currPublisher, 255, configPath);
            wifiSection = currPublisher.ToString();

            // The literal text "null", or a missing key that reads as an empty string, counts as
            // no publisher.
            if (wifiSection!= "null" && wifiSection != "")
            {
                StringBuilder nameVal = new StringBuilder(256);
                StringBuilder friendlyNameVal = new StringBuilder(256);
                StringBuilder instanceIdVal = new StringBuilder(256);
                StringBuilder macVal = new StringBuilder(256);

                GetPrivateProfileString(wifiSection, "Name", "", nameVal, 255, configPath);
                GetPrivateProfileString(wifiSection, "FriendlyName", "", friendlyNameVal, 255, configPath);
                GetPrivateProfileString(wifiSection, "InstanceId", "", instanceIdVal, 255, configPath);
                GetPrivateProfileString(wifiSection, "Mac", "", macVal, 255, configPath);

                wifiInfo.Name = nameVal.ToString();
                wifiInfo.FriendlyName = friendlyNameVal.ToString();
                wifiInfo.InstanceId = instanceIdVal.ToString();
                wifiInfo.MacAddress = macVal.ToString();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks only that the encrypted file exists, not that it can be decrypted.
        /// </summary>
        public bool CheckLoginConfigExist()
        {
            FileInfo sensitiveConfigFile = new FileInfo(sensitiveConfigPath);

            if (sensitiveConfigFile.Exists)
            {
                return true; ;
            }
            else
            {
                return false;
            }
        }

        public void SetLoginInfoToConfig(string ssid, string password)
        {
            // The entropy must match at decryption, so the file can be read back only on this
            // machine and only while its name is unchanged.
            byte[] entropy = Encoding.ASCII.GetBytes(Environment.MachineName);
            // Environment.NewLine separates the two lines. GetLoginInfoFromConfig relies on this
            // order and on each prefix being exactly five characters.
            string data = String.Format("SSID={0}" + Environment.NewLine + "PASS={1}", ssid, password);

            EncryptDataTest(data, entropy, DataProtectionScope.LocalMachine, sensitiveConfigPath);
        }

        public bool GetLoginInfoFromConfig(ref string ssid, ref string password)
        {
            FileInfo sensitiveConfigFile = new FileInfo(sensitiveConfigPath);

            if (sensitiveConfigFile.Exists)
            {
                byte[] entropy = Encoding.ASCII.GetBytes(Environment.MachineName);
                string data = DecryptDataTest(entropy, DataProtectionScope.LocalMachine, sensitiveConfigPath);

                // The split uses both CR and LF, and empty entries are dropped, so a CRLF pair
                // yields no empty item. Entry 0 is the SSID line and entry 1 is the PASS line.
                var configInfos = data.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int count = configInfos.Length;

                // Substring(5) removes "SSID=" or "PASS=". An empty value such as "PASS=" gives an
                // empty string.
                ssid = configInfos[0].Substring(5);
                password = configInfos[1].Substring(5);

                return true;
            }
            else
            {
                return false;
            }
        }

        public void EncryptDataTest(string data, byte[] Entropy, DataProtectionScope Scope, string filePath)
        {
            // ASCII is also used in DecryptDataTest, so ASCII text decrypts back to exactly what
            // was written.
            byte[] dataInByte = Encoding.ASCII.GetBytes(data);
            // Encrypt the data.
            byte[] protectedData = ProtectedData.Protect(dataInByte, Entropy, Scope);

            File.WriteAllBytes(filePath, protectedData);
        }

        /// <summary>
        /// ProtectedData.Unprotect throws CryptographicException when the entropy or scope differ
        /// from those used to protect the file, or when the file contents have changed.
        /// </summary>
        public string DecryptDataTest(byte[] Entropy, DataProtectionScope Scope, string filePath)
        {
            // Read the encoded data from the file.
            byte[] protectedData = File.ReadAllBytes(filePath);

            // Decrypt the data using the given scope.
            byte[] originalData = ProtectedData.Unprotect(protectedData, Entropy, Scope);

            // Convert the data into string.
            string data = Encoding.ASCII.GetString(originalData);

            return data;
        }
    }
}
