using System.Text;

namespace MxLBPLibrary
{
    /// <summary>
    /// The LAN-bypass settings kept by the MCU. Every call returns 0 on success and 1 when the MCU
    /// cannot be reached or refuses the command.
    /// </summary>
    public class MxLBP
    {
        #region Property
        private RealMCU MCU { get; set; }

        /// <summary>
        /// Command bytes: each mode is read with GET_ + n and written with SET_ + n.
        /// </summary>
        private enum LBP_Command : byte
        {
            GET_VERSION = 0x00,
            GET_RELAY = 0x10,
            GET_WDT_RESET,
            GET_WDT_RELAY,
            GET_APP_WDT,
            GET_APP_WDT_RESET,
            GET_APP_WDT_RELAY,
            GET_POWER_OFF_RELAY,
            SET_RELAY = 0x20,
            SET_WDT_RESET,
            SET_WDT_RELAY,
            SET_APP_WDT,
            SET_APP_WDT_RESET,
            SET_APP_WDT_RELAY,
            SET_POWER_OFF_RELAY,
            APP_WDT_KICK = 0x30
        }
        #endregion

        #region Constructors
        public MxLBP(RealMCU mcu)
        {
            this.MCU = mcu;
        }
        #endregion

        #region Core function
        public int GetRelayMode(out int mode) { return GetMode(LBP_Command.GET_RELAY, out mode); }
        public int SetRelayMode(int mode) { return SetMode(LBP_Command.SET_RELAY, (byte)mode); }
        public int GetWDTResetMode(out int mode) { return GetMode(LBP_Command.GET_WDT_RESET, out mode); }
        public int SetWDTResetMode(int mode) { return SetMode(LBP_Command.SET_WDT_RESET, (byte)mode); }
        public int GetWDTRelayMode(out int mode) { return GetMode(LBP_Command.GET_WDT_RELAY, out mode); }
        public int SetWDTRelayMode(int mode) { return SetMode(LBP_Command.SET_WDT_RELAY, (byte)mode); }
        public int GetAppWDTResetMode(out int mode) { return GetMode(LBP_Command.GET_APP_WDT_RESET, out mode); }
        public int SetAppWDTResetMode(int mode) { return SetMode(LBP_Command.SET_APP_WDT_RESET, (byte)mode); }
        public int GetAppWDTRelayMode(out int mode) { return GetMode(LBP_Command.GET_APP_WDT_RELAY, out mode); }
        public int SetAppWDTRelayMode(int mode) { return SetMode(LBP_Command.SET_APP_WDT_RELAY, (byte)mode); }
        public int GetPowerOffRelayMode(out int mode) { return GetMode(LBP_Command.GET_POWER_OFF_RELAY, out mode); }
        public int SetPowerOffRelayMode(int mode) { return SetMode(LBP_Command.SET_POWER_OFF_RELAY, (byte)mode); }

        /// <summary>
        /// The App WDT mode (0 disable, 1 enable) and its timeout in seconds.
        /// </summary>
        public int GetAppWDTMode(out int mode, out int timeout)
        {
            mode = 0;
            timeout = 0;
            if (!this.MCU.Transfer((byte)LBP_Command.GET_APP_WDT, new byte[0], 2, out byte[] reply))
            {
                return 1;
            }

            mode = reply[0];
            timeout = reply[1];
            return 0;
        }

        public int SetAppWDTMode(int mode, int timeout)
        {
            return SetMode(LBP_Command.SET_APP_WDT, (byte)mode, (byte)timeout);
        }

        /// <summary>
        /// Tells the MCU that the application is alive, before the App WDT timeout runs out.
        /// </summary>
        public int SendAppWDTKick()
        {
            return SetMode(LBP_Command.APP_WDT_KICK);
        }

        public int GetMCUFirmwareVersion(out string version)
        {
            version = string.Empty;
            if (!this.MCU.Transfer((byte)LBP_Command.GET_VERSION, new byte[0], 10, out byte[] reply))
            {
                return 1;
            }

            version = Encoding.ASCII.GetString(reply);
            return 0;
        }

        private int GetMode(LBP_Command command, out int mode)
        {
            mode = 0;
            if (!this.MCU.Transfer((byte)command, new byte[0], 1, out byte[] reply))
            {
                return 1;
            }

            mode = reply[0];
            return 0;
        }

        /// <summary>
        /// Sends a command with its data; the MCU answers one status byte, 0 for success.
        /// </summary>
        private int SetMode(LBP_Command command, params byte[] data)
        {
            if (!this.MCU.Transfer((byte)command, data, 1, out byte[] reply) || reply[0] != 0)
            {
                return 1;
            }

            return 0;
        }
        #endregion
    }
}
