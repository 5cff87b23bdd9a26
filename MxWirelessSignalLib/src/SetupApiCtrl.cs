/*
 * Enumerates present devices of one setup class through the Windows SetupAPI and turns each one
 * into a ModemDevice with a friendly name and a port number taken from its location string.
 * GetModemDeviceList opens a device information set and walks it by index until
 * SetupDiEnumDeviceInfo returns false. It reads each entry's properties with GetDeviceProperty and
 * destroys the set in a finally block. GetDeviceProperty reports any failure as the text "Unknow",
 * which the enumeration loop uses to skip entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MxWirelessSignalLib
{
    public class SetupApiCtrl
    {
        static MxDeviceMgmtLib.Logger logger = new MxDeviceMgmtLib.Logger();

        /// <summary>
        /// Mirrors the native SP_DEVINFO_DATA layout field for field, so sequential layout is
        /// required for the marshaller to pass it by reference.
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
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            byte[] PropertyBuffer,
            uint PropertyBufferSize,
            out uint RequiredSize
        );

        /// <summary>
        /// Flag and property codes as defined in the SetupAPI headers for SetupDiGetClassDevs and
        /// SetupDiGetDeviceRegistryProperty.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint SPDRP_DEVICEDESC = 0x00000000;
        private const uint SPDRP_CLASSGUID = 0x00000008;
        private const uint SPDRP_FRIENDLYNAME = 0x0000000C;
        private const uint SPDRP_LOCATION_INFORMATION = 0x0000000D;
        /// <summary>
        /// This fills the list with a ModemDevice for each present device in the network class.
        /// Devices whose location is unavailable or contains "bus" are skipped. It returns 0 on
        /// success and -1 if enumeration cannot start or throws. The list is cleared first, so a
        /// failure leaves it partly filled.
        /// </summary>
        public static int GetModemDeviceList(ref List<ModemDevice> _modemDeviceList)
        {
            _modemDeviceList.Clear();
            Guid modemGuid = new Guid("4d36e96d-e325-11ce-bfc1-08002be10318");
            Guid netGuid = new Guid("4d36e972-e325-11ce-bfc1-08002be10318");
            // DIGCF_PRESENT without DIGCF_ALLCLASSES limits the set to present devices of the
            // class GUID passed, here netGuid.
            IntPtr deviceInfoSet =
                SetupDiGetClassDevs(ref netGuid, null, IntPtr.Zero, DIGCF_PRESENT);
            // SetupDiGetClassDevs reports failure with INVALID_HANDLE_VALUE, which is -1, and zero
            // is treated as a failure too.
            if (deviceInfoSet == IntPtr.Zero || deviceInfoSet == new IntPtr(-1))
            {
                Console.WriteLine("Can't get device Location Info.");
                return -1;
            }

            SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
            // cbSize must hold the marshalled size of the struct before the first enumeration
            // call, or SetupAPI rejects the struct.
            deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);

            try
            {
                uint i = 0;
                // The same deviceInfoData is refilled for each index. The loop ends at the first
                // index that has no device, when the call returns false.
                while (SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData))
                {
                    i++;
                    string locationInfo = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_LOCATION_INFORMATION);
                    // Drops both unreadable locations, which come back as "Unknow", and any
                    // location whose text contains "bus" in any casing.
                    if (locationInfo != "Unknow" && locationInfo.ToLower().Contains("bus") == false)
                    {
                        ModemDevice device = default(ModemDevice);

                        string friendlyName = GetDeviceProperty(deviceInfoSet, ref deviceInfoData, SPDRP_FRIENDLYNAME);

                        // Splits on line breaks and dots, and the fourth piece becomes the port.
                        // For example, "a.b.c.5" yields 5. With fewer than four pieces the index
                        // throws, the exception is logged and port stays -1, while a fourth piece
                        // that is not a number makes TryParse set port to 0.
                        string[] infos = locationInfo.Split(new char[] { '\n', '\r', '.' }, StringSplitOptions.RemoveEmptyEntries);
                        int port = -1;

                        try
                        {
                            Int32.TryParse(infos[3], out port);
                        }
                        catch (Exception ex)
                        {
                            logger.LogEvent(string.Format("xxxx [Exception] Get Modem Device List Exception: Int32.TryParse Error"));
                            logger.LogEvent(string.Format("{0} - {1}", friendlyName, locationInfo));
                            logger.LogEvent(ex.Message.ToString());
                        }

                        device.usbPort = port;

                        device.friendlyName = friendlyName;
                        _modemDeviceList.Add(device);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("xxxx [Exception] Get Modem Device List Exception: "));
                logger.LogEvent(ex.ToString());
                return -1;
            }
            finally
            {
                // Runs on every path once the set was opened, including the early return from the
                // catch.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }


            return 0;
        }

        private static string GetDeviceProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property)
        {
            // Returned unchanged when the call fails or throws, and callers compare against this
            // exact text.
            string value = "Unknow";
            // Fixed 1024-byte buffer. A property larger than this makes the call fail and reads as
            // "Unknow".
            byte[] propertyBuffer = new byte[1024];
            uint propertyRegDataType;
            uint requiredSize;
            try
            {
                bool result = SetupDiGetDeviceRegistryProperty(
                    deviceInfoSet,
                    ref deviceInfoData,
                    property,
                    out propertyRegDataType,
                    propertyBuffer,
                    (uint)propertyBuffer.Length,
                    out requiredSize
               );

                if (result)
                {
                    // Decodes the whole buffer as UTF-16, matching the wide-character API that
                    // CharSet.Auto selects on Windows. Trimming NULs from both ends drops the
                    // zero-filled tail.
                    value = Encoding.Unicode.GetString(propertyBuffer).Trim('\0');
                }
            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("xxxx [Exception] Get Device Property Exception: "));
                logger.LogEvent(ex.ToString());
            }

            return value;
        }

    }
}
