/*
 * Command-line front end that maps each verb to one call sequence on two library objects. One
 * object lists WiFi modules and selects the publishing module; the other stores the SSID and
 * passphrase, starts and stops the AP service, sets its start type and reports status. Main
 * creates both objects in static fields before parsing, so every handler uses the same instances.
 * The start, set_auto_mode and get_connection_profile verbs first call CheckLoginInfo and print a
 * notice instead of acting when it returns false.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using MxWiFiApLibWrap;
using CommandLine;
using CommandLine.Text;

namespace mx_wifiap_ctl
{
    class Program
    {
        /// <summary>
        /// Used by the module_info, rescan, set_publisher and get_publisher handlers; assigned once
        /// in Main before parsing.
        /// </summary>
        static ModuleInfoUCO moduleInfoUco;
        /// <summary>
        /// Used by the AP, start-mode, profile and status handlers; assigned in Main before any
        /// handler can run.
        /// </summary>
        static WiFiApUCO wiFiApUco;

        static void Main(string[] args)
        {
            moduleInfoUco = new ModuleInfoUCO();
            wiFiApUco = new WiFiApUCO();
            
            // Each listed type is a verb, and only the handler whose type matches the parsed verb
            // runs, so one invocation performs one action. On a parse error or help request no
            // handler runs, and Parser.Default writes the help text, including the Usage examples
            // declared below.
            Parser.Default.ParseArguments<ModuleInfoOption,
                SetPublisherOption, GetPublisherOption, 
                StartOption, StopOption, RestartOption, SetAutoStartOption, GetAutoStartOption,
                RescanOption, SetProfileOption, GetProfileOption, StatusOption>(args)            
            .WithParsed<ModuleInfoOption>(opts =>
            {
                GetModuleInfo();
            })
            .WithParsed<StartOption>(opts =>
            {
                StartWiFiAp();
            })
            .WithParsed<StopOption>(opts =>
            {
                StopWiFiAp();
            })
            .WithParsed<RestartOption>(opts => 
            {
                RestartWiFiAp();
            })
            .WithParsed<SetAutoStartOption>(opts =>
            {
                SetServiceStartMode(opts);
            })
            .WithParsed<GetAutoStartOption>(opts =>
            {
                GetServiceStartMode();
            })
            .WithParsed<SetPublisherOption>(opts =>
            {
                SetWiFiPublisher(opts);
            })
            .WithParsed<GetPublisherOption>(opts =>
            {
                GetWiFiPublisher();
            })
            .WithParsed<RescanOption>(opts =>
            {
                Rescan();
            })
            .WithParsed<SetProfileOption>(opts =>
            {
                SetLoginInfo(opts.ssid, opts.pass);
            })
            .WithParsed<GetProfileOption>(opts =>
            {
                GetLoginInfo();
            })
            .WithParsed<StatusOption>(opts =>
            {
                CheckWiFiAPStatus();
            });            
        }

        /// <summary>
        /// Runs a foreground session in a fixed order: login check, initialise the legacy AP
        /// object, start, wait for a key, stop, release. An exception from any step is caught and
        /// only its message is printed, so the steps after it are skipped.
        /// </summary>
        private static void TestStartWiFiAP()
        {
            try
            {
                if (wiFiApUco.CheckLoginInfo())
                {
                    wiFiApUco.InitialWiFiDirectLegacyApObj();

                    wiFiApUco.StartWiFiDirectLegacyAp();

                    Console.WriteLine("Press any key to stop!");
                    // Blocks until a key is pressed; stop and release happen only after this wait
                    // returns.
                    Console.ReadKey();

                    wiFiApUco.StopWiFiDirectLegacyAp();

                    wiFiApUco.ReleaseWiFiApObj();
                }                
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Test Start] Ex: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Stops, then releases, without a login check or init call; if the stop call throws, the
        /// release is skipped and only the message is printed.
        /// </summary>
        private static void TestStopWiFiAP()
        {
            try
            {
                wiFiApUco.StopWiFiDirectLegacyAp();

                wiFiApUco.ReleaseWiFiApObj();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Test Stop] Ex: " + ex.Message.ToString());
            }
        }

        private static void CheckWiFiAPStatus()
        {
            // The boolean status maps directly to the ON/OFF text; no other state is printed.
            if (wiFiApUco.CheckWiFiDirectPublicStatus())
            {
                Console.WriteLine("Soft WiFi ON!");
            }
            else
            {
                Console.WriteLine("Soft WiFi OFF!");
            }
        }

        private static void GetModuleInfo()
        {
            List<ModuleInfoUCO.WiFiDeviceInfo> nicDeviceInfo = new List<ModuleInfoUCO.WiFiDeviceInfo>();
            // GetModuleInfoList(0) supplies the entries; Rescan calls the same method with 1 and
            // prints them the same way.
            nicDeviceInfo = moduleInfoUco.GetModuleInfoList(0);

            for (int k = 0; k < nicDeviceInfo.Count; k++)
            {
                // Entries are numbered from 1 (k + 1), so a two-entry list prints [1] and [2]; an
                // empty list prints nothing at all.
                Console.WriteLine("[{0}]", k + 1);
                Console.WriteLine("Name = {0}", nicDeviceInfo[k].Name);
                Console.WriteLine("Friendly Name = {0}", nicDeviceInfo[k].FriendlyName);
                Console.WriteLine();
            }            
        }

        private static void StartWiFiAp()
        {
            // Without stored SSID and passphrase the service start is never requested.
            if (wiFiApUco.CheckLoginInfo())
            {
                Console.WriteLine("Starting WiFi AP...");
                wiFiApUco.StartWiFiApService();
                // Status is read right after the start request, with no wait or retry here; false
                // prints the failure message.
                if (wiFiApUco.CheckWiFiDirectPublicStatus())
                {
                    Console.WriteLine("WiFi AP is running.");
                }
                else
                {
                    Console.WriteLine("Fail to start WiFi AP, please try again.");
                }
            }
            else
            {
                Console.WriteLine("Currently no SSID and Password setting.");
            }
        }

        private static void StopWiFiAp()
        {
            Console.WriteLine("Stopping WiFi AP...");
            wiFiApUco.StopWiFiApService();
            // Only a false status prints the confirmation; if the AP still reports on, nothing
            // more is printed.
            if (!wiFiApUco.CheckWiFiDirectPublicStatus())
            {
                Console.WriteLine("WiFi AP stopped.");
            }
        }

        /// <summary>
        /// Unlike StartWiFiAp, this path does not check for stored login info before requesting the
        /// start.
        /// </summary>
        private static void RestartWiFiAp() 
        {
            Console.WriteLine("Stopping WiFi AP...");
            wiFiApUco.StopWiFiApService();

            // A fixed 1500 ms pause separates the stop and start requests; status is not checked
            // between them.
            Thread.Sleep(1500);

            Console.WriteLine("Starting WiFi AP...");
            wiFiApUco.StartWiFiApService();
            if (wiFiApUco.CheckWiFiDirectPublicStatus())
            {
                Console.WriteLine("WiFi AP is running.");
            }
            else
            {
                Console.WriteLine("Fail to start WiFi AP, please try again.");
            }
        }

        private static void SetServiceStartMode(SetAutoStartOption opt) 
        {
            // The start mode can only be changed once login info exists; otherwise even a valid
            // mode is ignored.
            if (wiFiApUco.CheckLoginInfo())
            {
                // Only 0 and 1 reach the library; for example, -m 2 prints the range message and
                // changes nothing.
                if (opt.autoMode == 0 || opt.autoMode == 1)
                {
                    wiFiApUco.SetWiFiApServiceStartType(opt.autoMode);

                    Console.WriteLine("Set WiFi AP start mode to:");
                    // The mode is read back, not echoed from the input: true prints Auto, false
                    // prints Manual, so -m 1 shows Auto only if the library reports it.
                    if (wiFiApUco.GetWiFiApServiceStartType())
                    {
                        Console.WriteLine("Auto");
                    }
                    else
                    {
                        Console.WriteLine("Manual");
                    }
                    
                }
                else
                {
                    Console.WriteLine("Auto mode must be 0 or 1");
                }
            }
            else
            {
                Console.WriteLine("Currently no SSID and Password setting.");
            }
        }

        private static void GetServiceStartMode()
        {
            Console.WriteLine("Current WiFi AP start mode:");
            // The same true-to-Auto, false-to-Manual mapping is used as in SetServiceStartMode.
            if (wiFiApUco.GetWiFiApServiceStartType())
            {
                Console.WriteLine("Auto");
            }
            else
            {
                Console.WriteLine("Manual");
            }
        }

        private static void SetWiFiPublisher(SetPublisherOption opt)
        {
            // The index is forwarded unchanged with no range check here; module listings number
            // entries from 1, and the usage example selects 1.
            moduleInfoUco.SetWiFiPublisher(opt.moduleIndex);
        }

        private static void GetWiFiPublisher()
        {
            // Prints the Name and FriendlyName of the publisher returned by GetCurrPublisher on
            // one line, separated by a dash.
            ModuleInfoUCO.WiFiDeviceInfo nicDeviceInfo = moduleInfoUco.GetCurrPublisher();
            Console.WriteLine("Current WiFi Publisher:");
            Console.WriteLine("{0} - {1}", nicDeviceInfo.Name, nicDeviceInfo.FriendlyName);
        }

        private static void Rescan()
        {
            Console.WriteLine("Rescaning...");
            Console.WriteLine();

            List<ModuleInfoUCO.WiFiDeviceInfo> nicDeviceInfo = new List<ModuleInfoUCO.WiFiDeviceInfo>();
            // The only difference from GetModuleInfo is the argument 1 passed to
            // GetModuleInfoList; numbering and output format match.
            nicDeviceInfo = moduleInfoUco.GetModuleInfoList(1);

            for (int k = 0; k < nicDeviceInfo.Count; k++)
            {
                Console.WriteLine("[{0}]", k + 1);
                Console.WriteLine("Name = {0}", nicDeviceInfo[k].Name);
                Console.WriteLine("Friendly Name = {0}", nicDeviceInfo[k].FriendlyName);
                Console.WriteLine();
            }
        }

        private static void SetLoginInfo(string ssid, string password)
        {
            // No validation happens at this layer; whatever the parser produced for -s and -p is
            // passed on.
            wiFiApUco.SetLoginInfo(ssid, password);
        }

        private static void GetLoginInfo()
        {
            // The empty initial values exist because ref arguments must be definitely assigned
            // before the call; GetLoginInfo fills them.
            string ssid = string.Empty;
            string password = string.Empty;

            if (wiFiApUco.CheckLoginInfo())
            {
                wiFiApUco.GetLoginInfo(ref ssid, ref password);
                Console.WriteLine("SSID = {0}", ssid);
                Console.WriteLine("PASS = {0}", password);
            }
            else
            {
                Console.WriteLine("Currently no SSID and Password setting.");
            }
        }

        /// <summary>
        /// For each verb class, the Verb name is the command word, and the static Usage Examples
        /// property supplies sample command lines for the library's help output.
        /// </summary>
        [Verb("status", HelpText = "Check WiFi AP status.")]
        class StatusOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Check WiFi AP status.", new StatusOption());
                }
            }
        }

        /// <summary>
        /// The module_info verb runs GetModuleInfo.
        /// </summary>
        [Verb("module_info", HelpText = "Show WiFi module information.")]
        class ModuleInfoOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Show WiFi module information.", new ModuleInfoOption());
                }
            }
        }

        /// <summary>
        /// The start verb runs StartWiFiAp, which requires stored login info.
        /// </summary>
        [Verb("start", HelpText = "Start WiFi AP.")]
        class StartOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Start WiFi AP.", new StartOption());
                }
            }
        }

        /// <summary>
        /// The stop verb runs StopWiFiAp.
        /// </summary>
        [Verb("stop", HelpText = "Stop WiFi AP.")]
        class StopOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Stop WiFi AP.", new StopOption());
                }
            }
        }

        [Verb("restart", HelpText = "Restart WiFi AP.")]
        class RestartOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    // The example text states the two-step behaviour of RestartWiFiAp: stop,
                    // pause, then start.
                    yield return new Example("Stop WiFi AP and then start WiFi AP.", new RestartOption());
                }
            }
        }

        [Verb("set_auto_mode", HelpText = "Set WiFi AP auto start mode when system startup <0|1>.")]
        class SetAutoStartOption
        {
            /// <summary>
            /// Any int parses here; values other than 0 and 1 are rejected later by
            /// SetServiceStartMode, not by the parser.
            /// </summary>
            [Option('m', Required = true, Default = 0, HelpText = "-m <mode> (0:Manual, 1:Auto)")]
            public int autoMode { get; set; }

            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    // The example instance sets autoMode to 1, so help shows an auto-start command
                    // line.
                    yield return new Example("Set WiFi AP auto start", new SetAutoStartOption() { autoMode = 1 });
                }
            }
        }

        [Verb("get_auto_mode", HelpText = "Get current WiFi AP start mode.")]
        class GetAutoStartOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Get current WiFi AP start mode.", new GetAutoStartOption());
                }
            }
        }

        [Verb("set_publisher", HelpText = "Set the specific WiFi module to setup WiFi AP.")]
        class SetPublisherOption
        {
            /// <summary>
            /// -i has no default; the parsed index goes straight to SetWiFiPublisher.
            /// </summary>
            [Option('i', Required = true, HelpText = "-i <index>")]
            public int moduleIndex { get; set; }

            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Set WiFi module <1> to setup WiFi AP.", new SetPublisherOption() { moduleIndex = 1 });
                }
            }
        }

        [Verb("get_publisher", HelpText = "Shows the current WiFi module to setup WiFi AP.")]
        class GetPublisherOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Shows the current WiFi module to setup WiFi AP.", new GetPublisherOption());
                }
            }
        }

        /// <summary>
        /// The rescan verb runs Rescan.
        /// </summary>
        [Verb("rescan", HelpText = "Rescan WiFi module information on the device.")]
        class RescanOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Rescan WiFi module information on the device.", new RescanOption());
                }
            }
        }

        [Verb("set_connection_profile", HelpText = "Set the WiFi AP connection profile (SSID, PASS).")]
        class SetProfileOption
        {
            /// <summary>
            /// -s and -p are plain strings with no length or format rule here; SetLoginInfo
            /// receives them unchanged.
            /// </summary>
            [Option('s', Required = true, Default = ".SSID", HelpText = "-s <ssid>")]
            public string ssid { get; set; }

            [Option('p', Required = true, Default = "P@ssw0rd", HelpText = "-p <passphrase>")]
            public string pass { get; set; }

            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    // Help builds its sample command line from these property values, matching the
                    // option defaults above.
                    yield return new Example("Set WiFi AP SSID = .SSID, Passphrase = P@ssw0rd.", new SetProfileOption() { ssid = ".SSID", pass = "P@ssw0rd" });
                }
            }
        }

        /// <summary>
        /// The get_connection_profile verb runs GetLoginInfo, which prints both stored values only
        /// when CheckLoginInfo is true.
        /// </summary>
        [Verb("get_connection_profile", HelpText = "Get the current WiFi AP connection profile.")]
        class GetProfileOption
        {
            [Usage]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Get the current WiFi AP connection profile.", new GetProfileOption());
                }
            }
        }
    }
}
