using System;
using System.Diagnostics;
using System.IO.Ports;

namespace MxMFULibrary.Packet
{
    /// <summary>
    /// One MCU command over the serial port. A frame, both ways, is the command byte, the data
    /// length, the data and an 8-bit sum of all bytes before it; the MCU answers with the same
    /// command.
    /// </summary>
    public abstract class PacketBase
    {
        #region Property
        protected SerialPort SerialPort { get; set; }
        protected EventLog EventLog { get; set; }
        protected byte Command { get; set; }
        #endregion

        #region Constructors
        protected PacketBase(SerialPort serialPort, EventLog eventLog)
        {
            this.SerialPort = serialPort;
            this.EventLog = eventLog;
        }
        #endregion

        #region Core function
        public byte[] CreatePacket(byte command, byte[] data)
        {
            this.Command = command;
            int length = (data == null) ? 0 : data.Length;
            byte[] packet = new byte[length + 3];
            packet[0] = command;
            packet[1] = (byte)length;
            if (data != null)
            {
                data.CopyTo(packet, 2);
            }
            packet[length + 2] = CheckSum(packet, length + 2);
            return packet;
        }

        public bool SendPacket(byte[] packet)
        {
            try
            {
                this.SerialPort.DiscardInBuffer();
                this.SerialPort.Write(packet, 0, packet.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the answer to the last created packet, which must carry dataLength data bytes;
        /// returns false on a timeout, another command, another length or a wrong checksum.
        /// </summary>
        public bool ReadPacket(byte dataLength, out byte[] reply)
        {
            reply = null;
            byte[] packet = new byte[dataLength + 3];
            try
            {
                this.SerialPort.ReadTimeout = 3000;
                for (int count = 0; count < packet.Length;)
                {
                    count += this.SerialPort.Read(packet, count, packet.Length - count);
                }
            }
            catch (Exception)
            {
                return false;
            }

            if (packet[0] != this.Command || packet[1] != dataLength || packet[dataLength + 2] != CheckSum(packet, dataLength + 2))
            {
                return false;
            }

            reply = new byte[dataLength];
            Array.Copy(packet, 2, reply, 0, dataLength);
            return true;
        }

        /// <summary>
        /// Records the MCU's answer (0 is success) in the event log.
        /// </summary>
        public virtual void RunCommand(byte[] reply)
        {
            string answer = BitConverter.ToString(reply);
            this.EventLog.WriteEntry(string.Format("{0} 0x{1:X2}: MCU answered {2}", GetType().Name, this.Command, answer),
                (reply.Length > 0 && reply[0] == 0) ? EventLogEntryType.Information : EventLogEntryType.Error);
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

    /// <summary>Sets the upgrade mode: 1 enters it, 2 erases the firmware, 0 leaves it.</summary>
    public class FWUpgrade : PacketBase
    {
        public FWUpgrade(SerialPort serialPort, EventLog eventLog) : base(serialPort, eventLog) { }
    }

    /// <summary>Sends one numbered 128-byte firmware packet.</summary>
    public class FWUpgradePkt : PacketBase
    {
        public FWUpgradePkt(SerialPort serialPort, EventLog eventLog) : base(serialPort, eventLog) { }
    }

    /// <summary>Asks for the MCU firmware version.</summary>
    public class FWVersion : PacketBase
    {
        public FWVersion(SerialPort serialPort, EventLog eventLog) : base(serialPort, eventLog) { }
    }
}
