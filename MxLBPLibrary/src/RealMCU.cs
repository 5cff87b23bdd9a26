using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MxLBPLibrary
{
    /// <summary>
    /// The UART link to the LAN-bypass MCU, on the port named by "COM" in
    /// .\MxLBPprofile\MxLBPprofile[model].json. A frame, both ways, is the command byte, the data
    /// length, the data and an 8-bit sum of all bytes before it; the MCU answers with the same
    /// command.
    /// </summary>
    public class RealMCU
    {
        #region HW Info
        [DllImport("readConfig.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void GetModelInfo(StringBuilder modelName, StringBuilder serialNumber);

        private SerialPort SerialPort { get; set; }
        #endregion

        #region Core function
        /// <summary>
        /// Sends one command and reads its answer of replyLength data bytes. Returns false when the
        /// port cannot be opened, on a timeout, or when the answer is not well formed. The port is
        /// opened on the first call and stays open.
        /// </summary>
        public bool Transfer(byte command, byte[] data, int replyLength, out byte[] reply)
        {
            reply = null;
            try
            {
                if (this.SerialPort == null)
                {
                    SerialPort port = new SerialPort(ReadPortName(), 9600) { Parity = Parity.None, StopBits = StopBits.One, DataBits = 8, ReadTimeout = 3000 };
                    port.Open();
                    this.SerialPort = port;
                }

                byte[] packet = new byte[data.Length + 3];
                packet[0] = command;
                packet[1] = (byte)data.Length;
                data.CopyTo(packet, 2);
                packet[data.Length + 2] = CheckSum(packet, data.Length + 2);
                this.SerialPort.DiscardInBuffer();
                this.SerialPort.Write(packet, 0, packet.Length);

                packet = new byte[replyLength + 3];
                for (int count = 0; count < packet.Length;)
                {
                    count += this.SerialPort.Read(packet, count, packet.Length - count);
                }

                if (packet[0] != command || packet[1] != replyLength || packet[replyLength + 2] != CheckSum(packet, replyLength + 2))
                {
                    return false;
                }

                reply = new byte[replyLength];
                Array.Copy(packet, 2, reply, 0, replyLength);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ReadPortName()
        {
            StringBuilder modelName = new StringBuilder(256);
            StringBuilder serialNumber = new StringBuilder(256);
            GetModelInfo(modelName, serialNumber);
            string filePath = string.Format(".\\MxLBPprofile\\MxLBPprofile[{0}].json", modelName.ToString());
            using (var reader = new StreamReader(filePath))
            {
                return JToken.Parse(reader.ReadToEnd())[modelName.ToString()]["COM"].ToString();
            }
        }

        private static byte CheckSum(byte[] packet, int length)
        {
            int sum = 0;
            for (int i = 0; i < length; i++)
            {
                sum += packet[i];
            }

            return (byte)sum;
        }
        #endregion
    }
}
