/*
 * Runs a console menu that reads and sets the relay, watchdog and power-off modes kept by an MCU
 * through one shared MxLBP instance. Main first calls DetectSubModule, which loads a per-model
 * JSON profile, and goes on only when that profile's GPIO check reads 0. It then starts a
 * background thread that waits on a hidden form's shutdown event. For commands 0 to 6, each menu
 * pick goes through LockProcess into DoAction first with mode -1 to print the current state, then,
 * unless the user backs out, with the chosen setting. Enabling the App WDT starts a kick thread
 * whose kicks share LBPLock and the StopAck flag with menu commands.
 */
using MxLBPLibrary;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace mx_lanbypass_ctl
{
    /// <summary>
    /// All state is static, so the menu thread, the kick thread and DoAction see the same flags and
    /// the same library instance.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set true by DoAction when the App WDT is disabled, and set false just before a new kick
        /// thread starts; a kick thread reads it only at the top of each loop pass.
        /// </summary>
        static volatile bool StopThread = false;
        /// <summary>
        /// Starts true, so a menu command can run before any kick thread exists.
        /// </summary>
        static public volatile bool StopAck = true;
        /// <summary>
        /// The kick thread started last; an older one ends at its next check.
        /// </summary>
        static volatile Thread KickThread;
        /// <summary>
        /// Held while a kick, a menu command or the session-end handler uses _mxLBPLib.
        /// </summary>
        static public readonly object LBPLock = new object();

        /// <summary>
        /// Boxed into the object argument of ParameterizedThreadStart, so SendAppWDTKick unboxes it
        /// with a cast; timeout is in seconds, as read back from the MCU.
        /// </summary>
        struct Send_arguments
        {
            public MxLBP mxLBP;
            public int timeout;
        }

        /// <summary>
        /// One menu request: command is a Uart_Command value, mode -1 asks DoAction only to read
        /// and print the current state, and timeout in seconds is used only by APPWDTMODE.
        /// </summary>
        public struct Action_Struct
        {
            public int command;
            public int mode;
            public int timeout;
        }

        /// <summary>
        /// Detect fields from the model's JSON profile; DetectMethod stays null when the profile
        /// can't be read, which DetectSubModule treats as unsupported.
        /// </summary>
        public struct Config
        {
            public String DetectMethod;
            public int DetectAddress;
            public int DetectBit;
        }

        /// <summary>
        /// One instance shared by the menu thread and the kick thread; LBPLock keeps their calls
        /// apart.
        /// </summary>
        public static MxLBP _mxLBPLib = new MxLBP(new RealMCU());
        /// <summary>
        /// Values 0 to 7 follow declaration order and match both the main menu numbers and
        /// Action_Struct.command.
        /// </summary>
        private enum Uart_Command
        {
            RELAYMODE,
            WDTRESETMODE,
            WDTRELAYMODE,
            APPWDTMODE,
            APPWDTRESETMODE,
            APPWDTRELAYMODE,
            POWEROFFRELAYMODE,
            CHECKMCUFIRMWAREVERSION
        }

        /// <summary>
        /// Returns the value of the given bit at a GPIO address; Main goes on past the model check
        /// only when this is 0.
        /// </summary>
        [DllImport("mxlibgpioDLL.dll", EntryPoint = "GetGpioValueDLL", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetGpioValueDLL(ushort address, int bit);
        /// <summary>
        /// Fills the caller's buffers with the model name and serial number; ReadConfig passes
        /// buffers with a capacity of 256 characters and uses only the model name.
        /// </summary>
        [DllImport("readConfig.dll", EntryPoint = "GetModelInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void GetModelInfo(StringBuilder modelName, StringBuilder serialNumber);

        /// <summary>
        /// Runs on the kick thread: it sleeps one second less than the App WDT timeout and then
        /// sends a kick, so with a 10 s timeout a kick goes out about every 9 s, plus any wait for
        /// LBPLock.
        /// </summary>
        static void SendAppWDTKick(object genericlist)
        {
            Send_arguments mygenericlist = (Send_arguments)genericlist;
            MxLBP mxLBP = mygenericlist.mxLBP;
            int timeout = mygenericlist.timeout;
            // StopThread is checked only after each sleep and kick, so setting it, or starting a
            // newer kick thread, ends the loop after the current sleep and kick.
            while (StopThread == false && KickThread == Thread.CurrentThread)
            {
                Thread.Sleep((timeout - 1) * 1000);
                // StopAck is false only while a kick is being sent; LBPLock, which LockProcess
                // also takes, keeps menu commands and kicks from using mxLBP at the same time.
                lock (LBPLock)
                {
                    StopAck = false;
                    mxLBP.SendAppWDTKick();
                    StopAck = true;
                }
            }
        }

        /// <summary>
        /// Runs on a background thread: the form's message loop runs on a thread-pool task through
        /// Application.Run, while this thread blocks until the form's shutdown wait handle is
        /// signaled. Because the thread is a background thread, it doesn't keep the process alive
        /// after Main returns.
        /// </summary>
        static void ShutDownDetect()
        {
            ShutDownEvent newFrm = new ShutDownEvent();
            newFrm.ShowInTaskbar = false;
            newFrm.Visible = false;
            newFrm.WindowState = FormWindowState.Minimized;
            Task.Run(() =>
            {
                Application.Run(newFrm);
            });
            newFrm.shutdown.WaitOne();
        }

        /// <summary>
        /// Prints the state read by DoAction. For the three relay modes, status 0 and 1 have their
        /// own text and any other value shows as By Pass; for the reset, App WDT and power-off
        /// modes, any nonzero value is the second choice. An unknown command prints nothing.
        /// </summary>
        static void ShowLBPMessage(int command, int status, int timeout, string version)
        {
            switch (command)
            {
                case (int)Uart_Command.RELAYMODE:
                    if (status == 0)
                        Console.WriteLine("Current Relay Mode is Connect.");
                    else if (status == 1)
                        Console.WriteLine("Current Relay Mode is Disconnect.");
                    else
                        Console.WriteLine("Current Relay Mode is By Pass.");
                    break;
                case (int)Uart_Command.WDTRESETMODE:
                    if (status == 0)
                        Console.WriteLine("Current WDT Reset Mode is Not Reset.");
                    else
                        Console.WriteLine("Current WDT Reset Mode is Reset.");
                    break;
                case (int)Uart_Command.WDTRELAYMODE:
                    if (status == 0)
                        Console.WriteLine("Current WDT Relay Mode is Connect.");
                    else if (status == 1)
                        Console.WriteLine("Current WDT Relay Mode is Disconnect.");
                    else
                        Console.WriteLine("Current WDT Relay Mode is By Pass.");
                    break;
                case (int)Uart_Command.APPWDTMODE:
                    if (status == 0)
                        Console.WriteLine("Current App WDT Mode is Disable.");
                    else
                    {
                        Console.WriteLine("Current App WDT Mode is Enable.");
                        // The timeout is printed only when the App WDT is enabled, and it is the
                        // value DoAction read back from the MCU.
                        Console.WriteLine("Current App WDT Timeout is " + timeout.ToString() + " sec");
                    }
                    break;
                case (int)Uart_Command.APPWDTRESETMODE:
                    if (status == 0)
                        Console.WriteLine("Current App WDT Reset Mode is Not Reset.");
                    else
                        Console.WriteLine("Current App WDT Reset Mode is Reset.");
                    break;
                case (int)Uart_Command.APPWDTRELAYMODE:
                    if (status == 0)
                        Console.WriteLine("Current App WDT Relay Mode is Connect.");
                    else if (status == 1)
                        Console.WriteLine("Current App WDT Relay Mode is Disconnect.");
                    else
                        Console.WriteLine("Current App WDT Relay Mode is By Pass.");
                    break;
                case (int)Uart_Command.POWEROFFRELAYMODE:
                    if (status == 0)
                        Console.WriteLine("Current Power Off Relay Mode is Disconnect.");
                    else
                        Console.WriteLine("Current Power Off Relay Mode is By Pass.");
                    break;
                case (int)Uart_Command.CHECKMCUFIRMWAREVERSION:
                    // version is empty for every other command, since DoAction fills it only for
                    // this one.
                    Console.WriteLine("MCU Firmware Version is " + version + "\n");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Prints the message and ends the whole process, kick and shutdown threads included, with
        /// the current Environment.ExitCode. Since it doesn't return, callers treat the code after
        /// it as reached only on success.
        /// </summary>
        static void ExitProcess(String item)
        {
            Console.WriteLine("[ERROR] " + item);
            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Runs one request against the MCU: mode -1 only reads, a valid mode sets and then reads
        /// back, and an out-of-range mode exits the process. Every library call treats a return of
        /// 1 as failure. The read-back status, timeout and version go to ShowLBPMessage, so the
        /// printed state is what the MCU reports after the change.
        /// </summary>
        static void DoAction(MxLBP mxLBPLib, Action_Struct action)
        {
            int status = 0;
            String mcuVersion = string.Empty;
            switch (action.command)
            {
                case (int)Uart_Command.RELAYMODE:
                    if (action.mode == -1)
                    {
                        if (mxLBPLib.GetRelayMode(out status) == 1)
                            ExitProcess("Get Relay Mode fail");
                    }
                    else if ((action.mode == 0) || (action.mode == 1) || (action.mode == 2))
                    {
                        if (mxLBPLib.SetRelayMode(action.mode) == 1)
                            ExitProcess("Set Relay Mode fail");
                        // Only the relay mode prints Set OK; the other modes show just the
                        // read-back state.
                        Console.WriteLine("Set OK.\n");
                        if (mxLBPLib.GetRelayMode(out status) == 1)
                            ExitProcess("Get Relay Mode fail");
                    }
                    else
                        ExitProcess("Mode must be 0:Connect/ 1:Disconnect/ 2:ByPass");
                    break;
                case (int)Uart_Command.WDTRESETMODE:
                    if (action.mode == -1)
                    {
                        if (mxLBPLib.GetWDTResetMode(out status) == 1)
                            ExitProcess("Get WDT Reset Mode fail");
                    }
                    else if ((action.mode == 0) || (action.mode == 1))
                    {
                        if (mxLBPLib.SetWDTResetMode(action.mode) == 1)
                            ExitProcess("Set WDT Reset Mode fail");
                        if (mxLBPLib.GetWDTResetMode(out status) == 1)
                            ExitProcess("Get WDT Reset Mode fail");
                    }
                    else
                        ExitProcess("Mode must be 0:Not Reset/ 1:Reset");
                    break;
                case (int)Uart_Command.WDTRELAYMODE:
                    if (action.mode == -1)
                    {
                        if (mxLBPLib.GetWDTRelayMode(out status) == 1)
                            ExitProcess("Get WDT Relay Mode fail");
                    }
                    else if ((action.mode == 0) || (action.mode == 1) || (action.mode == 2))
                    {
                        if (mxLBPLib.SetWDTRelayMode(action.mode) == 1)
                            ExitProcess("Set WDT Relay Mode fail");
                        if (mxLBPLib.GetWDTRelayMode(out status) == 1)
                            ExitProcess("Get WDT Relay Mode fail");
                    }
                    else
                        ExitProcess("Mode must be 0:Connect/ 1:Disconnect/ 2:ByPass");
                    break;
                case (int)Uart_Command.APPWDTMODE:
                    if (action.mode == -1)
                    {
                        // action is a copy, so the timeout read here reaches ShowLBPMessage and
                        // the kick thread but not the caller's struct.
                        if (mxLBPLib.GetAppWDTMode(out status, out action.timeout) == 1)
                            ExitProcess("Get App WDT Mode fail");
                    }
                    else if ((action.mode == 0) || (action.mode == 1))
                    {
                        if (mxLBPLib.SetAppWDTMode(action.mode, action.timeout) == 1)
                            ExitProcess("Set App WDT Mode fail");
                        if (mxLBPLib.GetAppWDTMode(out status, out action.timeout) == 1)
                            ExitProcess("Get App WDT Mode fail");
                        // The set and the read-back come before any thread change, so a failed set
                        // exits without touching the kick thread.
                        if (action.mode == 0)
                        {
                            StopThread = true;
                        }
                        else if (action.mode == 1)
                        {
                            // A background thread, so a running kick loop doesn't keep the process
                            // alive after Main returns.
                            Thread Kick_thread = new Thread(new ParameterizedThreadStart(SendAppWDTKick));
                            Kick_thread.IsBackground = true;

                            Send_arguments sendArguments;
                            sendArguments.mxLBP = mxLBPLib;
                            // Passes the timeout read back from the MCU, not the one the user
                            // entered.
                            sendArguments.timeout = action.timeout;
                            // StopThread is cleared and KickThread is set before Start, so the new
                            // thread passes its first loop check and any older kick thread leaves
                            // its loop at its next check.
                            StopThread = false;
                            KickThread = Kick_thread;
                            Kick_thread.Start(sendArguments);
                        }
                    }
                    else
                        ExitProcess("Mode must be 0:Disable/1:Enable");
                    break;
                case (int)Uart_Command.APPWDTRESETMODE:
                    if (action.mode == -1)
                    {
                        if (mxLBPLib.GetAppWDTResetMode(out status) == 1)
                            ExitProcess("Get App WDT Reset Mode fail");
                    }
                    else if ((action.mode == 0) || (action.mode == 1))
                    {
                        if (mxLBPLib.SetAppWDTResetMode(action.mode) == 1)
                            ExitProcess("Set App WDT Reset Mode fail");
                        if (mxLBPLib.GetAppWDTResetMode(out status) == 1)
                            ExitProcess("Get App WDT Reset Mode fail");
                    }
                    else
                        ExitProcess("Mode must be 0:Not Reset/ 1:Reset");
                    break;
                case (int)Uart_Command.APPWDTRELAYMODE:
                    if (action.mode == -1)
                    {
                        if (mxLBPLib.GetAppWDTRelayMode(out status) == 1)
                            ExitProcess("Get App WDT Relay Mode fail");
                    }
                    else if ((action.mode == 0) || (action.mode == 1) || (action.mode == 2))
                    {
                        if (mxLBPLib.SetAppWDTRelayMode(action.mode) == 1)
                            ExitProcess("Set App WDT Relay Mode fail");
                        if (mxLBPLib.GetAppWDTRelayMode(out status) == 1)
                            ExitProcess("Get App WDT Relay Mode fail");
                    }
                    else
                        ExitProcess("Mode must be 0:Connect/ 1:Disconnect/ 2:ByPass");
                    break;
                case (int)Uart_Command.POWEROFFRELAYMODE:
                    if (action.mode == -1)
                    {
                        if (mxLBPLib.GetPowerOffRelayMode(out status) == 1)
                            ExitProcess("Get Power Off Relay Mode fail");
                        // The library numbers power-off states from 1, so 1 is subtracted to match
                        // the menu's 0:Disconnect/1:ByPass; for example, a read of 2 shows By
                        // Pass.
                        status -= 1;
                    }
                    else if ((action.mode == 0) || (action.mode == 1))
                    {
                        // Menu choice 1 (ByPass) is sent as 2, and choice 0 as 1.
                        if (mxLBPLib.SetPowerOffRelayMode(action.mode + 1) == 1)
                            ExitProcess("Set Power Off Relay Mode fail");
                        if (mxLBPLib.GetPowerOffRelayMode(out status) == 1)
                            ExitProcess("Get Power Off Relay Mode fail");
                        status -= 1; // 0 : disconnect, 1:bypass
                    }
                    else
                        ExitProcess("Mode must be 0:Disconnect/ 1:ByPass");
                    break;
                case (int)Uart_Command.CHECKMCUFIRMWAREVERSION:
                    if (mxLBPLib.GetMCUFirmwareVersion(out mcuVersion) == 1)
                        ExitProcess("Get MCU Firmware Version fail");
                    break;
                default:
                    ExitProcess("Wrong Command index\n");
                    break;
            }
            // Reached only when nothing above called ExitProcess, since that call doesn't return.
            ShowLBPMessage(action.command, status, action.timeout, mcuVersion);
        }

        /// <summary>
        /// Polls every 100 ms until no kick is in progress, then runs the command once, holding
        /// LBPLock.
        /// </summary>
        static void LockProcess(Action_Struct action)
        {
            while (true)
            {
                // StopAck only shows that a kick is in progress; the lock below is what keeps the
                // two threads apart. A kick that starts between this check and the lock just makes
                // this thread wait on the lock.
                if (StopAck == true)
                {
                    lock (LBPLock)
                    {
                        DoAction(_mxLBPLib, action);
                    }
                    break;
                }
                else
                    Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Asks the native library for the model name M, then loads MxLBPprofile[M].json from the
        /// MxLBPprofile folder under the working directory and reads the Detect entry under the
        /// root key M.
        /// </summary>
        static Config ReadConfig()
        {
            Config info = new Config();
            StringBuilder modelName = new StringBuilder(256);
            StringBuilder serialNumber = new StringBuilder(256);
            GetModelInfo(modelName, serialNumber);
            if (modelName != null)
            {
                string filePath = string.Format(".\\MxLBPprofile\\MxLBPprofile[{0}].json", modelName.ToString());
                try
                {
                    string jsonstr = string.Empty;
                    using (var reader = new System.IO.StreamReader(filePath))
                    {
                        jsonstr = reader.ReadToEnd();
                    }
                    dynamic dataObject = JToken.Parse(jsonstr);
                    // If the profile has no Detect entry, the fields stay at their defaults and
                    // DetectSubModule returns -1.
                    if (dataObject[modelName.ToString()]["Detect"] != null)
                    {
                        info.DetectMethod = dataObject[modelName.ToString()]["Detect"]["METHOD"].ToString();
                        info.DetectAddress = dataObject[modelName.ToString()]["Detect"]["ADDRESS"];
                        info.DetectBit = dataObject[modelName.ToString()]["Detect"]["BITS"];
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            return info;
        }

        /// <summary>
        /// Returns 0 only when the profile names the gpio method and that GPIO bit reads 0. A
        /// missing profile or another method returns -1 without a message, and a nonzero GPIO read
        /// prints the unsupported message. Main stops on anything but 0.
        /// </summary>
        static int DetectSubModule()
        {
            int status = -1;
            Config config = ReadConfig();

            if (!string.IsNullOrEmpty(config.DetectMethod))
            {
                if (config.DetectMethod == "gpio")
                {
                    // The int address is cast to ushort, so only its low 16 bits reach the native
                    // call.
                    status = GetGpioValueDLL((ushort)config.DetectAddress, config.DetectBit);
                    if (status != 0)
                    {
                        Console.WriteLine("This model does not support this function");
                    }
                }
            }
            return status;
        }

        static void Main()
        {
            if (DetectSubModule() != 0)
            {
                return;
            }

            // Started only after the model check passes; it runs for the life of the process.
            Thread thr_shutDownDetect = new Thread(new ThreadStart(ShutDownDetect));
            thr_shutDownDetect.IsBackground = true;
            thr_shutDownDetect.Start();

            // Declared outside the loop, so timeout keeps the last entered App WDT timeout (0 at
            // first) across menu rounds; DoAction's read-back doesn't change it.
            Action_Struct action = new Action_Struct();
            while (true)
            {
                Console.WriteLine("===========MENU==================\n" +
                    "0 --> Relay mode\n" +
                    "1 --> WDT Reset Mode\n" +
                    "2 --> WDT Relay Mode\n" +
                    "3 --> App WDT Mode\n" +
                    "4 --> App WDT Reset Mode\n" +
                    "5 --> App WDT Relay Mode\n" +
                    "6 --> Power Off Relay Mode\n" +
                    "7 --> Check MCU Firmware Version\n" +
                    "-1 --> EXIT\n" +
                    "=================================\n" +
                    "Select item: ");
                string funcType;
                funcType = Console.ReadLine();
                try
                {
                    action.command = int.Parse(funcType);
                    if (action.command == -1)
                    {
                        break;
                    }
                    else
                    {
                        // Mode -1 makes the first LockProcess below read the current state before
                        // any setting is asked for.
                        action.mode = -1;
                    }
                    Console.WriteLine("");
                    // Numbers out of range skip this call and reach the error branch below.
                    if ((action.command >= 0) && (action.command <= 7))
                        LockProcess(action);

                    // RELAYMODE, WDTRELAYMODE and APPWDTRELAYMODE share the Connect/Disconnect/ByPass
                    // choices; WDTRESETMODE and APPWDTRESETMODE below are the two reset modes.
                    if ((action.command == (int)Uart_Command.RELAYMODE) || (action.command == (int)Uart_Command.WDTRELAYMODE) || (action.command == (int)Uart_Command.APPWDTRELAYMODE))
                    {
                        Console.WriteLine("\n===========================\n" +
                        "0 --> [Setting] Connect\n" +
                        "1 --> [Setting] Disconnect\n" +
                        "2 --> [Setting] ByPass\n" +
                        "-1 --> Back to menu\n" +
                        "===========================\n" +
                        "Select item: ");
                    }
                    else if (action.command == (int)Uart_Command.APPWDTMODE)
                    {
                        Console.WriteLine("\n===========================\n" +
                        "0 --> [Setting] Disable\n" +
                        "1 --> [Setting] Enable\n" +
                        "-1 --> Back to menu\n" +
                        "===========================\n" +
                        "Select item: ");
                    }
                    else if ((action.command == (int)Uart_Command.WDTRESETMODE) || (action.command == (int)Uart_Command.APPWDTRESETMODE))
                    {
                        Console.WriteLine("\n===========================\n" +
                        "0 --> [Setting] Not Reset\n" +
                        "1 --> [Setting] Reset\n" +
                        "-1 --> Back to menu\n" +
                        "===========================\n" +
                        "Select item: ");
                    }
                    else if (action.command == (int)Uart_Command.POWEROFFRELAYMODE)
                    {
                        Console.WriteLine("\n===========================\n" +
                            "0 --> [Setting] Disconnect\n" +
                            "1 --> [Setting] ByPass\n" +
                            "-1 --> Back to menu\n" +
                            "===========================\n" +
                            "Select item: ");
                    }
                    else if (action.command == (int)Uart_Command.CHECKMCUFIRMWAREVERSION)
                    {
                        // The firmware version has no setting, so the loop returns to the menu
                        // after the read above.
                        Console.WriteLine("");
                        continue;
                    }
                    else
                    {
                        Console.WriteLine("[ERROR] Wrong action!\n");
                        continue;
                    }

                    string value;
                    value = Console.ReadLine();
                    try
                    {
                        // A non-numeric entry throws here and is reported by the catch below as a
                        // wrong action.
                        action.mode = int.Parse(value);
                        if (action.mode == -1)
                        {
                            Console.WriteLine("");
                            continue;
                        }
                        else if (action.command == (int)Uart_Command.APPWDTMODE && (action.mode == 1))
                        {
                            action.mode = int.Parse(value);
                            Console.WriteLine("\nEnter App WDT Timeout Setting(sec) : ");
                            string timeoutValue;
                            timeoutValue = Console.ReadLine();
                            try
                            {
                                // The entered timeout is sent as is; DoAction reads back the MCU's
                                // value for the kick thread.
                                action.timeout = int.Parse(timeoutValue);
                                LockProcess(action);
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("[ERROR] Wrong action!\n");
                                continue;
                            }
                        }
                        else if((action.command >= 0) && (action.command <= 6))
                        {
                            // mode is passed unchecked, and DoAction rejects out-of-range values
                            // by exiting the process; for example, entering 5 for Relay mode ends
                            // the program with the "Mode must be" message.
                            LockProcess(action);
                        }
                        else
                        {
                            Console.WriteLine("[ERROR] Wrong action!\n");
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("[ERROR] Wrong action!\n");
                        continue;
                    }
                }
                catch (Exception)
                {
                    // Catches a non-numeric menu choice and any exception thrown by LockProcess
                    // during the read step.
                    Console.WriteLine("[ERROR] Wrong action!\n");
                    continue;
                }
                // Reached only after a setting was applied.
                Console.WriteLine("");
            }
        }
    }
}
