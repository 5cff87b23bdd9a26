namespace MxWirelessSignalLib {
    /// <summary>
    /// Ties a modem's friendly name to the USB port it is attached to.
    /// </summary>
    public struct ModemDevice {
        public string friendlyName;
        public int usbPort;
    }

    /// <summary>
    /// Links a slot with the wireless interface found in it; moduleExist tells whether a module is
    /// fitted.
    /// </summary>
    public struct SlotWirelessInfo {
        public bool moduleExist;
        public SLOT_ENTRY slotInfo;
        public WirelessInterfaceInfo wirelessInfo;
    }

    public struct WiFiInterfaceInfo {
        public string name;
        public string description;
        public string state;
        /// <summary>
        /// Text as printed by netsh, e.g. "87%", not a number.
        /// </summary>
        public string signal;
        public string interfaceType;
    }

    public struct CellInterfaceInfo {
        public string name;
        public string description;
        public string state;
        public string signal;
    }

    public struct WirelessInterfaceInfo {
        public string name;
        public string description;
        public string state;
        public string signal;
        public SLOT_ENTRY slotInfo;
    }

    public struct GPIO_LED {
        public int address;
        public int bit;
    }

    /// <summary>
    /// An LED driven through a TCA9535 expander behind a CP2112 bridge: device index, expander
    /// address, port and bit; active holds the level that lights it.
    /// </summary>
    public struct CP2112_TCA9535_LED {
        public int cp2112Index;
        public int tca9535Address;
        public int port;
        public int bit;
        public int active;
    }

    /// <summary>
    /// Represents the wireless signal strength level.
    /// Higher values indicate stronger signal quality.
    /// </summary>
    public enum SIGNAL_LEVEL {
        /// <summary>
        /// Excellent signal quality (highest level).
        /// </summary>
        Excellent = 4,

        /// <summary>
        /// Good signal quality.
        /// </summary>
        Good = 3,

        /// <summary>
        /// Fair signal quality.
        /// </summary>
        Fair = 2,

        /// <summary>
        /// Poor signal quality.
        /// </summary>
        Poor = 1,

        /// <summary>
        /// No signal.
        /// </summary>
        None = 0,

        /// <summary>
        /// Wireless connection is disconnected.
        /// </summary>
        Disconnect = -1,

        /// <summary>
        /// No device present.
        /// </summary>
        NoDevice = -2
    }


}
