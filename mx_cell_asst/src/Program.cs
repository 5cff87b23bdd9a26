/*
 * Command-line tool that runs one verb per call to query or control the device's cellular modules.
 * Main parses the arguments with CommandLineParser and hands the matched option object to one
 * handler. Most handlers first resolve the interface name against the module list read from
 * configuration. On a miss they print "Interface Error!"; on a match they pass the ModuleInfo to
 * the modem, module or MBN library calls and print what comes back. The static socket list, the
 * background worker and the sleep time are shared only by the GPIO power-toggle test, which must
 * fill the list before the worker starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ServiceProcess;
using CommandLine;
using System.ComponentModel;

using MxCellMgmtLib;
using MxDeviceMgmtLib;
using CommandLine.Text;

namespace mx_cell_asst
{
    class Program
    {
        /// <summary>
        /// Filled by TestSocket before the worker starts and read by bw_Main_DoWork on the worker
        /// thread. TestSocket replaces the list with a new instance rather than clearing it.
        /// </summary>
        static private List<SOCKET_INFO> totalSocketInfoList = new List<SOCKET_INFO>();
		/// <summary>
		/// The single worker used by TestSocket, which starts it, waits for it to stop and then
		/// disposes it.
		/// </summary>
		static private BackgroundWorker bw_main = new BackgroundWorker();
		/// <summary>
		/// Delay in milliseconds after every GPIO write in the power-toggle loop, whether or not
		/// the socket matched a known method. TestSocket also prints this value when it starts.
		/// </summary>
		static private int thread_sleep_time = 100;
		/// <summary>
		/// AT command text with its surrounding single quotes, used as the -a value in the AtOption
		/// help example. The quotes match the form Main cuts out of the raw command line.
		/// </summary>
		static private string at_ex = "'at+cgdcont=1,\"IP\",\"internet\"'";

		/// <summary>
		/// The "at" verb needs both -p and -a. If either is missing, parsing fails and no handler
		/// runs.
		/// </summary>
		[Verb("at", HelpText = "Input AT command")]
		class AtOption
		{
			/// <summary>
			/// Passed unchanged to MxModuleControl.SetAtCmd as the port argument. No range check
			/// happens here.
			/// </summary>
			[Option('p', Required = true, HelpText = "-p <Modem COM port number>")]
			public int PortNum { get; set; }

			[Option('a', Required = true, HelpText = "-a <AT command to send>")]
			public string AtCmd { get; set; }

			/// <summary>
			/// CommandLineParser uses ApplicationAlias as the program name in the example lines it
			/// generates from the yielded Example objects. The same attribute appears on every
			/// verb's Examples.
			/// </summary>
			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Send AT command <at+cpin?> to port 5", new AtOption {PortNum = 5, AtCmd ="'at+cpin?'" });
					yield return new Example("Send AT command <at+cgdcont=1,\"IP\",\"internet\"> to port 7", new AtOption { PortNum = 7, AtCmd = at_ex});

					// If the help builder enumerates this property to the end, these two lines are
					// written straight to the console as well as the yielded examples. They show
					// the quoted -a form literally.
					Console.WriteLine("Send AT command <at+cgdcont=1,\"IP\",\"internet\"> to port 7");
					Console.WriteLine("mx-cell-asst at -a 'at+cgdcont=1,\"IP\",\"internet\"' -p 7");
				}
			}
		}

		[Verb("module_info", HelpText = "Get Module information.")]
		class GetModuleInfoOption
		{
			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Get Cellular Module information", new GetModuleInfoOption { });
				}
			}
		}

		[Verb("rescan", HelpText = "Rescan Module information.")]
		class RescanModuleInfoOption
		{
			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Rescan Cellular Module information", new RescanModuleInfoOption { });
				}
			}
		}

		/// <summary>
		/// The interface value is matched against both the cellName and the print label of each
		/// configured module.
		/// </summary>
		[Verb("reboot", HelpText = "Reboot Module.")]
		class RebootOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Reboot module of Cellular interface \"Cellular 2\"", new RebootOption { cellInterface = "Cellular 2" });
				}
			}
		}

        [Verb("status", HelpText = "Query network connection status.")]
		class GetStatusOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Query network connection status of Cellular interface \"Cellular 2\"", new GetStatusOption { cellInterface = "Cellular 2" });
				}
			}
		}

		[Verb("signal", HelpText = "Get signal strength.")]
		class GetSignalOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Get signal strength of Cellular interface \"Cellular 2\"", new GetSignalOption { cellInterface = "Cellular 2" });
				}
			}
		}

        [Verb("cellular_diag", HelpText = "Diagnosis the cellular network.")]
		class CellularDiagnosisOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Diagnosis Cellular Interface \"Cellular 2\"", new CellularDiagnosisOption { cellInterface = "Cellular 2" });
				}
			}
		}

        [Verb("sim_status", HelpText = "Query SIM card status.")]
		class SimStatusOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Query Cellular interface \"Cellular 2\" SIM card status", new SimStatusOption { cellInterface = "Cellular 2"});
				}
			}
		}

		[Verb("switch_sim", HelpText = "Switch SIM slot.")]
		class SwitchSimOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			/// <summary>
			/// The option is nullable with a null default, so leaving out -s can be told apart from
			/// passing a number. Main uses this to choose between reading the slot and switching
			/// it.
			/// </summary>
			[Option('s', Required = false, Default = null, HelpText = "-s <slot index>")]
			public int? simIndex { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Switch Cellular Interface \"Cellular 2\" to SIM card index \"2\"", new SwitchSimOption { cellInterface = "Cellular 2", simIndex=2});
					yield return new Example("Get Cellular Interface \"Cellular 2\" SIM card index", new SwitchSimOption { cellInterface = "Cellular 2" });
				}
			}
		}

        [Verb("unlock_pin", HelpText = "Unlock PIN code")]
		class UnlockPinOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Option('p', Required = true, HelpText = "-p <pin code>")]
			public string PinCode { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Using Pin code \"0000\" to unlock Cellular interface \"Cellular 2\" SIM card", new UnlockPinOption { cellInterface = "Cellular 2", PinCode = "0000" });
				}
			}
		}

		[Verb("gps_on", HelpText = "GPS data ON.")]
		class GpsOnOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Set Cellular interface \"Cellular 2\" GPS date ON", new GpsOnOption { cellInterface = "Cellular 2"});
				}
			}
		}

		[Verb("gps_off", HelpText = "GPS data OFF.")]
		class GpsOffOption
		{
			[Option('i', Required = true, HelpText = "-i <Cellular Interface>")]
			public string cellInterface { get; set; }

			[Usage(ApplicationAlias = "mx-cell-asst")]
			public static IEnumerable<Example> Examples
			{
				get
				{
					yield return new Example("Set Cellular interface \"Cellular 2\" GPS date OFF", new GpsOffOption { cellInterface = "Cellular 2" });
				}
			}
		}

		/// <summary>
		/// A verb with no options. It only selects ReadDeviceConfig.
		/// </summary>
		[Verb("read_config", HelpText = "Read Device Config")]
		class ReadConfigOption
		{
		}

		/// <summary>
		/// Each of the thirteen option types has exactly one WithParsed handler, and only the
		/// handler whose type matches the parsed verb runs. On a parse error or a help request,
		/// Parser.Default writes the help text and no handler runs. The raw command line is
		/// captured before parsing because the AT handler needs the original quoting.
		/// </summary>
		static void Main(string[] args)
		{
			string cmd_line = Environment.CommandLine;

			// Parse arguments
			Parser.Default.ParseArguments<AtOption, GetModuleInfoOption, RescanModuleInfoOption, RebootOption, CellularDiagnosisOption, GetStatusOption, GetSignalOption, ReadConfigOption, SimStatusOption, SwitchSimOption, UnlockPinOption, GpsOnOption, GpsOffOption>(args).
				WithParsed<AtOption>(opts =>
					{
						// The AT text is taken from the raw command line, not opts.AtCmd, so
						// quotes and commas inside the command survive shell splitting; it spans
						// from the first to the last single quote. With no single quote, the
						// parsed -a value is sent as it is.
						int at_len = cmd_line.LastIndexOf('\'') - cmd_line.IndexOf('\'');
						// Example: for the command line mx-cell-asst at -a 'at+cpin?' -p 5, the
						// length is the distance from the first quote to the last. The substring
						// then starts at the opening quote and stops just before the closing one,
						// giving 'at+cpin? with only the leading quote. If there is only one
						// quote, the length is zero and the result is an empty string.
						string at_tmp = cmd_line.IndexOf('\'') < 0 ? opts.AtCmd : cmd_line.Substring(cmd_line.IndexOf('\''), at_len);
						// This turns the leftover opening quote, and any inner single quotes, into
						// spaces. Trim then drops the space at the ends, so 'at+cpin? becomes
						// at+cpin?.
						at_tmp = at_tmp.Replace('\'', ' ').Trim();
						SetAtCmd(opts.PortNum, at_tmp);
					}).
				WithParsed<GetModuleInfoOption>(opts =>
					{
						GetModuleInfo();
					}).
				WithParsed<RescanModuleInfoOption>(opts =>
					{
						RescanModule();
					}).
				WithParsed<RebootOption>(opts =>
					{
						RebootModule(opts.cellInterface);
					}).
                WithParsed<GetStatusOption>(opts =>
					{
						GetModuleNetStatus(opts.cellInterface);
					}).
                WithParsed<GetSignalOption>(opts =>
					{
						GetModuleSignal(opts.cellInterface);
					}).
                WithParsed<SimStatusOption>(opts =>
					{
						GetSimStatus(opts.cellInterface);
					}).
                WithParsed<UnlockPinOption>(opts =>
					{
						UnlockPinCode(opts.cellInterface, opts.PinCode);
					}).
				WithParsed<SwitchSimOption>(opts =>
					{
						// A null index means -s was not given, so the current slot is only
						// reported. Any number, valid or not, goes to SwitchSim, which does its
						// own range check.
						if (opts.simIndex == null)
						{
							GetSimSlot(opts);
						}
						else
						{
							SwitchSim(opts);
						}
					}).
                WithParsed<GpsOnOption>(opts =>
					{
						StartGps(opts);
					}).
                WithParsed<GpsOffOption>(opts =>
					{
						StopGps(opts);
					}).
				WithParsed<ReadConfigOption>(opts =>
					{
						ReadDeviceConfig();
					}).
				WithParsed<CellularDiagnosisOption>(opts =>
					{
						CellularDiagnosis(opts.cellInterface);
					});
		}

		/// <summary>
		/// Sends one AT command to the given port and prints the reply string exactly as the
		/// library returns it.
		/// </summary>
		private static void SetAtCmd(int port, string atCmd)
		{
			string ret_msg = MxModuleControl.SetAtCmd(port, atCmd);
			Console.WriteLine(ret_msg);
		}

		/// <summary>
		/// Resolves a user-supplied name to a configured module. The name may match either the
		/// cellName or the print label. When several modules match, the first in configuration
		/// order wins. On no match the method returns false and leaves moduleInfo as a fresh
		/// default instance, never null. Callers must check the return value before using the
		/// module.
		/// </summary>
		private static bool GetInterfaceModuleInfo(string cellInterface, ref ModuleInfo moduleInfo)
		{
			moduleInfo = new ModuleInfo();
			List<ModuleInfo> moduleInfoList = new List<ModuleInfo>();

			// Get registry from configuration file
			ModuleInformation.GetModuleInfoListFromConfig(ref moduleInfoList);

			// Check existing connection profile with interface name
			var result = moduleInfoList.Where(module => (cellInterface == module.cellName) || (cellInterface == module.print));

			// The Where query is enumerated twice, once by Count and once by FirstOrDefault. Each
			// pass runs the filter over the list again.
			if (result.Count() == 0)
			{
				return false;
			}
			else
			{
				// Get Module information
				moduleInfo = result.FirstOrDefault();
				return true;
			}
		}

		/// <summary>
		/// Maps the service status stored in configuration to one progress line. A status value not
		/// listed here prints nothing.
		/// </summary>
		private static void GetServiceStatus()
		{
			SVC_STATUS asstSvcStatus = DeviceInfo.GetServiceStatusFromConfig();

			switch (asstSvcStatus)
			{
				case SVC_STATUS.SVC_STATUS_START:
					Console.WriteLine("Starting...");
					break;
				case SVC_STATUS.SVC_STATUS_POWERON:
					Console.WriteLine("Power on module...");
					break;
				case SVC_STATUS.SVC_STATUS_INITIAL_MODULE:
					Console.WriteLine("Initial module...");
					break;
				case SVC_STATUS.SVC_STATUS_CONNECT:
					Console.WriteLine("Connect...");
					break;
				case SVC_STATUS.SVC_STATUS_CHECK_ALIVE:
					Console.WriteLine("Module Ready");
					break;
				case SVC_STATUS.SVC_STATUS_POWEROFF:
					Console.WriteLine("Power off module");
					break;
				case SVC_STATUS.SVC_STATUS_STOP:
					Console.WriteLine("Stopped");
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// Sends the custom command before stopping the service. It then polls once a second until
		/// the service reports Stopped, and only then starts it again. There is no timeout, so the
		/// loop waits for as long as the stop takes.
		/// </summary>
		private static void RestartCellAsstSvc()
		{
			ServiceController svc = new ServiceController("MxCellAsstService");

			svc.ExecuteCommand((int)SVC_CUSTOM_CMD.Set_PowerOffModule_Disable);
			svc.Stop();

			while (svc.Status != ServiceControllerStatus.Stopped)
			{
				System.Threading.Thread.Sleep(1000);
				// ServiceController caches Status, so Refresh is needed on each pass for the loop
				// to see the change.
				svc.Refresh();
			}

			svc.Start();

		}

        private static void GetSimStatus(string cellInterface)
        {
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
            else
            {
				// The slot is read first and the SIM status second, both from the same resolved
				// module.
				int curr_slot = MxModemControl.GetSimSlot(moduleInfo);
				Console.WriteLine("Current SIM slot: {0}", curr_slot);
				Console.WriteLine("SIM status:", cellInterface);
				Console.WriteLine(MxModemControl.GetSimStatus(moduleInfo));
			}
        }

        private static void UnlockPinCode(string cellInterface, string pin_code)
        {
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				MxModemControl.UnlockPin(moduleInfo, pin_code);
			}
		}
        /// <summary>
        /// Only slot indexes 1 and 2 are accepted. A request for the slot already active just
        /// prints it, so no reboot is triggered. Example: current slot 1 with -s 2 sets slot 2 and
        /// then prints status; current slot 2 with -s 2 only prints "Current SIM slot: 2".
        /// </summary>
        private static void SwitchSim(SwitchSimOption opts)
        {
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(opts.cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				if (opts.simIndex == 1 || opts.simIndex == 2)
				{
					int curr_slot = MxModemControl.GetSimSlot(moduleInfo);

					// The nullable simIndex is compared with the int slot using lifted comparison.
					// It is non-null here because Main only calls this method when -s was given.
					if (curr_slot != opts.simIndex)
					{
						/* Set SIM slot index */
						Console.WriteLine("Set SIM Slot to: {0}", opts.simIndex);
						Console.WriteLine("Waiting for module reboot...");
						MxModemControl.SetSimSlot(moduleInfo, (int)opts.simIndex);
						// The slot printed is the requested index, not a value read back from the
						// module after SetSimSlot returns.
						Console.WriteLine("Current SIM slot: {0}", opts.simIndex);
						Console.WriteLine("SIM status:");
						Console.WriteLine(MxModemControl.GetSimStatus(moduleInfo));
					}
					else
					{
						Console.WriteLine("Current SIM slot: {0}", curr_slot);
					}
				}
				else
				{
					Console.WriteLine("SIM slot index error.");
				}
			}
		}

        /// <summary>
        /// Only reads and prints the active slot. The saved profile is not touched.
        /// </summary>
        private static void GetSimSlot(SwitchSimOption opts)
        {
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(opts.cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				int curr_slot = MxModemControl.GetSimSlot(moduleInfo);
				Console.WriteLine("Current SIM slot: {0}", curr_slot);
			}
		}

		private static void StartGps(GpsOnOption opt)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(opt.cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				MxModuleControl.SetGpsOn(moduleInfo);
			}
		}

		private static void StopGps(GpsOffOption opt)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(opt.cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				MxModuleControl.SetGpsOff(moduleInfo);
			}
		}

		private static void StartGpsGsv(string cellInterface)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				Console.WriteLine("Set GPS data config");
				MxModuleControl.SetGpsGsvOn(moduleInfo);
			}
		}

		/// <summary>
		/// The IMEISV query always goes through the module's first modem port.
		/// </summary>
		private static void GetImeisvCode(string cellInterface)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				Console.WriteLine(MxModuleControl.GetIMEISVCode(moduleInfo.modemPort1));
			}

		}

		/// <summary>
		/// Prints every connection profile stored in configuration, one block per profile headed by
		/// its cell name.
		/// </summary>
		private static void ReadConnectProfile()
		{
			List<ConnectProfile> connProfileList = new List<ConnectProfile>();

			// Read connection profile from file
			MxCellConfig.ReadCellConnectProfileInfoList(ref connProfileList);

			foreach (ConnectProfile profile in connProfileList)
			{
				Console.WriteLine("[{0}]", profile.cellName);
				Console.WriteLine("  Internet APN={0}", profile.internetApn);
				Console.WriteLine("  Attach APN  ={0}", profile.attachApn);
				Console.WriteLine("  SIM slot    ={0}", profile.sim_slot);
				Console.WriteLine("  PIN code    ={0}", profile.pin_code);
				Console.WriteLine("  IP method   ={0}", profile.ip_method);
			}
		}

		private static void GetModelName()
		{
			DeviceInfo.ModelInfo modelInfo = new DeviceInfo.ModelInfo();

			// Get Device model and serial information
			DeviceInfo.GetModelSerial(ref modelInfo);

			Console.WriteLine("Model Name:{0}", modelInfo.modelName);
		}

		/// <summary>
		/// Runs on the worker thread until cancellation is requested. Each round drives every
		/// socket's power GPIO to its active level and then to the opposite level. active ^ 1 flips
		/// 1 to 0 and 0 to 1. The sleep follows every socket, matched or not, so 3 sockets at 100
		/// ms make each round last at least 600 ms. Cancellation is only checked at the top of a
		/// round, so a round always completes.
		/// </summary>
		private static void bw_Main_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			int round = 0;

			while (!worker.CancellationPending)
			{
				// Prints progress every ten rounds: at rounds 0, 10, 20 and so on. The counter is
				// increased after the check.
				if (round % 10 == 0)
				{
					Console.WriteLine("Round {0}", round);
				}

				round++;

				// On
				foreach (SOCKET_INFO info in totalSocketInfoList)
				{
					SOCKET_INFO modemInfo = info;

					// Only "M2B" and "PCIE" sockets have their GPIO driven. A socket with any
					// other method is passed over but still costs one sleep.
					if (modemInfo.method == "M2B")
						MxModulePowerCtrl.SetGpioValue(modemInfo.m2b.power, modemInfo.m2b.power.active, modemInfo.m2b.method);
					else if (modemInfo.method == "PCIE")
						MxModulePowerCtrl.SetGpioValue(modemInfo.pcie.power, modemInfo.pcie.power.active, modemInfo.pcie.method);
					System.Threading.Thread.Sleep(thread_sleep_time);
				}

				// Off
				foreach (SOCKET_INFO info in totalSocketInfoList)
				{
					SOCKET_INFO modemInfo = info;

					if (modemInfo.method == "M2B")
						MxModulePowerCtrl.SetGpioValue(modemInfo.m2b.power, modemInfo.m2b.power.active ^ 1, modemInfo.m2b.method);
					else if (modemInfo.method == "PCIE")
						MxModulePowerCtrl.SetGpioValue(modemInfo.pcie.power, modemInfo.pcie.power.active ^ 1, modemInfo.pcie.method);
					System.Threading.Thread.Sleep(thread_sleep_time);
				}

			}
		}

		/// <summary>
		/// The socket list must be filled before RunWorkerAsync, because the worker reads the
		/// static list as soon as it starts.
		/// </summary>
		private static void TestSocket()
		{
			// Get Product Name
			DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);

			totalSocketInfoList = new List<SOCKET_INFO>();
			MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref totalSocketInfoList);

			// Initial Background thread
			Console.WriteLine("Thread Sleep Time = {0} ms", thread_sleep_time);
			bw_main.RunWorkerAsync();

			Console.WriteLine("Press any key to stop...");
			Console.ReadKey();
			Console.WriteLine("Stopping...");
			// The worker only checks CancellationPending at the top of a round, so IsBusy is
			// polled every 500 ms until the current round ends. Only then is the worker disposed.
			bw_main.CancelAsync();

			while (bw_main.IsBusy)
			{
				System.Threading.Thread.Sleep(500);
			}

			bw_main.Dispose();

			Console.WriteLine("Test Finished.");
		}

		private static void TestPcie()
		{
			// Get Product Name
			DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);

			List<SOCKET_INFO> socketInfoList = new List<SOCKET_INFO>();
			MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref socketInfoList);


			// Get PCIe Mode info list
			var result = socketInfoList.Where(socket => socket.method == "PCIE");
			// Takes the first PCIe socket. If there is none, FirstOrDefault yields the type's
			// default value.
			SOCKET_INFO socketInfo = result.FirstOrDefault();
		}

		private static void TestM2b(int nrIndex)
		{
			DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);

			List<SOCKET_INFO> socketInfoList = new List<SOCKET_INFO>();
			MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref socketInfoList);

			var result = socketInfoList.Where(socket => socket.method == "M2B");
			List<SOCKET_INFO> modeminfo_list = result.ToList();
			// nrIndex counts among M.2 B sockets only, not among all sockets. An index outside
			// that filtered list makes the List indexer throw ArgumentOutOfRangeException.
			SOCKET_INFO socketInfo = modeminfo_list[nrIndex];
		}

		private static void SetPciePowerOn()
		{
			Console.WriteLine("SetPciePowerOn...");

			// Get Product Name
			DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);

			// Get Module Info list
			List<SOCKET_INFO> socketInfoList = new List<SOCKET_INFO>();
			MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref socketInfoList);

			// Get PCIe Mode info list
			var result = socketInfoList.Where(socket => socket.method == "PCIE");
			// With no PCIe socket, the default value from FirstOrDefault is what gets passed to
			// PowerOnCellular.
			SOCKET_INFO socketInfo = result.FirstOrDefault();

			// Power on
			Console.WriteLine("Power on LTE...");
			MxModulePowerCtrl.PowerOnCellular(socketInfo);
			Console.WriteLine("Finished.");
		}

		private static void SetPciePowerOff()
		{
			Console.WriteLine("SetPciePowerOff...");

			// Get Product Name
			DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);

			// Get Module Info list
			List<SOCKET_INFO> socketInfoList = new List<SOCKET_INFO>();
			MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref socketInfoList);

			// Get PCIe Mode info list
			var result = socketInfoList.Where(socket => socket.method == "PCIE");
			SOCKET_INFO socketInfo = result.FirstOrDefault();

			// Power off
			Console.WriteLine("Power off LTE...");
			MxModulePowerCtrl.PowerOffCellular(socketInfo);
			Console.WriteLine("Finished.");
		}

		/// <summary>
		/// Order matters here. The socket's cellular power is switched on first, and then the NR
		/// module. If PowerOnNr returns -1, the method stops before waiting. Otherwise it polls the
		/// module status once a second until it reads 1, with no timeout.
		/// </summary>
		private static void SetM2bPowerOn(int nrIndex)
		{
			Console.WriteLine("SetM2bPowerOn...");

			// Get Product Name
			DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);

			// Get Module Info list
			List<SOCKET_INFO> socketInfoList = new List<SOCKET_INFO>();
			MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref socketInfoList);

			// Get M.2 B mode info list
			var result = socketInfoList.Where(socket => socket.method == "M2B");
			List<SOCKET_INFO> modeminfo_list = result.ToList();
			
			// Power on
			MxModulePowerCtrl.PowerOnCellular(modeminfo_list[nrIndex]);
			if(MxModulePowerCtrl.PowerOnNr(modeminfo_list[nrIndex].m2b) == -1)
			{
				Console.WriteLine("Module Error");
                return;
			}

			// Wait module ready
			Console.WriteLine("Power on NR...");
			while(MxModulePowerCtrl.GetNrModuleStatus(modeminfo_list[nrIndex].m2b) != 1)
			{
				Console.WriteLine("Wait...");
                System.Threading.Thread.Sleep(1000);
			}
			Console.WriteLine("Finished.");
        }

		/// <summary>
		/// This reverses the power-on order. The NR module is turned off first, and the method
		/// polls every second while the status still reads 1. The slot power is only cut after the
		/// module no longer reports 1.
		/// </summary>
		private static void SetM2bPowerOff(int nrIndex)
		{
			Console.WriteLine("SetM2bPowerOff...");

			// Get Product Name
			DeviceInfo.ModelInfo model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);

			// Get Module Info list
			List<SOCKET_INFO> socketInfoList = new List<SOCKET_INFO>();
			MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref socketInfoList);

			// Get M.2 B mode info list
			var result = socketInfoList.Where(socket => socket.method == "M2B");
			List<SOCKET_INFO> modeminfo_list = result.ToList();
			
			// Power off
			Console.WriteLine("Power off NR...");
			MxModulePowerCtrl.SetNrModuleOff(modeminfo_list[nrIndex].m2b);
			while (MxModulePowerCtrl.GetNrModuleStatus(modeminfo_list[nrIndex].m2b) == 1)
			{
				Console.WriteLine("Wait...");
				System.Threading.Thread.Sleep(1000);
			}

			MxModulePowerCtrl.SetNrSlotPowerOff(modeminfo_list[nrIndex].m2b);
			Console.WriteLine("Finished.");
		}

		/// <summary>
		/// Records a diagnosis log for each module in configuration, one call per module, in list
		/// order.
		/// </summary>
		private static void RecordCellularLog()
		{
			List<ModuleInfo> moduleInfoList = new List<ModuleInfo>();

			// Get registry from configuration file
			ModuleInformation.GetModuleInfoListFromConfig(ref moduleInfoList);

			foreach (ModuleInfo info in moduleInfoList)
			{
				MxModemControl.RecordCellDiagnosisLog(info);
			}
		}

		/// <summary>
		/// Uses RescanModuleInfoList, whereas GetModuleInfo uses GetModuleInfoList. Both print the
		/// result through the same ShowModuleInfo output.
		/// </summary>
		private static void RescanModule()
		{
			Console.WriteLine("Rescan module information...");

			List<ModuleInfo> moduleInfoList = new List<ModuleInfo>();

			ModuleInformation.RescanModuleInfoList(ref moduleInfoList);

			// Show module information list
			Console.WriteLine("Total Cellular Count: {0}", moduleInfoList.Count());
			ShowModuleInfo(moduleInfoList);

		}
		private static void GetModuleInfo()
		{
			List<ModuleInfo> moduleInfoList = new List<ModuleInfo>();

			ModuleInformation.GetModuleInfoList(ref moduleInfoList);

			// Show module information list
			Console.WriteLine("Total Cellular Count: {0}", moduleInfoList.Count());
			Console.WriteLine();
			ShowModuleInfo(moduleInfoList);
		}

		/// <summary>
		/// Works in two passes. The first pass queries every module's active slot and its profile
		/// slot into parallel arrays, so all modem queries finish before any output is written. The
		/// second pass prints one block per module. In both arrays, -1 marks a failed read or a
		/// missing profile slot and is printed as an error text or left blank.
		/// </summary>
		private static void ShowModuleInfo(List<ModuleInfo> moduleInfoList)
		{
			int ModuleCount = moduleInfoList.Count;
			int[] ActiveSimIndex = new int[ModuleCount];
			int[] ProfileSimIndex = new int[ModuleCount];

			for (int i = 0; i < ModuleCount; i++)
			{
				ActiveSimIndex[i] = MxModemControl.GetSimSlot(moduleInfoList[i]);
				MxCellConfig.ReadProfileSimSlotFromConfig(moduleInfoList[i].cellName, ref ProfileSimIndex[i]);
			}

			for (int idx = 0; idx < ModuleCount; idx++)
			{
				Console.WriteLine("[{0}]", moduleInfoList[idx].print);
				Console.WriteLine("  Interface         : {0}", moduleInfoList[idx].cellName);
				Console.WriteLine("  Model             : {0}", moduleInfoList[idx].model);
				// When the second modem name is empty, the module is shown with a single modem.
				if (moduleInfoList[idx].modemName2 != string.Empty)
				{
					Console.WriteLine("  Modem             : {0}, {1}", moduleInfoList[idx].modemName1, moduleInfoList[idx].modemName2);
				}
				else
				{
					Console.WriteLine("  Modem             : {0}", moduleInfoList[idx].modemName1);
				}

				Console.WriteLine("  ModemPort         : {0}", moduleInfoList[idx].modemPort1);
				Console.WriteLine("  GPS port          : {0}", moduleInfoList[idx].gpsPort);
				Console.WriteLine("  SIM Slot Count    : {0}", moduleInfoList[idx].sim_slot_count);

				if (ActiveSimIndex[idx] == -1)
                    Console.WriteLine("  Curr SIM slot     : SIM slot error");
				else
					Console.WriteLine("  Curr SIM slot     : {0}", ActiveSimIndex[idx]);
				if (ProfileSimIndex[idx] == -1)
                    Console.WriteLine("  Profile SIM slot  : ");
				else
					Console.WriteLine("  Profile SIM slot  : {0}", ProfileSimIndex[idx]);

				Console.WriteLine();
			}
		}

		/// <summary>
		/// A fuller dump than ShowModuleInfo. Each module's slot is queried inline while printing.
		/// The second modem name and second port are printed only when modemName2 is non-empty.
		/// </summary>
		private static void ShowAllModuleInfo(List<ModuleInfo> moduleInfoList)
		{
			foreach (ModuleInfo item in moduleInfoList)
			{
				ModuleInfo info = item;

				Console.WriteLine("{0}:", info.print);
				Console.WriteLine("  Interface      : {0}", info.cellName);
				Console.WriteLine("  Model          : {0}", info.model);
				Console.WriteLine("  Modem          : {0}", info.modemName1);
				Console.WriteLine("  Manufacturer   : {0}", info.manufacturer);
				if (info.modemName2 != string.Empty)
					Console.WriteLine("  Modem 2        : {0}", info.modemName2);
				Console.WriteLine("  ModemPort      : {0}", info.modemPort1);
				if (info.modemName2 != string.Empty)
					Console.WriteLine("  ModemPort 2    : {0}", info.modemPort2);
				Console.WriteLine("  WWAN           : {0}", info.wwanAdapter);
				Console.WriteLine("  GPS port       : {0}", info.gpsPort);
				Console.WriteLine("  USB port       : {0}", info.usbPort);
				Console.WriteLine("  SlotInterface  : {0}", info.slotInterface);
				Console.WriteLine("  SIM Slot Count : {0}", info.sim_slot_count);
				Console.WriteLine("  SIM switch     : {0}", info.sim_switch_method);
				Console.WriteLine("  Curr SIM slot  : {0}", MxModemControl.GetSimSlot(info));

				Console.WriteLine();
				Console.WriteLine();
			}
		}

		/// <summary>
		/// Writes text with inline color markup and adds no newline. The text is split on braces: a
		/// piece starting with "/" resets the color, and a piece starting with "=" followed by a
		/// ConsoleColor name sets the foreground. Everything else is written as it is. Example: "Hi
		/// {=Red}err{/} ok" prints "Hi ", then "err" in red, then " ok" in the default color.
		/// Enum.TryParse is case-sensitive here, so "{=red}" fails and "=red" is written as plain
		/// text.
		/// </summary>
		public static void Write(string msg)
		{
			string[] pieces = msg.Split(new char[] { '{', '}' });

			foreach (string s in pieces)
				if (s.StartsWith("/"))
					Console.ResetColor();
				else if (s.StartsWith("=") && Enum.TryParse(s.Substring(1), out ConsoleColor col))
					Console.ForegroundColor = col;
				else
					Console.Write(s);
		}

		private static void GetModuleNetStatus(string cellInterface)
        {
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				// The lookup accepts the print label, but every later call uses the resolved
				// cellName.
				string cell_status = MxMbnControl.GetConnectionStatusByMbn(moduleInfo.cellName);
				Console.WriteLine("{0} status: {1}", moduleInfo.cellName, cell_status);
			}
		}

		private static void GetModuleSignal(string cellInterface)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				string cell_signal = MxMbnControl.GetCellSignal(moduleInfo.cellName);
				// The status line shows both the signal string from MBN and the level computed by
				// MxModemControl for the same cellName.
				SIGNAL_LEVEL level = MxModemControl.GetCellSignalLevel(moduleInfo.cellName);
				Console.WriteLine("{0} signal strength: {1} (Level: {2})", moduleInfo.cellName, cell_signal, level);
			}
		}

		/// <summary>
		/// Gathers the profile settings, the SIM check, the connection status, the signal level and
		/// a ping result for one interface. It then prints them in a fixed-width table.
		/// </summary>
		private static void CellularDiagnosis(string cellInterface)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				Console.WriteLine("Waiting for Cellular Diagnosis...");

				// Get Connect Profile settings
				ConnectProfile connectProfile = new ConnectProfile();
				MxCellConfig.ReadCellConnectProfileInfo(moduleInfo.cellName, ref connectProfile);
				CheckAliveConfig checkAliveConfig = new CheckAliveConfig();
				MxCellConfig.ReadCheckAliveConfig(ref checkAliveConfig);

				// These profile values fill the left "Profile setting" column of the table.
				int simSlot = connectProfile.sim_slot;
				string pinCode = connectProfile.pin_code;
				string internet_apn = connectProfile.internetApn;
				string sim_status = string.Empty;
				string pin_status = string.Empty;

				// Error and Incorrect_PIN both mark the SIM as Error. Unlock_PIN_OK and Ready both count as
				// passing. Any other value leaves both fields empty.
				SIM_STATUS chk_sim_status = MxModemControl.CheckSimReady(moduleInfo, pinCode);
				switch (chk_sim_status)
				{
					case SIM_STATUS.Error:
						sim_status = "Error";
						pin_status = "Error";
						break;
					case SIM_STATUS.Unlock_PIN_OK:
						sim_status = "OK";
						pin_status = "PASS";
						break;
					case SIM_STATUS.Incorrect_PIN:
						sim_status = "Error";
						pin_status = "Incorrect PIN";
						break;
					case SIM_STATUS.Ready:
						sim_status = "OK";
						pin_status = "PASS";
						break;

					default:
						break;
				}

				// Holds the MBN connection status string. It fills the "Modem" cell of the APN
				// row.
				string module_apn = MxMbnControl.GetConnectionStatusByMbn(moduleInfo.cellName);
				SIGNAL_LEVEL signal_level = MxModemControl.GetCellSignalLevel(moduleInfo.cellName);

				string ping_target = checkAliveConfig.targetHost;
				string ping_result = "Fail";

				// The configured timeout is multiplied by 1000 before it is passed on, so a
				// setting of 5 becomes 5000.
				int timeout = 1000 * checkAliveConfig.pingTimeout;
				bool bStatus = MxNetworkControl.GetInterfaceNetConnectionStatusByPing(moduleInfo.cellName,
														   checkAliveConfig.targetHost,
														   timeout);
				if (bStatus)
				{
					ping_result = "Pass";
				}
				else
				{
					ping_result = "Fail";
				}

				string[] strTable = new string[6];
				strTable[0] = " ---------------------------------------------------------------------";
				strTable[1] = " | Profile setting            | Diagnostic Result                    |";
				strTable[2] = " ---------------------------------------------------------------------";
				strTable[3] = " |-------------------------------------------------------------------|";
				strTable[4] = " |-------------------------------------------------------------------|";
				strTable[5] = " ---------------------------------------------------------------------";


				// Each row template is edited in place. Remove deletes as many padding spaces as
				// the value is long, and Insert puts the value in, so the row keeps its width as
				// long as the value fits the padding. A value longer than the padding eats into
				// the "|" borders.
				string s1 = " | SIM slot:                  | SIM                                  |";
				string s2 = " | PIN:                       | Verified                             |";
				string s3 = " | APN:                       | Modem                                |";
				string s4 = " | Signal Level :                                                    |";
				string s5 = " | Ping Target:                                                      |";
				string s6 = " | Ping Result:                                                      |";

				// Change SIM slot
				s1 = s1.Remove(s1.IndexOf(':') + 1, 1);
				// Remove took out only one character, so a one-digit slot keeps the width, but a
				// two-digit slot widens the row by one. Insert lands at colon+2, so the value
				// follows ": ".
				s1 = s1.Insert(s1.IndexOf(':') + 2, simSlot.ToString());

				// Change status
				s1 = s1.Remove(s1.LastIndexOf('M') + 1, sim_status.Length);
				// LastIndexOf('M') finds the last letter of "SIM" in the right-hand column, so the
				// status is placed after "SIM ". An empty status removes and inserts nothing.
				s1 = s1.Insert(s1.LastIndexOf('M') + 2, sim_status);

				// Change verified mode
				s2 = s2.Remove(s2.IndexOf(':') + 1, pinCode.Length);
				s2 = s2.Insert(s2.IndexOf(':') + 2, pinCode);
				// After the PIN is inserted, LastIndexOf('d') still finds the "d" ending
				// "Verified", because the PIN sits to its left.
				s2 = s2.Remove(s2.LastIndexOf('d') + 1, pin_status.Length);
				s2 = s2.Insert(s2.LastIndexOf('d') + 2, pin_status);

				// Change internet APN
				s3 = s3.Remove(s3.IndexOf(':') + 1, internet_apn.Length);
				s3 = s3.Insert(s3.IndexOf(':') + 2, internet_apn);

				// Change module APN
				s3 = s3.Remove(s3.LastIndexOf('m') + 1, module_apn.Length);
				// LastIndexOf('m') finds the final "m" of "Modem" in the right column, because the
				// APN inserted before it sits further left.
				s3 = s3.Insert(s3.LastIndexOf('m') + 2, module_apn);

				// Change signal level
				s4 = s4.Remove(s4.IndexOf(':') + 1, signal_level.ToString().Length);
				// The SIGNAL_LEVEL enum is shown by its member name, and that name's length sets
				// how much padding is removed.
				s4 = s4.Insert(s4.IndexOf(':') + 2, signal_level.ToString());

				// Change ping target
				s5 = s5.Remove(s5.IndexOf(':') + 1, ping_target.Length);
				s5 = s5.Insert(s5.IndexOf(':') + 2, ping_target);

				// Change ping result
				s6 = s6.Remove(s6.IndexOf(':') + 1, ping_result.Length);
				s6 = s6.Insert(s6.IndexOf(':') + 2, ping_result);

				Console.WriteLine(strTable[0]);
				Console.WriteLine(strTable[1]);
				Console.WriteLine(strTable[2]);

				Console.WriteLine(s1);
				Console.WriteLine(s2);
				Console.WriteLine(s3);
				Console.WriteLine(strTable[3]);
				Console.WriteLine(s4);
				Console.WriteLine(strTable[4]);
				Console.WriteLine(s5);
				Console.WriteLine(s6);
				Console.WriteLine(strTable[5]);
			}
		}

		/// <summary>
		/// Matches the MxModemControl.StatusCallBack signature and echoes each message on its own
		/// console line.
		/// </summary>
		public static void StatusCallBack(String msg)
		{
			Console.WriteLine(msg);
		}

		private static void CheckModuleSignal(string cellInterface)
		{
			// Set Callback function
			MxModemControl.StatusCallBack statusCallBack = new MxModemControl.StatusCallBack(StatusCallBack);

			var cell = new MxModemControl(cellInterface);
		}

		private static void RebootModule(string cellInterface)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				Console.WriteLine("Waiting for reboot {0} ...", cellInterface);
				// The finish message is printed as soon as SwRebootModule returns.
				MxModemControl.SwRebootModule(moduleInfo);
				Console.WriteLine("Reboot finished.");
			}
		}

		private static void ShutdownModule(string cellInterface)
		{
			ModuleInfo moduleInfo = new ModuleInfo();

			// Check existing connection profile with interface name
			if (!GetInterfaceModuleInfo(cellInterface, ref moduleInfo))
			{
				Console.WriteLine("Interface Error!");
			}
			else
			{
				Console.WriteLine("Waiting for power off {0} ...", cellInterface);
				Console.WriteLine("Shutdown finished.");
			}
		}

		private static void ReadDeviceConfig()
		{
			Console.WriteLine("Read Device Config");

			// This local list hides the static field of the same name, so the test worker's list
			// is left as it was.
			List<SOCKET_INFO> totalSocketInfoList = new List<SOCKET_INFO>();

			// Get Product Name
			var model_info = new DeviceInfo.ModelInfo();
			DeviceInfo.GetModelSerial(ref model_info);
			Console.WriteLine("Model Name: {0}", model_info.modelName);
			Console.WriteLine("Serial Num: {0}", model_info.serialNumber);

			// Any exception from reading the profiles, showing them or querying the first socket
			// is caught and reported by its message only. Model and serial reading sit outside
			// this block.
			try
			{
				// Get module Profile information
				MxDeviceProfile.GetTotalDeviceProfileInfo(model_info, ref totalSocketInfoList);
				Console.WriteLine("socket len={0}", totalSocketInfoList.Count);
				MxDeviceProfile.ShowAllSocketInfo(totalSocketInfoList);

				// With an empty socket list, FirstOrDefault gives the type's default value. Its
				// pcie member is still passed to the module-selection query.
				SOCKET_INFO socketInfo = totalSocketInfoList.FirstOrDefault();
				Console.WriteLine("WLMC Status={0}", MxModulePowerCtrl.GetmPCIeModuleSelection(socketInfo.pcie));
			}
			catch (Exception ex)
			{
				Console.WriteLine("GetSocketInfo Ex:");
				Console.WriteLine(ex.Message.ToString());
			}

		}
    }
}
