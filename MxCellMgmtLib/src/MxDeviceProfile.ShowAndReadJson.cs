/*
 * Loads a model's device configuration from a JSON profile file and prints the GPIO wiring of
 * module sockets to both the console and the shared logger. ReadModelJsonDevice builds the profile
 * path from the application base directory and the model name, parses the file through ReadJson,
 * and returns the node stored under the model name and serial number. ReadSioGpioConfig turns one
 * JSON device node into a SIO_GPIO. ShowAllSocketInfo branches on each socket's interface and
 * control method, then hands each signal to one of two per-pin printers, so every printed line is
 * also logged.
 */
using MxDeviceMgmtLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using Logger = MxDeviceMgmtLib.Logger;

namespace MxCellMgmtLib
{
    public partial class MxDeviceProfile
    {
        /// <summary>
        /// The ids here are the same numbers paired with module names in support_module_list; both
        /// lists are public, static and mutable.
        /// </summary>
        public static List<uint> support_module = new List<uint> { 12, 13 };
        public static List<SUPPORT_MODULE> support_module_list = new List<SUPPORT_MODULE> { new SUPPORT_MODULE("telit_fn990", 12), new SUPPORT_MODULE("quectel_rm520n", 13) };
        /// <summary>
        /// Root that ReadModelJsonDevice builds the profile path from.
        /// </summary>
        static string folderPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// One logger shared by all the Show methods, so console output and log events stay in
        /// step.
        /// </summary>
        static Logger logger = new Logger();

        /// <summary>
        /// Reads ADDRESS and BIT from the node. If either read throws, the message is printed and
        /// the partly filled object is returned. For example, a failing BIT read still keeps the
        /// address set on the line before.
        /// </summary>
        private static SIO_GPIO ReadSioGpioConfig(dynamic json_device)
        {
            SIO_GPIO _sio_gpio = new SIO_GPIO();

            try
            {
                _sio_gpio.address = json_device["ADDRESS"];
                _sio_gpio.bit = json_device["BIT"];
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Read sio_gpio ex:");
                Console.WriteLine(ex.Message.ToString());
            }

            return _sio_gpio;
        }

