/*
 * Declares the plain data types the library passes around for cellular modules: connection and
 * alive-check settings, module and interface descriptions, signal and SIM states, and GPIO pin
 * maps for M2B and PCIE sockets. Each pin map comes in a mixed form built from GPIO and in forms
 * that use only CP2112_TCA9535_GPIO or only SIO_GPIO. No type here has behavior.
 */
namespace MxCellMgmtLib
{
    /// <summary>
    /// Holds a pin in both the CP2112_TCA9535_GPIO and the SIO_GPIO form side by side. As a struct
    /// it is copied on assignment, so editing a copy taken from a socket description leaves the
    /// original unchanged.
    /// </summary>
    public struct GPIO
    {
        public CP2112_TCA9535_GPIO cp2112_tca9535;
        public SIO_GPIO sio_gpio;
        public int active;
    }
    public enum SIM_STATUS
    {
        /// <summary>
        /// Values are explicit, so an int from elsewhere casts straight to a member, and only Error
        /// is negative.
        /// </summary>
        Error = -1,
        Ready = 0,
        SIM_PIN = 1,
        Incorrect_PIN = 2,
        Unlock_PIN_OK = 3,
    }

    /// <summary>
    /// Groups the alive-check target and its three numeric limits into one value that is copied
    /// wherever it is passed.
    /// </summary>
    public struct CheckAliveConfig
    {
        public string targetHost;
        public int pingTimeout;
        public int checkInterval;
        public int retryThreshold;
    }

    public struct ConnectProfile
    {
        public string cellName;
        public string internetApn;
        public string attachApn;
        public int sim_slot;
        public string pin_code;
        public string ip_method;
    }

    public struct ModuleInfo
    {
        public string cellName;
        public string model;
        public string modemName1;
        public string modemName2;
        public int modemPort1;
        public int modemPort2;
        public string slotInterface;
        public string wwanAdapter;
        public string manufacturer;
        public int gpsPort;
        /// <summary>
        /// This is a string while ConnectProfile.sim_slot is an int, so comparing the two needs a
        /// conversion.
        /// </summary>
        public string sim_slot_count;
        public string sim_switch_method;
        public int usbPort;
        public string print;
    }

    /// <summary>
    /// Both m2b and pcie are struct fields, so neither can be null; the unused one keeps default
    /// values instead.
    /// </summary>
    public struct SOCKET_INFO
    {
        public string method;
        public M2B_SOCKET_INFO m2b;
        public PCIE_SOCKET_INFO pcie;
        public int usb2_port;
        public int usb3_port;

    }

    public struct M2B_SOCKET_INFO
    {
        public string method;
        /// <summary>
        /// In a default-constructed M2B_SOCKET_INFO this array is null, so check it before
        /// indexing.
        /// </summary>
        public GPIO[] CFG;
        public GPIO power;
        public GPIO moduleOnOff;
        public GPIO reset;
        public GPIO w_disable;
        public GPIO simCtrl;
        /// <summary>
        /// Like CFG, this array stays null unless it is assigned.
        /// </summary>
        public MODULE_STATUS[] module_status;
    }
    public struct PCIE_SOCKET_INFO
    {
        public string method;
        public GPIO power;
        public GPIO reset;
        public GPIO w_disable;
        public GPIO wlmc;
        public GPIO alive;
        public GPIO simCtrl;

    }
    public struct NR_MODULE_INFO
    {
        public string method;
        public MODULE_CP2112_TCA9535 module_cp2112Tca9535;
        public MODULE_SIO_GPIO module_sioGpio;
    }
    public struct MODULE_STATUS
    {
        public GPIO alive;
        public string module;
    }

    /// <summary>
    /// This type and the other CP2112_TCA9535 and SIO_GPIO types repeat the M2B, PCIE and module
    /// layouts with a single pin type each.
    /// </summary>
    public struct M2B_CP2112_TCA9535
    {
        public CP2112_TCA9535_GPIO[] CFG;
        public CP2112_TCA9535_GPIO power;
        public CP2112_TCA9535_GPIO moduleOnOff;
        public CP2112_TCA9535_GPIO reset;
        public CP2112_TCA9535_GPIO w_disable;
        public CP2112_TCA9535_GPIO simCtrl;
    }
    public struct PCIE_CP2112_TCA9535
    {
        public CP2112_TCA9535_GPIO power;
        public CP2112_TCA9535_GPIO reset;
        public CP2112_TCA9535_GPIO w_disable;
        public CP2112_TCA9535_GPIO wlmc;
        public CP2112_TCA9535_GPIO alive;
        public CP2112_TCA9535_GPIO simCtrl;
    }

    public struct MODULE_CP2112_TCA9535
    {
        public CP2112_TCA9535_GPIO[] CFG;
        public CP2112_TCA9535_GPIO module_alive;
    }
    public struct M2B_SIO_GPIO
    {
        public SIO_GPIO[] CFG;
        public SIO_GPIO power;
        public SIO_GPIO moduleOnOff;
        public SIO_GPIO reset;
        public SIO_GPIO w_disable;
        public SIO_GPIO simCtrl;
    }
    public struct PCIE_SIO_GPIO
    {
        public SIO_GPIO power;
        public SIO_GPIO reset;
        public SIO_GPIO w_disable;
        public SIO_GPIO wlmc;
        public SIO_GPIO alive;
        public SIO_GPIO simCtrl;
    }
    public struct MODULE_SIO_GPIO
    {
        public SIO_GPIO[] CFG;
        public SIO_GPIO module_alive;
    }

    public struct CellInterfaceInfo
    {
        public string name;
        public string description;
        public string state;
        public string manufacturer;
        public string model;
        public string fwVersion;
        public string providerName;
    }

    /// <summary>
    /// Higher values mean a stronger signal, and the non-signal states are negative. For example, a
    /// check of level &gt;= Fair accepts 2, 3 and 4 but rejects Disconnect (-1) and NoDevice (-2).
    /// </summary>
    public enum SIGNAL_LEVEL
    {
        Excellent = 4,
        Good = 3,
        Fair = 2,
        Poor = 1,
        None = 0,
        Disconnect = -1,
        NoDevice = -2
    }

    /// <summary>
    /// Callers compare these codes by number, so any new command needs a value not used here.
    /// </summary>
    public enum SVC_CUSTOM_CMD
    {
        Re_Connect = 0x80,         /* 128 : 0x80*/
        Re_CheckAlive = 0x81,       /* 129 : 0x81*/    
        Re_Connect_CheckAlive = 0x82, /* 130 : 0x82*/
        Stop_CheckAlive = 0x83,    /* 131 : 0x83*/
        Start_CheckAlive = 0x84,  /* 132 : 0x84*/
        Set_PowerOffModule_Disable = 0x85,  /* 133 : 0x85*/
    }
}
