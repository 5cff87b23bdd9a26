/*
 * Holds one slot's interface and method strings, USB 2 and USB 3 ports, and LED entries.
 */
using System.Management;
using MxDeviceMgmtLib;
using Newtonsoft.Json;

namespace MxWirelessSignalLib {
    public struct SLOT_ENTRY {
        public string slotInterface;
        public string method;
        public int usb2Port;
        public int usb3Port;
        public int ledCount;
        public CP2112_TCA9535_LED[] cp2112Tca9535Led;
    }

}
