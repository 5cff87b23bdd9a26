using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MxDeviceMgmtLib
{
    /// <summary>
    /// Steps of the cellular assistant service, as the service writes them to CellularConfig.ini
    /// and the tools read them back.
    /// </summary>
    public enum SVC_STATUS
    {
        SVC_STATUS_START,
        SVC_STATUS_POWERON,
        SVC_STATUS_INITIAL_MODULE,
        SVC_STATUS_CONNECT,
        SVC_STATUS_CHECK_ALIVE,
        SVC_STATUS_POWEROFF,
        SVC_STATUS_STOP,
    }

    /// <summary>
    /// The computer's model information and the INI file access shared by the tools.
    /// </summary>
    public static class DeviceInfo
    {
        private static string cellConfigPath = string.Format("{0}\\{1}", AppDomain.CurrentDomain.BaseDirectory, "CellularConfig.ini");

        public struct ModelInfo
        {
            public string modelName;
            public string serialNumber;
        }

        [DllImport("readConfig.dll", EntryPoint = "GetModelInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern void ReadModelInfo(StringBuilder modelName, StringBuilder serialNumber);

        [DllImport("Kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("Kernel32")]
        public static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Fills the model name and the serial number from the BIOS configuration.
        /// </summary>
        public static void GetModelSerial(ref ModelInfo _modelInfo)
        {
            StringBuilder modelName = new StringBuilder(256);
            StringBuilder serialNumber = new StringBuilder(256);
            ReadModelInfo(modelName, serialNumber);
            _modelInfo.modelName = modelName.ToString();
            _modelInfo.serialNumber = serialNumber.ToString();
        }

        /// <summary>
        /// Fills the model name; the serial number is filled too, as the library reports both.
        /// </summary>
        public static void GetModelInfo(ref ModelInfo _modelInfo)
        {
            GetModelSerial(ref _modelInfo);
        }

        /// <summary>
        /// Reads the service step from the [Service] section of CellularConfig.ini; a missing or
        /// unknown value reads as stopped.
        /// </summary>
        public static SVC_STATUS GetServiceStatusFromConfig()
        {
            StringBuilder outStr = new StringBuilder(255);
            GetPrivateProfileString("Service", "Status", "", outStr, 255, cellConfigPath);
            SVC_STATUS status;
            if (!Enum.TryParse(outStr.ToString(), out status))
            {
                status = SVC_STATUS.SVC_STATUS_STOP;
            }
            return status;
        }

        public static void SetServiceStatusToConfig(SVC_STATUS _status)
        {
            WritePrivateProfileString("Service", "Status", _status.ToString(), cellConfigPath);
        }
    }
}
