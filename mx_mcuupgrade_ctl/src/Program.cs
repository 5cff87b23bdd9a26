/*
 * Flashes a firmware image to the MCU, or prints the MCU firmware version, through the MxMFU
 * library. Main initializes the library and parses arguments only when that returns BUFF_OK. The
 * upgrade reads the file into a list of packets, calls SetFirmwareUpgrade with 1 and then 2, sends
 * each packet by index, and ends with SetFirmwareUpgrade(0), pausing briefly between steps. A
 * failing step prints an [ERROR] line and ends the process.
 */
using CommandLine;
using CommandLine.Text;
using MxMFULibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.IO;

namespace mx_mcuupgrade_ctl
{
    class Program
    {
        /// <summary>
        /// Bound by the CommandLine parser; a non-null FWfile selects the upgrade path in Main.
        /// </summary>
        private class Options
        {
            [Option('f', Required = false, Default = null, HelpText = "-f <FileName> #Upgrade MCU Firmware")]
            public string FWfile { get; set; }

            /// <summary>
            /// Main never reads this value: any arguments without -f lead to the version query.
            /// </summary>
            [Option('v', Required = false, Default = null, HelpText = "-v #Check MCU Firmware Version")]
            public string Version { get; set; }

            // Examples
            [Usage(ApplicationAlias = "mx-mcuupgrade-ctl")]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new(
                        "Upgrade MCU Firmware",
                        new Options { FWfile = "EXPC-F2000.bin" });

                    yield return new(
                        "Check MCU Firmware Version",
                        new Options { Version = string.Empty });
                }
            }
        }

        static void ExitProcess(string item)
        {
            Console.WriteLine("[ERROR] " + item);
            // Environment.Exit ends the process at once, so no caller continues past a failed
            // step.
            Environment.Exit(Environment.ExitCode);
        }
        static void MCUFWVersion(MxMFU mxMFULib)
        {
            // Only BUFF_ERROR counts as failure; any other return code falls through and prints
            // fwver.
            if (mxMFULib.GetFirmwareVersion(out string fwver) == (int)MxMFU.MxMFBuffStatus.BUFF_ERROR)
                ExitProcess("Get MCU Firmware Version Fail");
            Console.WriteLine("MCU Firmware version is: " + fwver);
            return;
        }
        static void FWUpgadeAction(MxMFU mxMFULib, string fileName)
        {
            if (!File.Exists(fileName))
            {
                ExitProcess("File is not exist");
                return;
            }
            // Each list element is one packet, and its list index is sent as the packet number.
            List<byte[]> ListData = mxMFULib.ReadFirmwareFile(fileName);
            if (ListData == null)
                ExitProcess("MCU Firmware Upgrade : Read Firmware File Fail");
            //Put MCU into FW upgrade mode
            if (mxMFULib.SetFirmwareUpgrade(1) == (int)MxMFU.MxMFBuffStatus.BUFF_OK)//Success
            {
                Thread.Sleep(500);
                if (mxMFULib.SetFirmwareUpgrade(2) == (int)MxMFU.MxMFBuffStatus.BUFF_OK)//Success
                {
                    Console.WriteLine("Firmware Erase Done");
                    for (int i = 0; i < ListData.Count(); i++)
                    {
                        // A failed packet exits immediately, so later packets are never sent; with
                        // 10 packets, index 2 prints "Update: 3/10", and "\r" overwrites the line
                        // each time.
                        if (mxMFULib.SendFirmwareUpgradePkt(i, ListData[i]) == (int)MxMFU.MxMFBuffStatus.BUFF_ERROR)
                            ExitProcess("MCU Firmware Upgrade: Send Firmware Packet: " + i);
                        else
                            Console.Write("\rUpdate: {0}/{1}", i + 1, ListData.Count());

                        Thread.Sleep(100);
                    }
                    Console.WriteLine("");
                    // Mode 0 closes the upgrade; as elsewhere, only BUFF_ERROR is treated as
                    // failure.
                    if (mxMFULib.SetFirmwareUpgrade(0) == (int)MxMFU.MxMFBuffStatus.BUFF_ERROR)
                    {
                        ExitProcess("MCU Firmware Upgrade : Final Step Fail");
                        return;
                    }
                    Console.WriteLine("MCU Firmware Upgrade Success");
                    Thread.Sleep(100);
                    // Reads the version back so the newly flashed version is shown.
                    MCUFWVersion(mxMFULib);
                    // Only an exact "Y" in the library config starts shutdown.exe, which restarts
                    // the machine three seconds later.
                    if (mxMFULib.MFUconfig.Reboot == "Y")
                    {
                        Console.WriteLine("Reboot after three seconds...");
                        Process.Start(
                            new ProcessStartInfo
                            {
                                FileName = "shutdown.exe",
                                Arguments = "-r -t 3"
                            }); //Reboots after 3 seconds.
                    }
                }
                else
                    ExitProcess("MCU Firmware Upgrade: Delete Firmware Fail");
            }
            else
                ExitProcess("MCU Firmware Upgrade: Enter Upgrade Mode fail");
        }

        static void ShowUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("\t1.Upgrade MCU Firmware");
            Console.WriteLine("\t  mx-mcuupgrade-ctl -f <FileName> ");
            Console.WriteLine("\t2.Get MCU Firmware version");
            Console.WriteLine("\t  mx-mcuupgrade-ctl -v");
        }
        static void Main(string[] args)
        {
            MxMFU mxMFULib = new MxMFU();
            // If initialization does not return BUFF_OK, nothing is parsed or printed and Main
            // simply returns.
            if (mxMFULib.InitMxMFU() == (int)MxMFU.MxMFBuffStatus.BUFF_OK)
            { 
                Parser.Default.ParseArguments<Options>(args).WithParsed(opts =>
                {
                    // -f is checked first, so "-f x -v" upgrades; usage appears only when args is
                    // empty.
                    if (opts.FWfile != null)
                        FWUpgadeAction(mxMFULib, opts.FWfile);
                    else if (args.Length != 0)
                        MCUFWVersion(mxMFULib);
                    else
                        ShowUsage();
                });
            }
        }
    }
}
