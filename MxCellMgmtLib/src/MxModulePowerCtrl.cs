/*
 * Sequences power for cellular module sockets by driving GPIO lines, taking a PCIe LTE path or an
 * M2B NR path from each socket's method string ("PCIE" or "M2B"). Socket-level calls dispatch to
 * per-slot routines. Every pin access ends in SetGpioValue or GetGpioValue, which reach the
 * CP2112/TCA9535 expander only for the "cp2112_tca9535" method and otherwise return -1. Levels are
 * always relative to each line's active value: writing active asserts the line, and active ^ 1
 * writes the opposite level when active is 0 or 1. An NR module is recognized by packing four CFG
 * pins into a number and matching it in MxDeviceProfile.support_module_list, and that match also
 * picks the alive pin used for NR status.
 */
using MxDeviceMgmtLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MxCellMgmtLib
{
    public class MxModulePowerCtrl
    {
        static Logger logger = new Logger();
        /// <summary>
        /// Other method strings are skipped, and an empty list gives 0. Each M2B socket costs about
        /// 400 ms of CFG reads. Example: a recognized M2B socket plus a PCIE socket whose WLMC
        /// reads 0 (status -1) gives 1.
        /// </summary>
        public static int GetPoweredOnModuleCount(List<SOCKET_INFO> socketInfoList)
        {
            int count = 0; //0 module powered on

            //PCIe LTE module powered on if WLMC and Alive status are high
            //M2B NR module counted if a supported module is detected
            foreach (var info in socketInfoList)
            {
                if (info.method == "M2B")
                {
                    if (MxModulePowerCtrl.CheckNrModuleValidation(info.m2b))
                    {
                        count++;
                    }
                }
                else if (info.method == "PCIE")
                {
                    if (MxModulePowerCtrl.GetLteModuleStatus(info.pcie) == 1)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        public static int GetUsbPortInt(string location) //location is actually the comx info in registry. e.g. "USB (1, 0. 1, 2)"
        {
            // Splitting on ',', '.' and ')' as well as newlines yields four pieces from
            // "USB (1, 0. 1, 2)", and the fourth piece holds the port. Fewer than four pieces makes
            // words[3] throw IndexOutOfRangeException.
            string[] words = location.Split(new char[] { '\n', '\r', '.', ',', ')' }, StringSplitOptions.RemoveEmptyEntries);
            int port = -1; //1, 0, 1, 2 where "2" = usb port number 

            // TryParse writes 0 on failure, so a non-numeric fourth piece returns 0 rather than
            // the initial -1.
            int.TryParse(words[3], out port);
            return port;
        }

        /// <summary>
        /// Returns 1 only when the WLMC read equals the configured active level; a failed read
        /// comes back as -1 from GetGpioValue and so gives 0 for an active of 0 or 1.
        /// </summary>
        public static int GetmPCIeModuleSelection(PCIE_SOCKET_INFO pcie)
        {
            int active = GetGpioValue(pcie.wlmc, pcie.method); //1 for mPCIe module powered on, 0 for powered off

            if (active == pcie.wlmc.active)
                return 1;
            else
                return 0;
        }

        public static void InitialSocket(SOCKET_INFO socket_info)
        {
            if (socket_info.method == "PCIE")
            {
                InitialPcieSocket(socket_info.pcie);
            }
            else if (socket_info.method == "M2B")
            {
                InitialM2bSocket(socket_info.m2b);
            }
        }

        /// <summary>
        /// Drives power, module on/off, reset and W_DISABLE, in that order with 100 ms gaps, each
        /// to active ^ 1, the opposite of its asserted level. Example: a power line with active 1
        /// is written 0.
        /// </summary>
        public static void InitialM2bSocket(M2B_SOCKET_INFO m2b)
        {

            SetGpioValue(m2b.power, m2b.power.active ^ 1, m2b.method);
            System.Threading.Thread.Sleep(100);
            SetGpioValue(m2b.moduleOnOff, m2b.moduleOnOff.active ^ 1, m2b.method);
            System.Threading.Thread.Sleep(100);
            SetGpioValue(m2b.reset, m2b.reset.active ^ 1, m2b.method);
            System.Threading.Thread.Sleep(100);
            SetGpioValue(m2b.w_disable, m2b.w_disable.active ^ 1, m2b.method);

        }
        public static void InitialPcieSocket(PCIE_SOCKET_INFO pcie)
        {
            SetGpioValue(pcie.power, pcie.power.active ^ 1, pcie.method);
            System.Threading.Thread.Sleep(100);
            SetGpioValue(pcie.reset, pcie.reset.active ^ 1, pcie.method);
            System.Threading.Thread.Sleep(100);
            SetGpioValue(pcie.w_disable, pcie.w_disable.active ^ 1, pcie.method);
        }

        public static void SetSocketWirelessDisable(SOCKET_INFO socket_info)
        {
            if (socket_info.method == "PCIE")
            {
                SetGpioValue(socket_info.pcie.w_disable, socket_info.pcie.w_disable.active, socket_info.pcie.method);
            }
            else if (socket_info.method == "M2B")
            {
                SetGpioValue(socket_info.m2b.w_disable, socket_info.m2b.w_disable.active, socket_info.m2b.method);
            }
        }

        /// <summary>
        /// Waits 100 ms, then returns the slot routine's result: PowerOnLte always gives 0, and
        /// PowerOnNr gives -1 when no supported module is found. Any other method string gives -1
        /// here.
        /// </summary>
        public static int PowerOnCellular(SOCKET_INFO socket_info)
        {
            System.Threading.Thread.Sleep(100);
            if (socket_info.method == "PCIE")
            {
                return PowerOnLte(socket_info.pcie);
            }
            else if (socket_info.method == "M2B")
            {
                return PowerOnNr(socket_info.m2b);
            }

            return -1;
        }
        /// <summary>
        /// The PCIE path cuts power directly, with no shutdown command or wait, while the M2B path
        /// blocks in PowerOffNr until the module reports off.
        /// </summary>
        public static int PowerOffCellular(SOCKET_INFO socket_info)
        {
            System.Threading.Thread.Sleep(100);
            if (socket_info.method == "PCIE")
            {
                return DirectlyPowerOffLte(socket_info.pcie);
            }
            else if (socket_info.method == "M2B")
            {
                return PowerOffNr(socket_info.m2b);
            }

            return -1;
        }

        /// <summary>
        /// Releases W_DISABLE, asserts power, holds reset at its inactive level for 300 ms, then
        /// writes reset's active level. GPIO results are ignored, so 0 is returned even when writes
        /// fail.
        /// </summary>
        public static int PowerOnLte(PCIE_SOCKET_INFO pcie)
        {
            SetGpioValue(pcie.w_disable, pcie.w_disable.active ^ 1, pcie.method);

            SetGpioValue(pcie.power, pcie.power.active, pcie.method);
            SetGpioValue(pcie.reset, pcie.reset.active ^ 1, pcie.method);

            System.Threading.Thread.Sleep(300);
            SetGpioValue(pcie.reset, pcie.reset.active, pcie.method); // from high to low	

            return 0;
        }

        public static int SetLteSlotPowerOff(PCIE_SOCKET_INFO pcie)
        {
            SetGpioValue(pcie.power, pcie.power.active ^ 1, pcie.method);
            SetGpioValue(pcie.reset, pcie.reset.active ^ 1, pcie.method);
            return 0;
        }

        /// <summary>
        /// W_DISABLE is asserted before the shutdown command, and power and reset are only dropped
        /// after the alive poll ends.
        /// </summary>
        public static int SoftPowerOffLte(PCIE_SOCKET_INFO pcie, ModuleInfo moduleInfo)
        {
            SetGpioValue(pcie.w_disable, pcie.w_disable.active, pcie.method);
            MxModuleControl.SetModuleShutdown(moduleInfo);//AT OFF

            // This loop has no timeout. It polls every 200 ms while GetLteModuleStatus reads 1,
            // the module still alive; 0 (shut down) or -1 (WLMC low) ends it.
            var gpio_value = GetLteModuleStatus(pcie);
            while (gpio_value == 1)
            {
                gpio_value = GetLteModuleStatus(pcie);
                System.Threading.Thread.Sleep(200);
            }

            SetGpioValue(pcie.power, pcie.power.active ^ 1, pcie.method);
            SetGpioValue(pcie.reset, pcie.reset.active ^ 1, pcie.method); // from high to low	

            return 0;
        }

        /// <summary>
        /// Leaves the same final pin states as SoftPowerOffLte, but power drops right after
        /// W_DISABLE, with no shutdown command or polling.
        /// </summary>
        public static int DirectlyPowerOffLte(PCIE_SOCKET_INFO pcie)
        {
            SetGpioValue(pcie.w_disable, pcie.w_disable.active, pcie.method);
            SetGpioValue(pcie.power, pcie.power.active ^ 1, pcie.method);
            SetGpioValue(pcie.reset, pcie.reset.active ^ 1, pcie.method); // from high to low	
            return 0;
        }
        /// <summary>
        /// A failed WLMC read returns -1, which is not 0, so the alive pin is still read. The
        /// result is that raw read (1, 0 or -1), not a comparison with alive's active level.
        /// </summary>
        public static int GetLteModuleStatus(PCIE_SOCKET_INFO pcie)
        {
            int wlmc = GetGpioValue(pcie.wlmc, pcie.method);
            if (wlmc == 0) // Use WLMC to check if PCIe module selection is enabled
                return -1;

            return GetGpioValue(pcie.alive, pcie.method);
        }

        /// <summary>
        /// Reads CFG[0]..CFG[3] 100 ms apart and puts CFG[idx] in bit idx. Example: reads 1, 0, 1,
        /// 0 give config 5, and the index of the first list entry with config 5 is returned. No
        /// match, or any exception (logged), gives -1.
        /// </summary>
        public static int GetNrModuleIndex(M2B_SOCKET_INFO m2b)
        {
            int index = -1;
            try
            {
                uint config = 0;
                for (int idx = 0; idx < 4; idx++)
                {
                    // A failed read of -1 becomes 0xFFFFFFFF as uint and sets every bit from idx
                    // up. The comparison with the int config runs on long values, so such a config
                    // matches no entry.
                    uint value = (uint)GetGpioValue(m2b.CFG[idx], m2b.method); //3-->, 2, 1, 0<--- modePin3, 2, 1, 0
                    config |= value << idx;
                    System.Threading.Thread.Sleep(100);
                }

                var results = from module in MxDeviceProfile.support_module_list where module.config == config select module;
                if (results.Count() > 0)
                {
                    SUPPORT_MODULE matchObj = results.FirstOrDefault();
                    index = MxDeviceProfile.support_module_list.IndexOf(matchObj);
                }
            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("GetNrModuleIndex...Ex:"));
                logger.LogEvent(ex.Message.ToString());
            }

            return index;
        }

        public static bool CheckNrModuleValidation(M2B_SOCKET_INFO m2b)
        {
            int index = GetNrModuleIndex(m2b);
            if (index >= 0)
                return true; //validated

            return false; //there's no module inserted
        }

        /// <summary>
        /// Reads the CFG pins again, then takes the first module_status entry whose module name
        /// equals the matched supported module's name. It returns 1 when that entry's alive pin
        /// reads its active level, otherwise 0, and -1 when no supported module matches.
        /// </summary>
        public static int GetNrModuleStatus(M2B_SOCKET_INFO m2b)
        {
            int index = GetNrModuleIndex(m2b);
            if (index < 0)
                return index; //No module inserted, return -1

            SUPPORT_MODULE module = MxDeviceProfile.support_module_list[index];

            var results = from module_status in m2b.module_status where module_status.module == module.module select module_status;

            MODULE_STATUS matchObj = results.FirstOrDefault();
            int value = GetGpioValue(matchObj.alive, m2b.method);
            return (value == matchObj.alive.active) ? 1 : 0;
        }

        /// <summary>
        /// Nothing is driven when validation fails. After it the order is: release W_DISABLE, wait
        /// 500 ms, assert power, wait 200 ms, release reset, then assert module on/off; write
        /// results are ignored.
        /// </summary>
        public static int PowerOnNr(M2B_SOCKET_INFO m2b)
        {
            if (!CheckNrModuleValidation(m2b))
            {
                return -1;
            }

            SetGpioValue(m2b.w_disable, m2b.w_disable.active ^ 1, m2b.method);
            System.Threading.Thread.Sleep(500);

            SetGpioValue(m2b.power, m2b.power.active, m2b.method);
            System.Threading.Thread.Sleep(200);

            SetGpioValue(m2b.reset, m2b.reset.active ^ 1, m2b.method);
            SetGpioValue(m2b.moduleOnOff, m2b.moduleOnOff.active, m2b.method);
            Console.WriteLine("NR Module powered ON.");
            return 0;
        }

        public static int SetNrModuleOff(M2B_SOCKET_INFO m2b)
        {
            Console.WriteLine("Set NR Module power off.");
            return SetGpioValue(m2b.moduleOnOff, m2b.moduleOnOff.active ^ 1, m2b.method);//off;
        }

        /// <summary>
        /// Does the tail of PowerOffNr without the module-off signal or wait: assert reset, wait
        /// 500 ms, remove power, assert W_DISABLE.
        /// </summary>
        public static int SetNrSlotPowerOff(M2B_SOCKET_INFO m2b)
        {
            SetGpioValue(m2b.reset, m2b.reset.active, m2b.method);
            System.Threading.Thread.Sleep(500);

            SetGpioValue(m2b.power, m2b.power.active ^ 1, m2b.method);
            SetGpioValue(m2b.w_disable, m2b.w_disable.active, m2b.method);

            Console.WriteLine("NR Slot powered OFF.");

            return 0;
        }

        /// <summary>
        /// The wait has no timeout and ends only on a status of exactly 0. A status of -1, when the
        /// CFG pins match no supported module, keeps it looping. Each pass takes about 1.4 s: a 1 s
        /// sleep plus four 100 ms CFG reads.
        /// </summary>
        public static int PowerOffNr(M2B_SOCKET_INFO m2b)
        {
            SetGpioValue(m2b.moduleOnOff, m2b.moduleOnOff.active ^ 1, m2b.method);//ModuleOff GPIO

            while (true)
            {
                Console.WriteLine("Waiting for module power off...");
                System.Threading.Thread.Sleep(1000);

                int module_status = GetNrModuleStatus(m2b);
                if (module_status == 0)
                {
                    break;
                }
            }

            SetGpioValue(m2b.reset, m2b.reset.active, m2b.method);
            System.Threading.Thread.Sleep(500);

            SetGpioValue(m2b.power, m2b.power.active ^ 1, m2b.method);
            SetGpioValue(m2b.w_disable, m2b.w_disable.active, m2b.method);

            Console.WriteLine("NR Module powered OFF.");

            return 0;
        }

        /// <summary>
        /// The value is written as given; callers pass active or active ^ 1. Returns -1 unless
        /// method is "cp2112_tca9535", and otherwise the expander call's result.
        /// </summary>
        public static int SetGpioValue(GPIO gpio, int value, string method)
        {
            int ret = -1;
            if (method == "sio_gpio")
            {
            }
            else if (method == "cp2112_tca9535")
            {
                string msg = string.Format("Set value to {0}: index={1}, addr={2}, port={3}, bit={4}, RW={5}",
                    value,
                    gpio.cp2112_tca9535.cp2112Index, gpio.cp2112_tca9535.address, gpio.cp2112_tca9535.port, gpio.cp2112_tca9535.bit, gpio.cp2112_tca9535.RW);

                ret = MxDeviceControl.SetCp2112Tca9535GpioStatus(gpio.cp2112_tca9535, value);
            }

            return ret;
        }

        public static int GetGpioValue(GPIO gpio, string method)
        {
            int ret = -1;
            if (method == "sio_gpio")
            {
            }
            else if (method == "cp2112_tca9535")
            {
                ret = MxDeviceControl.GetCp2112Tca9535GpioStatus(gpio.cp2112_tca9535);
                string msg = string.Format("Get value = {0} : index={1}, addr={2}, port={3}, bit={4}, RW={5}",
                    ret,
                    gpio.cp2112_tca9535.cp2112Index, gpio.cp2112_tca9535.address, gpio.cp2112_tca9535.port, gpio.cp2112_tca9535.bit, gpio.cp2112_tca9535.RW);
            }
            return ret;
        }
    }

    public struct SIO_GPIO : MxDeviceControl.SIO_GPIO_CONFIG
    {
        public int address { get; set; }
        public int bit { get; set; }
        public int active { get; set; }
    }

    public struct CP2112_TCA9535_GPIO : MxDeviceControl.CP2112_TCA9535_GPIO_CONFIG
    {
        public int cp2112Index { get; set; }
        public int address { get; set; }
        public int port { get; set; }
        public int bit { get; set; }
        public int RW { get; set; }
        public int active { get; set; }
    }

    /// <summary>
    /// config holds the CFG pin pattern matched in GetNrModuleIndex, and module is the name matched
    /// against module_status entries in GetNrModuleStatus.
    /// </summary>
    public struct SUPPORT_MODULE
    {
        public string module;
        public int config;

        public SUPPORT_MODULE(string module_name, int _config)
        {
            module = module_name;
            config = _config;
        }
    }
}
