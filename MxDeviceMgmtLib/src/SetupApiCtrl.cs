/*
 * Lists the devices of one Windows setup class that are present now (modems, network adapters or
 * ports) through SetupAPI, as SetupDiDeviceInfo entries. Each public method passes a class GUID
 * and a flag to GetDeviceList. GetDeviceList opens a device information set, walks it by index
 * until enumeration stops, and fills each entry from registry properties, plus the device key's
 * PortName value when the flag is set. It then destroys the set. Failures are logged through the
 * shared logger and reported as -1, while a property that cannot be read becomes an empty string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MxDeviceMgmtLib
{
    /// <summary>
    /// One present device as SetupAPI reports it.
    /// </summary>
    public struct SetupDiDeviceInfo
    {
        /// <summary>
        /// Empty when the caller did not ask for ports or the device key has no PortName value.
        /// </summary>
        public string portName;
        public string friendlyName;
        public string location;
        public string manufacture;
    }

    /// <summary>
    /// Lists the present modems, network adapters and ports through SetupAPI.
    /// </summary>
    public class SetupApiCtrl
    {
        static Logger logger = new Logger();

        /// <summary>
        /// Sequential layout mirrors the native SP_DEVINFO_DATA; the native calls check cbSize, so
        /// it must be set before enumeration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);
        /// <summary>
        /// CharSet.Auto binds the wide variant on Windows, which is why GetDeviceProperty decodes
        /// the buffer as UTF-16.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property, out uint PropertyRegDataType, byte[] PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiOpenDevRegKey(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
            uint Scope, uint HwProfile, uint KeyType, uint samDesired);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData);
        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Limits the set to devices currently attached; without it, devices installed earlier but
        /// unplugged would be listed too.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint SPDRP_DEVICEDESC = 0x00000000;
        private const uint SPDRP_MFG = 0x0000000B;
        private const uint SPDRP_FRIENDLYNAME = 0x0000000C;
        private const uint SPDRP_LOCATION_INFORMATION = 0x0000000D;
        private const uint DICS_FLAG_GLOBAL = 0x00000001;
        private const uint DIREG_DEV = 0x00000001;
        private const uint KEY_READ = 0x00020019;

        /// <summary>
        /// The standard setup class GUIDs for the Modem, Net and Ports classes.
        /// </summary>
        private static readonly Guid modemGuid = new Guid("4d36e96d-e325-11ce-bfc1-08002be10318");
        private static readonly Guid netGuid = new Guid("4d36e972-e325-11ce-bfc1-08002be10318");
        private static readonly Guid portsGuid = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");

        /// <summary>
        /// Present modems, each with the COM port from its device registry key.
        /// </summary>
        public static int GetModemDeviceList(ref List<SetupDiDeviceInfo> _deviceList)
        {
            return GetDeviceList(modemGuid, true, ref _deviceList);
        }

        /// <summary>
        /// Present network adapters (the modules' WWAN adapters among them).
        /// </summary>
        public static int GetModemAdapterList(ref List<SetupDiDeviceInfo> _deviceList)
        {
            return GetDeviceList(netGuid, false, ref _deviceList);
        }

        /// <summary>
        /// Present ports (COM and LPT), such as a module's NMEA port.
        /// </summary>
        public static int GetModulePortList(ref List<SetupDiDeviceInfo> _deviceList)
        {
            return GetDeviceList(portsGuid, true, ref _deviceList);
        }

        /// <summary>
        /// The list is cleared first. Returns 0 on success and -1 if enumeration cannot start or throws.
        /// </summary>
        private static int GetDeviceList(Guid classGuid, bool withPort, ref List<SetupDiDeviceInfo> _deviceList)
        {
            _deviceList.Clear();
            // A null enumerator takes devices from every enumerator; the handle returned here must
            // be passed to SetupDiDestroyDeviceInfoList.
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, DIGCF_PRESENT);
            // Failure can come back as zero or as INVALID_HANDLE_VALUE (-1), so both are checked.
            if (deviceInfoSet == IntPtr.Zero || deviceInfoSet == new IntPtr(-1))
            {
                logger.LogEvent("Can't get device list.");
                return -1;
            }

            SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
            // The same struct is reused for every index, and cbSize stays set across calls.
            deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);
            try
            {
                // The loop ends at the first index SetupDiEnumDeviceInfo rejects, so a class with
                // no present devices leaves the list empty and still returns 0.
                for (uint i = 0; SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData); i++)
                {
                    SetupDiDeviceInfo device = new SetupDiDeviceInfo();
                    device.friendlyName = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_FRIENDLYNAME);
                    // Many devices have no friendly name; the device description is used in its
                    // place.
                    if (device.friendlyName == string.Empty)
                    {
                        device.friendlyName = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_DEVICEDESC);
                    }
                    device.location = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_LOCATION_INFORMATION);
                    device.manufacture = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_MFG);
                    device.portName = withPort ? GetPortName(deviceInfoSet, ref deviceInfoData) : string.Empty;
                    _deviceList.Add(device);
                }
            }
            catch (Exception ex)
            {
                // Entries added before the exception stay in the list even though -1 is returned.
                logger.LogEvent("xxxx [Exception] Get Device List Exception: ");
                logger.LogEvent(ex.ToString());
                return -1;
            }
            finally
            {
                // Runs after success, after the catch returns -1 and after any exception, so the
                // set is freed on every path past the handle check.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            return 0;
        }

        private static string GetDeviceProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property)
        {
            // A property longer than 1024 bytes makes the call fail, and the property then reads
            // as empty.
            byte[] propertyBuffer = new byte[1024];
            uint propertyRegDataType;
            uint requiredSize;
            if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, property, out propertyRegDataType,
                propertyBuffer, (uint)propertyBuffer.Length, out requiredSize))
            {
                return string.Empty;
            }
            // The whole buffer is decoded and the trailing NULs are trimmed. For example, "Modem"
            // followed by zero bytes becomes "Modem".
            return Encoding.Unicode.GetString(propertyBuffer).Trim('\0');
        }

        /// <summary>
        /// The "PortName" value of the device's hardware key, such as "COM5"; empty when it has none.
        /// </summary>
        private static string GetPortName(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData)
        {
            // Opens the device's hardware key (DIREG_DEV) for the global profile, read-only.
            IntPtr hKey = SetupDiOpenDevRegKey(deviceInfoSet, ref deviceInfoData, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_READ);
            if (hKey == IntPtr.Zero || hKey == new IntPtr(-1))
            {
                return string.Empty;
            }
            try
            {
                byte[] data = new byte[256];
                uint size = (uint)data.Length;
                uint type;
                // A nonzero result means an error, such as no PortName value or one longer than
                // 256 bytes.
                if (RegQueryValueEx(hKey, "PortName", IntPtr.Zero, out type, data, ref size) != 0)
                {
                    return string.Empty;
                }
                // RegQueryValueEx replaces size with the number of bytes written. For "COM5" that
                // is 10 bytes with the terminator, which decodes to five characters and trims to
                // "COM5".
                return Encoding.Unicode.GetString(data, 0, (int)size).Trim('\0');
            }
            finally
            {
                RegCloseKey(hKey);
            }
        }
    }
}
