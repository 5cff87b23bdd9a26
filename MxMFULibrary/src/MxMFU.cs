/*
 * Reads a per-model JSON profile and can check a GPIO bit to confirm the hardware has the
 * submodule. It then opens a 9600-baud 8N1 serial port and registers an event log source. Over
 * that port it exchanges command packets with an MCU to query the firmware version and drive an
 * upgrade. InitMxMFU creates the SerialPort and EventLog that every packet method hands to its
 * packet object, so it has to succeed before those methods are called. ReadFirmwareFile cuts an
 * image into 128-byte chunks, and a caller sends each one with SendFirmwareUpgradePkt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using MxMFULibrary.Packet;

namespace MxMFULibrary
{
    public class MxMFU
    {
        #region Property
        /// <summary>
        /// ReadConfig fills this struct field; it assigns the members in place, so they start at
        /// their defaults until a profile is loaded.
        /// </summary>
        public Config MFUconfig;
        #endregion

        #region Constructors
        public MxMFU() { }
        #endregion

        #region HW Info
        [DllImport("readConfig.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void GetModelInfo(StringBuilder modelName, StringBuilder serialNumber);

        /// <summary>
        /// InitMxMFU treats any nonzero value returned through DetectSubModule as meaning the model
        /// does not support the upgrade function.
        /// </summary>
        [DllImport("mxlibgpioDLL.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetGpioValueDLL(UInt16 address, int bit);

        private SerialPort SerialPort { get; set; }
        private EventLog EventLog { get; set; }
        #endregion


        /// <summary>
        /// Returns 0 once the port is open. Returns -1 when detection yields nonzero or no COM name
        /// was loaded; because ReadConfig swallows its own errors, a missing or unreadable profile
        /// also ends up here.
        /// </summary>
        public int InitMxMFU()
        {
            ReadConfig();

            // Profiles without a Detect section leave DetectMethod null, so detection is skipped
            // entirely.
            if (!string.IsNullOrEmpty(MFUconfig.DetectMethod))
            {
                if (DetectSubModule(MFUconfig.DetectMethod, MFUconfig.DetectAddress, MFUconfig.DetectBit) != 0)
                {
                    Console.WriteLine("This model does not support this function");
                    return -1;
                }
            }

            if (!string.IsNullOrEmpty(MFUconfig.COM))
            {
                SerialPort = new SerialPort(MFUconfig.COM, 9600) { Parity = Parity.None, StopBits = StopBits.One, DataBits = 8 };
            }
            else
            {
                Console.WriteLine("Get ModelName Fail");
                return -1;
            }

            // The event source has to exist before Source and Log are set below; creating a source
            // normally needs administrative rights.
            this.EventLog = new EventLog();

            // Register the event source if it does not exist  
            if (!EventLog.SourceExists("SelmeriaMCUFirmwareUpgrade"))
            {
                EventLog.CreateEventSource("SelmeriaMCUFirmwareUpgrade", "Selmeria MCU Firmware Upgrade");
            }

            this.EventLog.Source = "SelmeriaMCUFirmwareUpgrade";
            this.EventLog.Log = "Selmeria MCU Firmware Upgrade";

            // The port is opened last, so the earlier -1 returns never leave an open port behind;
            // Open can still throw, for example when the port is busy.
            this.SerialPort.Open();

            return 0;
        }

        /// <summary>
        /// Only the method "gpio" performs a check; any other method string returns 0 and counts as
        /// supported.
        /// </summary>
        private int DetectSubModule(string method, int address, int bit)
        {
            int result = 0;
            if (method == "gpio")
            {
                result = GetGpioValueDLL((ushort)address, bit);
            }

            return result;
        }

        private void ReadConfig()
        {
            // Load HW info 
            StringBuilder ModelName = new StringBuilder(256);
            StringBuilder SerialNumber = new StringBuilder(256);
            GetModelInfo(ModelName, SerialNumber);

            if (ModelName != null)
            {
                this.MFUconfig.ModelName = ModelName.ToString();

                // The path is relative to the working directory, for example model X gives
                // .\MxMFUProfile\MxMFUProfile[X].json.
                var filePath = string.Format(".\\MxMFUProfile\\MxMFUProfile[{0}].json", ModelName.ToString());

                // A missing file or missing key is only printed, and any fields not yet assigned
                // keep their previous values.
                try
                {
                    string json = string.Empty;

                    using (var r = new StreamReader(filePath))
                    {
                        json = r.ReadToEnd();
                    }

                    dynamic array = JToken.Parse(json);
                    this.MFUconfig.COM = array[ModelName.ToString()]["COM"].ToString();
                    this.MFUconfig.Reboot = array[ModelName.ToString()]["Reboot"].ToString();

                    // Detect is optional, and when present its ADDRESS and BITS values are
                    // converted to int.
                    if (array[ModelName.ToString()]["Detect"] != null)
                    {
                        this.MFUconfig.DetectMethod = array[ModelName.ToString()]["Detect"]["METHOD"].ToString();
                        this.MFUconfig.DetectAddress = array[ModelName.ToString()]["Detect"]["ADDRESS"];
                        this.MFUconfig.DetectBit = array[ModelName.ToString()]["Detect"]["BITS"];
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        #region Core function
        /// <summary>
        /// Sends command 0x01 with the status as a single byte, so values above 255 wrap. Returns 1
        /// if the send or the read fails; otherwise it hands the response to RunCommand and returns
        /// 0.
        /// </summary>
        public int SetFirmwareUpgrade(int upgradeStatus)
        {
            MxMFULibrary.Packet.FWUpgrade cmdFirmwareUpgrade = new MxMFULibrary.Packet.FWUpgrade(this.SerialPort, this.EventLog);
            byte[] cmdData = new byte[1] { (byte)upgradeStatus };

            byte[] cmdByteArray = cmdFirmwareUpgrade.CreatePacket(0x01, cmdData);

            if (!cmdFirmwareUpgrade.SendPacket(cmdByteArray))
            {
                return 1;
            }

            byte[] cmdRespond;
            if (!cmdFirmwareUpgrade.ReadPacket(0x01, out cmdRespond))
            {
                return 1;
            }

            cmdFirmwareUpgrade.RunCommand(cmdRespond);
            return 0;
        }

        /// <summary>
        /// The index is truncated to one byte, so chunk 256 goes out as 0. With a 128-byte chunk
        /// the payload is 129 bytes, index first.
        /// </summary>
        public int SendFirmwareUpgradePkt(int index, byte[] upgradeData)
        {
            MxMFULibrary.Packet.FWUpgradePkt cmdFirmwareUpgrade = new MxMFULibrary.Packet.FWUpgradePkt(this.SerialPort, this.EventLog);

            //Payload include packet number + upgrade data
            byte[] cmdData = new byte[upgradeData.Length + 1];
            cmdData[0] = (byte)index;
            upgradeData.CopyTo(cmdData, 1);

            byte[] cmdByteArray = cmdFirmwareUpgrade.CreatePacket(0x81, cmdData);

            if (!cmdFirmwareUpgrade.SendPacket(cmdByteArray))
            {
                return 1;
            }

            byte[] cmdRespond;
            if (!cmdFirmwareUpgrade.ReadPacket(0x01, out cmdRespond))
            {
                return 1;
            }

            cmdFirmwareUpgrade.RunCommand(cmdRespond);
            return 0;
        }

        /// <summary>
        /// Sends command 0x00 with no payload and decodes the reply as ASCII into version. Returns
        /// 1 with an empty version on any failure.
        /// </summary>
        public int GetFirmwareVersion(out string version)
        {
            version = string.Empty;

            MxMFULibrary.Packet.FWVersion cmdFirmwareVersion = new MxMFULibrary.Packet.FWVersion(this.SerialPort, this.EventLog);
            byte[] cmdByteArray = cmdFirmwareVersion.CreatePacket(0x00, null);

            if (!cmdFirmwareVersion.SendPacket(cmdByteArray))
            {
                return 1;
            }


            byte[] cmdRespond;
            if (!cmdFirmwareVersion.ReadPacket(0x0A, out cmdRespond))
            {
                return 1;
            }

            try
            {
                version = Encoding.ASCII.GetString(cmdRespond);
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Drops the first 8192 bytes and slices the rest into 128-byte chunks, padding the last
        /// chunk with 0xFF. A file of 8192 bytes or fewer yields an empty list.
        /// </summary>
        public List<byte[]> ReadFirmwareFile(string fileName)
        {
            byte[] binFile = null;

            var info = new FileInfo(fileName);
            long filesize = info.Length;
            using (FileStream infile = System.IO.File.Open(fileName, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(infile, Encoding.UTF8))
                {
                    // The length is cast to int, so files over 2 GB do not read correctly here.
                    binFile = reader.ReadBytes((int)filesize);
                }
            }

            List<byte[]> upgradefile = new List<byte[]>();

            if (binFile != null)
            {

                // Example: an 8392-byte file leaves 200 bytes, giving chunks at offsets 8192 and
                // 8320. The second chunk holds 72 file bytes followed by 56 bytes of 0xFF.
                for (int com_index = 8192; com_index < binFile.Length; com_index += 128)
                {
                    byte[] data = new byte[128];
                    int real_index = com_index;
                    for (int data_index = 0; data_index < 128; data_index++)
                    {
                        if (real_index >= binFile.Length)
                        {
                            data[data_index] = 0xFF;
                        }
                        else
                        {
                            data[data_index] = binFile[real_index];
                        }

                        real_index++;
                    }

                    upgradefile.Add(data);
                }

                return upgradefile;
            }

            return null;
        }
        #endregion

        #region Struct
        /// <summary>
        /// The results of the packet methods.
        /// </summary>
        public enum MxMFBuffStatus
        {
            BUFF_OK,
            BUFF_ERROR
        }

        /// <summary>
        /// DetectAddress is cast to ushort before the GPIO call, so values above 65535 wrap.
        /// </summary>
        public struct Config
        {
            public string ModelName;
            public string COM;
            public string Reboot;
            public string DetectMethod;
            public int DetectAddress;
            public int DetectBit;
        }
        #endregion

    }
}