        /// <summary>
        /// Prints a blank line per socket and then a block of pin lines. A socket whose method is
        /// neither PCIE nor M2B, or whose control method is neither cp2112_tca9535 nor sio_gpio,
        /// produces only the blank line.
        /// </summary>
        public static void ShowAllSocketInfo(List<SOCKET_INFO> _socketInfoList)
        {
            foreach (var _socket in _socketInfoList)
            {
                Console.WriteLine();
                
                // The string comparisons are case-sensitive, so "pcie" would match neither branch.
                if (_socket.method == "PCIE")
                {
                    if (_socket.pcie.method == "cp2112_tca9535")
                    {

                        Console.WriteLine($"PCIE cp2112_tca9535 Socket:");
                        logger.LogEvent($"PCIE cp2112_tca9535 Socket:");
                        ShowCp2112Tca9535Info("  Power       ", _socket.pcie.power.cp2112_tca9535, _socket.pcie.power.active);
                        ShowCp2112Tca9535Info("  Reset       ", _socket.pcie.reset.cp2112_tca9535, _socket.pcie.reset.active);
                        ShowCp2112Tca9535Info("  w_disable   ", _socket.pcie.w_disable.cp2112_tca9535, _socket.pcie.w_disable.active);
                        ShowCp2112Tca9535Info("  wlmc        ", _socket.pcie.wlmc.cp2112_tca9535, _socket.pcie.wlmc.active);
                        ShowCp2112Tca9535Info("  alive       ", _socket.pcie.alive.cp2112_tca9535, _socket.pcie.alive.active);
                        ShowCp2112Tca9535Info("  simCtrl     ", _socket.pcie.simCtrl.cp2112_tca9535, _socket.pcie.simCtrl.active);
                    }
                    else if (_socket.pcie.method == "sio_gpio")
                    {
                        Console.WriteLine($"PCIE gpio Socket:");
                        logger.LogEvent($"PCIE gpio Socket:");
                        ShowSioGpioInfo("  Power       ", _socket.pcie.power.sio_gpio, _socket.pcie.power.active);
                        ShowSioGpioInfo("  Reset       ", _socket.pcie.reset.sio_gpio, _socket.pcie.reset.active);
                        ShowSioGpioInfo("  w_disable   ", _socket.pcie.w_disable.sio_gpio, _socket.pcie.w_disable.active);
                        ShowSioGpioInfo("  wlmc        ", _socket.pcie.wlmc.sio_gpio, _socket.pcie.wlmc.active);
                        ShowSioGpioInfo("  alive       ", _socket.pcie.alive.sio_gpio, _socket.pcie.alive.active);
                        ShowSioGpioInfo("  simCtrl     ", _socket.pcie.simCtrl.sio_gpio, _socket.pcie.simCtrl.active);
                    }
                }
                else if (_socket.method == "M2B")
                {
                    if (_socket.m2b.method == "cp2112_tca9535")
                    {
                        Console.WriteLine($"M2B cp2112_tca9535 Socket:");
                        logger.LogEvent($"M2B cp2112_tca9535 Socket:");
                        // The loop runs for indexes 0 to 3 inclusive, so it assumes CFG holds at
                        // least four entries; a shorter collection fails on indexing.
                        for (int i = 0; i <= 3; i++)
                        {
                            ShowCp2112Tca9535Info($"    CFG{i}      ", _socket.m2b.CFG[i].cp2112_tca9535, _socket.m2b.CFG[i].active);
                        }
                        ShowCp2112Tca9535Info("  Power       ", _socket.m2b.power.cp2112_tca9535, _socket.m2b.power.active);
                        ShowCp2112Tca9535Info("  ModuleOnOff ", _socket.m2b.moduleOnOff.cp2112_tca9535, _socket.m2b.moduleOnOff.active);
                        ShowCp2112Tca9535Info("  Reset       ", _socket.m2b.reset.cp2112_tca9535, _socket.m2b.reset.active);
                        ShowCp2112Tca9535Info("  w_disable   ", _socket.m2b.w_disable.cp2112_tca9535, _socket.m2b.w_disable.active);                     
                        ShowCp2112Tca9535Info("  simCtrl     ", _socket.m2b.simCtrl.cp2112_tca9535, _socket.m2b.simCtrl.active);

                        // Prints one alive line per module_status entry, titled with that entry's
                        // module value; an empty list prints none.
                        foreach (var status in _socket.m2b.module_status)
                        {
                            string title = $"Module - {status.module} ";
                            ShowCp2112Tca9535Info(title, status.alive.cp2112_tca9535, status.alive.active);
                        }

                    }
                    else if (_socket.m2b.method == "sio_gpio")
                    {
                        Console.WriteLine($"M2B gpio Socket:");
                        logger.LogEvent($"M2B gpio Socket:");
                        // Same four-entry assumption on CFG as the cp2112_tca9535 branch.
                        for (int i = 0; i <= 3; i++)
                        {
                            ShowSioGpioInfo($"    CFG{i}      ", _socket.m2b.CFG[i].sio_gpio, _socket.m2b.CFG[i].active);
                        }
                        ShowSioGpioInfo("  Power       ", _socket.m2b.power.sio_gpio, _socket.m2b.power.active);
                        ShowSioGpioInfo("  ModuleOnOff ", _socket.m2b.moduleOnOff.sio_gpio, _socket.m2b.moduleOnOff.active);
                        ShowSioGpioInfo("  Reset       ", _socket.m2b.reset.sio_gpio, _socket.m2b.reset.active);
                        ShowSioGpioInfo("  w_disable   ", _socket.m2b.w_disable.sio_gpio, _socket.m2b.w_disable.active);
                        ShowSioGpioInfo("  simCtrl     ", _socket.m2b.simCtrl.sio_gpio, _socket.m2b.simCtrl.active);

                        foreach (var status in _socket.m2b.module_status)
                        {
                            string title = $"Module - {status.module} ";
                            ShowSioGpioInfo(title, status.alive.sio_gpio, status.alive.active);
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Prints and logs the CP2112 index, address, port, bit and RW fields plus the active
        /// level, after the padded title that aligns the columns.
        /// </summary>
        public static void ShowCp2112Tca9535Info(string title, CP2112_TCA9535_GPIO cp2112_tca9535, int active)
        {

            string gpio_info = $"{title}: index={cp2112_tca9535.cp2112Index}, addr={cp2112_tca9535.address}, port={cp2112_tca9535.port}, bit={cp2112_tca9535.bit}, RW={cp2112_tca9535.RW}, active={active}";
            Console.WriteLine(gpio_info);
            logger.LogEvent(gpio_info);

        }
        /// <summary>
        /// Prints and logs address, bit and active level only, since SIO_GPIO carries no index,
        /// port or RW field.
        /// </summary>
        public static void ShowSioGpioInfo(string title, SIO_GPIO sio_gpio, int active)
        {
            string gpio_info = $"{title}: addr={sio_gpio.address}, bit={sio_gpio.bit}, active={active}";
            Console.WriteLine(gpio_info);
            logger.LogEvent(gpio_info);
        }


        /// <summary>
        /// For modelName "ABC" the path is the base directory followed by
        /// MxDeviceProfile\\DeviceConfigProfile[ABC].json. It returns the model-and-serial node, or
        /// the SERIAL0 node when the serial has no entry.
        /// </summary>
        public static dynamic ReadModelJsonDevice(DeviceInfo.ModelInfo _modelInfo)
        {
            string filePath = $"{folderPath}\\MxDeviceProfile\\\\DeviceConfigProfile[{_modelInfo.modelName}].json";
            dynamic jsonData = ReadJson(filePath);

          
            JToken ModelDevice = jsonData[_modelInfo.modelName][_modelInfo.serialNumber];

            // A serial number with no entry of its own falls back to the shared SERIAL0 entry.
            // Here _modelInfo.serialNumber is set to "SERIAL0" before the lookup is repeated.
            if (ModelDevice == null)
            {
                _modelInfo.serialNumber = "SERIAL0";
            }

            // The lookup is done again with the possibly changed serial number rather than
            // returning ModelDevice, so the fallback entry is what comes back.
            return jsonData[_modelInfo.modelName][_modelInfo.serialNumber];
        }

        /// <summary>
        /// Returns the parsed root token, typed dynamic so callers can index it by key. File and
        /// parse errors are not caught here and reach the caller.
        /// </summary>
        public static dynamic ReadJson(string filePath)
        {
            string json = "";

            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    json = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The read error is printed and passed on, not parsed as an empty string.
                throw;
            }

            // JToken.Parse throws on malformed JSON, and that exception is not printed here.
            return JToken.Parse(json);
        }
    }
}
