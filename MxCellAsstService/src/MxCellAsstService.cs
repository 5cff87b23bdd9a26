/*
 * Runs as a Windows service that powers on the cellular modules in the device's sockets,
 * configures them, starts their network connections, pings through each one to watch the link, and
 * powers them off on stop or shutdown. OnStart starts four background workers together, and
 * manual-reset events chain them: power-on sets ev_ModemReady, initialization waits on it and sets
 * ev_InitialReady, connect waits on that and sets ev_ConnectionReady, and check-alive waits on
 * that before starting one ping worker per module. Earlier stages fill socketInfoList,
 * moduleInfoList and connectProfileList for later stages to read. Custom control codes stop and
 * restart the connect or check-alive stages.
 */
using MxCellMgmtLib;
using MxDeviceMgmtLib;
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace MxCellAsstService
{
    /// <summary>
    /// None of ev_ModemReady, ev_InitialReady or ev_ConnectionReady is ever reset in this class.
    /// Once a stage has signaled, every later WaitOne on that event returns at once, including
    /// waits in workers that custom commands start.
    /// </summary>
    public class MxCellAsstService : ServiceBase
    {
        /// <summary>
        /// BaseDirectory is the folder of the running service assembly. The two paths below join it
        /// with a relative file name.
        /// </summary>
        private static string folderPath = AppDomain.CurrentDomain.BaseDirectory;
        private static string deviceConfigFile = @"MxDeviceProfile\DeviceConfig.json";
        private static string cellConfigFile = @"CellularConfig.ini";

        private static string cellConfigPath = string.Format(@"{0}\{1}", folderPath, cellConfigFile);

        private static string deviceConfigPath = string.Format(@"{0}\{1}", folderPath, deviceConfigFile);


        /// <summary>
        /// One logger is shared by every worker. Each caught exception is logged as two entries: a
        /// context line, then the exception message.
        /// </summary>
        MxDeviceMgmtLib.Logger logger = new MxDeviceMgmtLib.Logger();

        /// <summary>
        /// Set from the module count of the first rescan during initialization. The MBN polling
        /// loop there compares the detected cellular count against it.
        /// </summary>
        int totalCellCount = 0;
        
        /// <summary>
        /// Filled by GetModelSerial in OnStart. It must be filled before GetSocketInfo runs,
        /// because that call passes it to the device profile lookup.
        /// </summary>
        DeviceInfo.ModelInfo _modelInfo = new DeviceInfo.ModelInfo();
        
        ModuleInformation _moduleInfo = new ModuleInformation();

        /// <summary>
        /// These arrays are rebuilt on each call to PowerOnEachSocket and PowerOffEachSocket, one
        /// entry per socket, and they hold each worker until that method's busy-wait ends.
        /// </summary>
        BwPowerOnOffStruct[] bw_powerOnSocketList;
        BwPowerOnOffStruct[] bw_powerOffSocketList;
        BwCheckAliveStruct[] bw_checkAliveList = new BwCheckAliveStruct[0];

        /// <summary>
        /// Filled by RescanModuleInfoList during initialization. The connect, check-alive and
        /// power-off code then read it, finding modules by cellName or by USB port.
        /// </summary>
        List<ModuleInfo> moduleInfoList = new List<ModuleInfo>();
        /// <summary>
        /// Holds one entry per socket from the device profile. Every power-on and power-off routine
        /// walks this list, so an empty list makes them do nothing.
        /// </summary>
        List<SOCKET_INFO> socketInfoList = new List<SOCKET_INFO>();
        /// <summary>
        /// Rebuilt at the end of initialization with one entry per socket, pairing the socket with
        /// the module found on its USB ports.
        /// </summary>
        List<CellSocketInfo> cellInfoList = new List<CellSocketInfo>();
        /// <summary>
        /// Read from the cellular config during initialization and matched to modules by cellName.
        /// A module with no matching profile is handed the default value.
        /// </summary>
        List<ConnectProfile> connectProfileList = new List<ConnectProfile>();

        List<ConnectionTask> connectionTaskList = new List<ConnectionTask>();

        /// <summary>
        /// CheckModuleModemStatus refreshes this list. CheckModuleAtPortStatus reads it without
        /// refreshing, so it sees whatever the last CheckModuleModemStatus call left.
        /// </summary>
        List<SetupDiDeviceInfo> setupDiModemList = new List<SetupDiDeviceInfo>();

        /// <summary>
        /// bw_powerOnCellular, bw_initialCellular, bw_powerOffCellular and bw_cancelAllBw are built
        /// once in the constructor. bw_connect and bw_startCheckAlive are built anew on every
        /// start.
        /// </summary>
        private BackgroundWorker bw_powerOnCellular;
        private BackgroundWorker bw_initialCellular;
        private BackgroundWorker bw_connect;
        private BackgroundWorker bw_startCheckAlive;
        private BackgroundWorker bw_powerOffCellular;
        private BackgroundWorker bw_cancelAllBw;
        /// <summary>
        /// ev_ModemReady is set after every per-socket power-on worker has finished, whether or not
        /// the modules came up.
        /// </summary>
        private ManualResetEvent ev_ModemReady = new ManualResetEvent(false);
        private ManualResetEvent ev_InitialReady = new ManualResetEvent(false);
        private ManualResetEvent ev_ConnectionReady = new ManualResetEvent(false);

        /// <summary>
        /// StartCheckAlive replaces and reloads this object on each run. Ping workers read its
        /// fields on every cycle rather than keeping their own copy.
        /// </summary>
        CheckAliveConfig checkAliveConfig = new CheckAliveConfig();

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Win32 INI-file read and write entry points imported from Kernel32.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("Kernel32")]
        public static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Reads true only while OnCustomCommand is passing a preshutdown control to the base
        /// class's command callback.
        /// </summary>
        public bool Preshutdown { get; private set; }
        
        public MxCellAsstService()
        {
            // 判斷作業系統是否支援細化通知
            var OSSupportsAggregatePreshutdown = new Version(6, 0, 6001);
            // The preshutdown flag is added only on Windows NT at version 6.0.6001 or later. On
            // any other system the service keeps the command set the base class already accepts.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                Environment.OSVersion.Version >= OSSupportsAggregatePreshutdown)
            {
                // 設置 SERVICE_ACCEPT_PRESHUTDOWN 旗標
                var f = typeof(ServiceBase).
                    GetField("acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic);
                // If the base class has no such private field, the constructor throws and the
                // service object cannot be created.
                if (f == null) throw new InvalidOperationException(
                    "Private field acceptedCommands not found on ServiceBase");
                // The flag is ORed into the base class's accepted-command mask, so the service
                // control manager sends preshutdown notifications. The base class does not handle
                // that code itself, so it passes it on to OnCustomCommand.
                var value = (int)f.GetValue(this);
                value |= 0x100; // SERVICE_ACCEPT_PRESHUTDOWN
                f.SetValue(this, value);
            }

            InitializeComponent();

            // None of these four workers sets WorkerSupportsCancellation, so once started each one
            // runs to completion.
            bw_powerOffCellular = new BackgroundWorker();
            bw_powerOffCellular.DoWork += new DoWorkEventHandler(bw_powerOffCellular_DoWork);
            bw_powerOffCellular.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_powerOffCellular_RunWorkerCompleted);

            bw_powerOnCellular = new BackgroundWorker();
            bw_powerOnCellular.DoWork += new DoWorkEventHandler(bw_powerOnCellular_DoWork);
            bw_powerOnCellular.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_powerOnCellular_RunWorkerCompleted);

            bw_initialCellular = new BackgroundWorker();
            bw_initialCellular.DoWork += new DoWorkEventHandler(bw_initialCellular_DoWork);
            bw_initialCellular.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_initialCellular_RunWorkerCompleted);

            bw_cancelAllBw = new BackgroundWorker();
            bw_cancelAllBw.DoWork += new DoWorkEventHandler(bw_cancelAllBw_DoWork);
            bw_cancelAllBw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_cancelAllBw_RunWorkerCompleted);

        }

        protected override void OnStart(string[] args)
        {

            // The START status is written before any hardware work begins. Later stages overwrite
            // it with their own status.
            DeviceInfo.SetServiceStatusToConfig(SVC_STATUS.SVC_STATUS_START);

            // The model serial must be read before GetSocketInfo, which looks up the socket
            // profile for that model. The socket list, in turn, must exist before the power-on
            // worker starts.
            DeviceInfo.GetModelSerial(ref _modelInfo);
            GetSocketInfo();

            // All four Start calls return at once. Initialization, connect and check-alive block
            // on their events, so OnStart returns while power-on is still running.
            StartPowerOnBW();

            StartInitialCellBW();

            StartConnectBW();

            StartCheckAliveBW();

        }

        protected override void OnStop()
        {
            // PowerOff blocks until the power-off worker finishes or about 76 s have passed. The
            // STOP status is written after that, in either case.
            PowerOff();

            DeviceInfo.SetServiceStatusToConfig(SVC_STATUS.SVC_STATUS_STOP);

            base.OnStop();
        }

        protected override void OnShutdown()
        {

            PowerOff();

            // 停止 Service
            using (var SC = new ServiceController(this.ServiceName))
            {
                // After the modules are powered off, the service sends a stop request for itself
                // through the service control manager. The using block disposes the controller
                // right after the request.
                SC.Stop();
            }

            // The STOP status is written after the stop request has been sent.
            DeviceInfo.SetServiceStatusToConfig(SVC_STATUS.SVC_STATUS_STOP);

            // 呼叫 OnShutdown
            base.OnShutdown();
        }

        protected override void OnCustomCommand(int command)
        {
            if (command == 0x0F) // SERVICE_CONTROL_PRESHUTDOWN
            {
                // If the private callback is missing, the exception is thrown from inside the
                // control handler.
                var m = typeof(ServiceBase).
                    GetMethod("ServiceCommandCallback", BindingFlags.Instance | BindingFlags.NonPublic);
                if (m == null) throw new InvalidOperationException(
                    "Private method ServiceCommandCallback not found on ServiceBase");
                try
                {
                    // Preshutdown is set for the duration of the invoke only, and the finally
                    // block clears it even if the callback throws.
                    Preshutdown = true;
                    // 0x1 is the Win32 stop control code, so a preshutdown notification is handled
                    // through the base class's stop path.
                    m.Invoke(this, new object[] { 0x1 });
                }
                finally { Preshutdown = false; }
            }

            // Every command, 0x0F included, reaches this switch. A value that matches no
            // SVC_CUSTOM_CMD case is ignored.
            switch ((SVC_CUSTOM_CMD)command)
            {
                // Each handler runs on the control thread and includes sleeps and busy-waits of a
                // second or more, so the control call returns only when the handler is done.
                case SVC_CUSTOM_CMD.Re_Connect:
                    CustomCmd_ReConnect();
                    break;
                case SVC_CUSTOM_CMD.Re_CheckAlive:
                    CustomCmd_ReCheckAlive();
                    break;
                case SVC_CUSTOM_CMD.Re_Connect_CheckAlive:
                    CustomCmd_ReConnectCheckAlive();
                    break;
                case SVC_CUSTOM_CMD.Stop_CheckAlive:
                    CustomCmd_StopCheckAlive();
                    break;
                case SVC_CUSTOM_CMD.Start_CheckAlive:
                    CustomCmd_StartCheckAlive();
                    break;
                case SVC_CUSTOM_CMD.Set_PowerOffModule_Disable:
                    CustomCmd_SetPowerOffModuleDisable();
                    break;

                default:
                    break;
            }
        }

        #region Custom CMD

        /// <summary>
        /// Starts true, and only CustomCmd_SetPowerOffModuleDisable changes it. Nothing in this
        /// class sets it back, so after that command every later stop in this process skips
        /// powering off the modules.
        /// </summary>
        bool needPowerOffModule = true;

        private void WriteServiceStatus(SVC_STATUS svc_status)
        {

            DeviceInfo.SetServiceStatusToConfig(svc_status);

        }


        /// <summary>
        /// Uses the worker built in the constructor. After its first run completes, its DoWork
        /// handler has been removed, so starting it again does no power-on work.
        /// </summary>
        private void StartPowerOnBW()
        {
            bw_powerOnCellular.RunWorkerAsync();
        }

        private void StartInitialCellBW()
        {

            bw_initialCellular.RunWorkerAsync();

        }

        /// <summary>
        /// Each call replaces the field with a new worker, and StopConnectBW can only reach the
        /// current one. A worker still running from an earlier call must be stopped before this is
        /// called.
        /// </summary>
        private void StartConnectBW()
        {
            bw_connect = new BackgroundWorker();
            bw_connect.WorkerSupportsCancellation = true;
            bw_connect.WorkerReportsProgress = true;
            bw_connect.DoWork += new DoWorkEventHandler(bw_connect_DoWork);
            bw_connect.ProgressChanged += new ProgressChangedEventHandler(bw_connect_ProgressChanged);
            bw_connect.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_connect_RunWorkerCompleted);

            bw_connect.RunWorkerAsync();

     
        }

        private void StopConnectBW()
        {
            // bw_connect is created in StartConnectBW, so this assumes OnStart has already run;
            // the wait returns only after DoWork exits, which can take as long as the StartNetwork
            // call in progress, because the connect loop checks for cancellation between modules.
            bw_connect.CancelAsync();

            // Polls IsBusy once a second and returns at once if the worker has already finished.
            while (bw_connect.IsBusy)
            {
                System.Threading.Thread.Sleep(1000);
            };
        }

        /// <summary>
        /// Like StartConnectBW, this replaces the field. StopCheckAliveBW cancels only the worker
        /// the field holds at that time.
        /// </summary>
        private void StartCheckAliveBW()
        {
            bw_startCheckAlive = new BackgroundWorker();
            bw_startCheckAlive.WorkerSupportsCancellation = true;
            bw_startCheckAlive.WorkerReportsProgress = true;
            bw_startCheckAlive.DoWork += new DoWorkEventHandler(bw_startCheckAlive_DoWork);
            bw_startCheckAlive.ProgressChanged += new ProgressChangedEventHandler(bw_startCheckAlive_ProgressChanged);
            bw_startCheckAlive.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_startCheckAlive_RunWorkerCompleted);

            bw_startCheckAlive.RunWorkerAsync();

        }

        /// <summary>
        /// Cancels every per-module ping worker and waits until none is busy, then cancels the
        /// worker that started them; bw_checkAliveList is empty until StartCheckAlive has built it.
        /// </summary>
        private void StopCheckAliveBW()
        {
            bool isBWbusy = false;

            for (int i = 0; i < bw_checkAliveList.Count(); i++)
            {
                bw_checkAliveList[i].bw_check_alive.CancelAsync();
            }

            // Sleeps 2 s before every check, so the wait costs at least 2 s even when the list is
            // empty or every worker has already exited.
            do
            {
                isBWbusy = false;
                System.Threading.Thread.Sleep(2000);
                for (int i = 0; i < bw_checkAliveList.Count(); i++)
                {
                    isBWbusy |= bw_checkAliveList[i].bw_check_alive.IsBusy;
                }
            } while (isBWbusy);


            // If this worker is still blocked in ev_ConnectionReady.WaitOne, the loop below
            // returns only after that event is set. Once it is, StartCheckAlive sees the pending
            // cancellation and starts no ping workers.
            if (bw_startCheckAlive.IsBusy)
            {
                bw_startCheckAlive.CancelAsync();

                while (bw_startCheckAlive.IsBusy)
                {
                    System.Threading.Thread.Sleep(1000);
                };
            }
        }

        /// <summary>
        /// Restarts only the connect stage. Ping workers already running keep going.
        /// </summary>
        private void CustomCmd_ReConnect()
        {
            StopConnectBW();
            System.Threading.Thread.Sleep(1000);

            StartConnectBW();
            System.Threading.Thread.Sleep(300);

            // Setting ev_InitialReady lets the new connect worker pass its WaitOne even if
            // initialization has not yet signaled. If it already has, the call changes nothing.
            ev_InitialReady.Set();

        }

        /// <summary>
        /// The new bw_startCheckAlive re-reads the check-alive config in StartCheckAlive, so this
        /// command also applies changed ping settings.
        /// </summary>
        private void CustomCmd_ReCheckAlive()
        {
            StopCheckAliveBW();
            System.Threading.Thread.Sleep(1000);

            StartCheckAliveBW();
            System.Threading.Thread.Sleep(1000);

            // Setting ev_ConnectionReady lets the new StartCheckAlive go on without waiting for a
            // connect pass.
            ev_ConnectionReady.Set();
        }

        private void CustomCmd_ReConnectCheckAlive()
        {
            StopConnectBW();
            System.Threading.Thread.Sleep(300);

            StopCheckAliveBW();
            System.Threading.Thread.Sleep(300);

            StartConnectBW();
            System.Threading.Thread.Sleep(300);

            // Here StartCheckAlive runs on the command thread, not inside bw_startCheckAlive, so
            // it writes no SVC_STATUS_CHECK_ALIVE status. It blocks on ev_ConnectionReady until an
            // earlier connect pass or command has set it, and ev_InitialReady is set below only
            // after that wait returns.
            StartCheckAlive();
            System.Threading.Thread.Sleep(300);

            ev_InitialReady.Set();
        }

        /// <summary>
        /// Stops every ping worker. None runs again until a start or restart command calls
        /// StartCheckAlive.
        /// </summary>
        private void CustomCmd_StopCheckAlive()
        {
            StopCheckAliveBW();
        }

        private void CustomCmd_StartCheckAlive()
        {
            // Ping workers still running are stopped first, since StartCheckAlive replaces them.
            StopCheckAliveBW();

            // Runs on the command thread and blocks until ev_ConnectionReady is signaled. The Set
            // below follows StartCheckAlive, so it only affects waits that come later.
            StartCheckAlive();
            System.Threading.Thread.Sleep(300);

            ev_ConnectionReady.Set();
        }

        private void CustomCmd_SetPowerOffModuleDisable()
        {
            needPowerOffModule = false;
        }



        #endregion

        #region PowerOn.Socket

        private void GetSocketInfo()
        {
            // The list is cleared first so a repeated call does not duplicate entries.
            socketInfoList.Clear();

            try
            {

                // On an exception the list keeps whatever the profile call had added, which may be
                // nothing. With no sockets, the power stages have nothing to act on.
                MxDeviceProfile.GetTotalDeviceProfileInfo(_modelInfo, ref socketInfoList);

            }
            catch (Exception ex)
            {

                logger.LogEvent("GetSocketInfo Ex:");
                logger.LogEvent(ex.Message.ToString());
            }


        }

        private void InitSocket(SOCKET_INFO socket)
        {

        }

        /// <summary>
        /// A status of 1 powers the socket on and 0 powers it off. Any other status, or a method
        /// other than "M2B" or "PCIE", does nothing. Exceptions are logged, not rethrown, so
        /// callers cannot tell that the call failed.
        /// </summary>
        private void SetSocketPowerStatus(SOCKET_INFO socket, int status)
        {
            try
            {
                if (status == 1)
                {
                    if (socket.method == "M2B")
                    {
                        MxModulePowerCtrl.PowerOnNr(socket.m2b);
                    }
                    else if (socket.method == "PCIE")
                    {
                        MxModulePowerCtrl.PowerOnLte(socket.pcie);
                    }
                }
                else if (status == 0)
                {
                    if (socket.method == "M2B")
                    {
                        MxModulePowerCtrl.SetNrModuleOff(socket.m2b);
                    }
                    else if (socket.method == "PCIE")
                    {
                        MxModulePowerCtrl.DirectlyPowerOffLte(socket.pcie);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("SetSocketPower Ex - {0}", socket.method));
                logger.LogEvent(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Returns 1 as soon as a read gives 1. It returns 0 if any read gave 0 and none gave 1,
        /// and -1 if no read gave 0 or 1. For example, reads 0 then 1 return 1 after about 200 ms,
        /// while five reads of any other value return -1 after about 500 ms.
        /// </summary>
        private int CheckSocketModuleStatusPin(SOCKET_INFO socket)
        {
            int pinStatus = -1;
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    int Status = 0;
                    // For a method other than "M2B" or "PCIE", Status stays 0, so that socket
                    // reports 0.
                    if (socket.method == "M2B")
                    {
                        Status = MxModulePowerCtrl.GetNrModuleStatus(socket.m2b);
                    }
                    else if (socket.method == "PCIE")
                    {
                        Status = MxModulePowerCtrl.GetLteModuleStatus(socket.pcie);
                    }
                    System.Threading.Thread.Sleep(100);
                    if (Status == 1)
                        return 1;
                    else if (Status == 0)
                        pinStatus = 0;
                }
            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("CheckSocketModuleStatusPin Ex - {0}", socket.method));
                logger.LogEvent(ex.Message.ToString());
            }
            return pinStatus;
        }

        /// <summary>
        /// Re-enumerates the modem devices, then returns 1 if any modem sits on one of this
        /// socket's USB ports. It returns 0 if none does or if the enumeration throws.
        /// </summary>
        private int CheckModuleModemStatus(SOCKET_INFO socket)
        {
            int modemStatus = 0;
            try
            {
                SetupApiCtrl.GetModemDeviceList(ref setupDiModemList);

                // The USB port number parsed from each modem's location is compared with both
                // usb2_port and usb3_port, because a module can enumerate on either one.
                var _modemList = setupDiModemList.Where(modem => ModuleInformation.GetUsbPortInt(modem.location) == socket.usb2_port || ModuleInformation.GetUsbPortInt(modem.location) == socket.usb3_port);


                if (_modemList.Count() > 0)
                {
                    modemStatus = 1;
                }

            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("CheckModuleModemStatus Ex - {0}", socket.method));
                logger.LogEvent(ex.Message.ToString());
            }

            return modemStatus;
        }

        private int CheckModuleAtPortStatus(SOCKET_INFO socket)
        {
            int modemStatus = 0;


            try
            {


                // Uses the cached modem list from the last CheckModuleModemStatus call rather than
                // enumerating again.
                var _modemList = setupDiModemList.Where(modem => ModuleInformation.GetUsbPortInt(modem.location) == socket.usb2_port || ModuleInformation.GetUsbPortInt(modem.location) == socket.usb3_port);


                // Only the first matching modem's COM port is waited on.
                if (_modemList.Count() > 0)
                {

                    // Wait ATPort
                    MxModemControl.WaitAtPortReady(ModuleInformation.GetPortInt(_modemList.FirstOrDefault().portName));

                }


            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("CheckModuleModemStatus Ex - {0}", socket.method));
                logger.LogEvent(ex.Message.ToString());
            }

            return modemStatus;
        }

        private void PowerOnAllSocket()
        {

            // Each socket has its own try, so one socket's failure does not stop the rest. Sockets
            // are powered in list order.
            foreach (SOCKET_INFO socket in socketInfoList)
            {
                try
                {
                    if (socket.method == "M2B")
                    {
                        MxModulePowerCtrl.PowerOnNr(socket.m2b);
                    }
                    else if (socket.method == "PCIE")
                    {
                        MxModulePowerCtrl.PowerOnLte(socket.pcie);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent(string.Format("PowerOnAllSocket Method 1= {0}", socket.method));
                    logger.LogEvent(ex.Message.ToString());
                }
            }
        }

        private void SetSlotGpioOff()
        {

        }

        /// <summary>
        /// Only an exact 0 counts as off. Other values such as -1, exceptions, and an empty list
        /// all leave the result true.
        /// </summary>
        private bool CheckAllSocketPowerOnStatus()
        {
            bool sts = true;

            foreach (SOCKET_INFO socket in socketInfoList)
            {
                try
                {
                    if (socket.method == "M2B")
                    {
                        int m2b_sts = MxModulePowerCtrl.GetNrModuleStatus(socket.m2b);
                        if (m2b_sts == 0) sts = false;
                    }
                    else if (socket.method == "PCIE")
                    {
                        int pcie_sts = MxModulePowerCtrl.GetLteModuleStatus(socket.pcie);
                        if (pcie_sts == 0) sts = false;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent(string.Format("CheckAllSocketStatus Method 2= {0}", socket.method));
                    logger.LogEvent(ex.Message.ToString());
                }
            }

            return sts;
        }

        private void PowerOn()
        {
            // Powers on every socket again every 15 s, with no attempt limit, until no socket
            // reads 0.
            while (true)
            {
                PowerOnAllSocket();
                Thread.Sleep(15000);

                if (CheckAllSocketPowerOnStatus()) break;

            }


            // After a 10 s pause, polls the MBN cellular count every 2 s up to 60 times, about 120
            // s. It stops early when the count equals the number of powered-on modules, and
            // returns the same way whether or not they matched.
            Thread.Sleep(10000);

            int cnt = 0;
            int totalCellular = MxModulePowerCtrl.GetPoweredOnModuleCount(socketInfoList);
            while (cnt < 60)
            {
                Thread.Sleep(2000);

                int detected_cell_cnt = MxMbnControl.GetCellularCountByMbn();

                if (detected_cell_cnt == totalCellular)
                {
                    break;
                }

                cnt++;
            }
        }

        private void PowerOnSocket(SOCKET_INFO socket_info)
        {
            int sts = 0;
            int retry_cnt = 0;

            sts = CheckSocketModuleStatusPin(socket_info);
            sts = 0;
            // Makes at most five attempts. The loop also ends when the last modem check has
            // returned 1.
            while ((sts == 0) && (retry_cnt < 5))
            {
                // M2B readiness is judged by the status pin, PCIE readiness by a modem enumerating
                // on the socket's USB ports.
                if (socket_info.method == "M2B")
                    sts = CheckSocketModuleStatusPin(socket_info);
                else if (socket_info.method == "PCIE")
                    sts = CheckModuleModemStatus(socket_info);

                // A 1 means the module is already up. A -1, which only the pin check returns,
                // means no read gave 0 or 1. In both cases nothing more is done.
                if ((sts == 1) || (sts == -1))
                {
                    return;
                }
                else if ((sts == 0) && (retry_cnt == 0))
                {
                    MxModulePowerCtrl.InitialSocket(socket_info);
                }
                else
                {
                    SetSocketPowerStatus(socket_info, 0);
                }

                // After power-on it waits 20 s, then checks for the modem up to 10 times, 5 s
                // apart. One attempt takes about 70 s in the worst case, so five attempts take
                // about 350 s.
                SetSocketPowerStatus(socket_info, 1);
                System.Threading.Thread.Sleep(20000);
                sts = CheckSocketModuleStatusPin(socket_info);


                for (int i = 0; i < 10; i++)
                {
                    System.Threading.Thread.Sleep(5000);
                    sts = CheckModuleModemStatus(socket_info);
                    if (sts == 1) break;
                }




                retry_cnt++;
            }

        }

        /// <summary>
        /// Runs one worker per socket in parallel, starting them 300 ms apart. It returns only when
        /// all have finished, so the slowest socket sets the total time. With no sockets the poll
        /// loop runs once, about 2 s.
        /// </summary>
        private void PowerOnEachSocket()
        {
            logger.LogEvent(string.Format("[Power On Each Socket] ..."));

            int SocketCount = socketInfoList.Count;


            bw_powerOnSocketList = new BwPowerOnOffStruct[SocketCount];

            for (int i = 0; i < SocketCount; i++)
            {

                bw_powerOnSocketList[i].socket_info = socketInfoList[i];

                bw_powerOnSocketList[i].bw_power_action = new BackgroundWorker();
                bw_powerOnSocketList[i].bw_power_action.WorkerSupportsCancellation = true;
                bw_powerOnSocketList[i].bw_power_action.WorkerReportsProgress = true;
                bw_powerOnSocketList[i].bw_power_action.DoWork += new DoWorkEventHandler(bw_powerOnSocket_DoWork);
                bw_powerOnSocketList[i].bw_power_action.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_powerOnSocket_RunWorkerCompleted);

                System.Threading.Thread.Sleep(300);
                bw_powerOnSocketList[i].bw_power_action.RunWorkerAsync(bw_powerOnSocketList[i].socket_info);

            }

            bool isBWbusy = false;
            do
            {
                isBWbusy = false;
                System.Threading.Thread.Sleep(2000);
                // Checks every 2 s. The disposed workers stay in the array, so their IsBusy can
                // still be read.
                for (int i = 0; i < bw_powerOnSocketList.Count(); i++)
                {
                    isBWbusy |= bw_powerOnSocketList[i].bw_power_action.IsBusy;
                }

            } while (isBWbusy);

        }

        private void bw_powerOnSocket_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw;
            bw = sender as BackgroundWorker;

            // The argument is the SOCKET_INFO passed to RunWorkerAsync, so each worker handles
            // only its own socket.
            SOCKET_INFO socket_info = (SOCKET_INFO)e.Argument;

            PowerOnSocket(socket_info);
        }

        private void bw_powerOnSocket_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Detaches the handlers this class attached and disposes the worker. The same cleanup
            // pattern ends every worker in this class.
            var bw = sender as BackgroundWorker;
            bw.RunWorkerCompleted -= bw_powerOnSocket_RunWorkerCompleted;
            bw.DoWork -= bw_powerOnSocket_DoWork;
            bw.Dispose();
        }

        #endregion

        #region InitialModules

        private void bw_powerOnCellular_DoWork(object sender, DoWorkEventArgs e)
        {
            // Writes the POWERON status, blocks until every socket worker has finished, and then
            // releases initialization.
            WriteServiceStatus(SVC_STATUS.SVC_STATUS_POWERON);

            PowerOnEachSocket();

            ev_ModemReady.Set();
        }

        private void bw_powerOnCellular_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            bw.RunWorkerCompleted -= bw_powerOnCellular_RunWorkerCompleted;
            bw.DoWork -= bw_powerOnCellular_DoWork;
            bw.Dispose();
        }

        private void bw_initialCellular_DoWork(object sender, DoWorkEventArgs e)
        {

            // Starts only once power-on has set ev_ModemReady.
            ev_ModemReady.WaitOne();

            WriteServiceStatus(SVC_STATUS.SVC_STATUS_INITIAL_MODULE);

            moduleInfoList.Clear();

            

            // A fixed 15 s pause comes before the first module rescan.
            System.Threading.Thread.Sleep(15000);
            ModuleInformation.RescanModuleInfoList(ref moduleInfoList);

            
            MxCellConfig.ReadCellConnectProfileInfoList(ref connectProfileList);

            // totalCellCount comes from this first rescan, before the modules are configured.
            totalCellCount = moduleInfoList.Count;



            // One try wraps the whole loop, so an exception while configuring one module skips
            // every module after it.
            try
            {
                foreach (ModuleInfo moduleInfo in moduleInfoList)
                {
                    // Profiles are matched by cellName. FirstOrDefault yields the default value
                    // when a module has no profile.
                    var linqConnectProfile = connectProfileList.Where(profile => profile.cellName == moduleInfo.cellName);
                    ConnectProfile connectProfile = linqConnectProfile.FirstOrDefault();


                    MxModuleControl.InitialModuleConfig(moduleInfo, connectProfile);
                }

            }
            catch (Exception ex)
            {
                logger.LogEvent(string.Format("InitialModuleConfig Ex:"));
                logger.LogEvent(ex.Message.ToString());
            }



            System.Threading.Thread.Sleep(3000);


            // After a 3 s pause, polls the MBN cellular count every 2 s up to 60 times, about 120
            // s. It ends early when the count equals totalCellCount, and initialization goes on
            // either way.
            int retry_cnt = 0;
            while (retry_cnt < 60)
            {
                Thread.Sleep(2000);
                int detected_cell_cnt = MxMbnControl.GetCellularCountByMbn();

                if (detected_cell_cnt == totalCellCount)
                {
                    break;
                }

                retry_cnt++;
            }

            // A second rescan picks up the module list as it stands after configuration and the
            // wait.
            ModuleInformation.RescanModuleInfoList(ref moduleInfoList);

            cellInfoList.Clear();


            for (int i = 0; i < socketInfoList.Count; i++)
            {
                // For each socket, takes the first module whose usbPort equals either of the
                // socket's USB ports.
                var linqModuleInfo = moduleInfoList.Where(module => module.usbPort == socketInfoList[i].usb2_port || module.usbPort == socketInfoList[i].usb3_port);

                ModuleInfo moduleInfo;
                if (linqModuleInfo.Count() > 0)
                {
                    moduleInfo = linqModuleInfo.FirstOrDefault();
                }
                else
                {
                    moduleInfo = new ModuleInfo();
                    // A socket with no module found gets an empty ModuleInfo whose cellName is the
                    // literal text "null".
                    moduleInfo.cellName = "null";
                }

                CellSocketInfo _cellSocketInfo = new CellSocketInfo(moduleInfo, socketInfoList[i]);
                cellInfoList.Add(_cellSocketInfo);

            }

            // Connect is released only after cellInfoList has been rebuilt.
            ev_InitialReady.Set();
        }

        private void bw_initialCellular_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            bw.RunWorkerCompleted -= bw_initialCellular_RunWorkerCompleted;
            bw.DoWork -= bw_initialCellular_DoWork;
            bw.Dispose();
        }
        #endregion


        #region Connect
        public void SvcConnectMsgCallBack(string msg)
        {

        }
        /// <summary>
        /// Starts the network on every module in moduleInfoList with its saved profile; a failure
        /// on one module is logged and the rest still run, and a cancelled worker starts no more.
        /// </summary>
        private void bw_connect_DoWork(object sender, DoWorkEventArgs e)
        {
            // Waits until initialization, or a restart command, sets ev_InitialReady.
            ev_InitialReady.WaitOne();

            WriteServiceStatus(SVC_STATUS.SVC_STATUS_CONNECT);

            // One delegate instance is shared by every StartNetwork call in this pass.
            MxModemControl.StatusCallBack LaunchCellConnectMsgCallBack = new MxModemControl.StatusCallBack(SvcConnectMsgCallBack);

            foreach (ModuleInfo module in moduleInfoList)
            {
                // Cancellation is checked only before each module, so a StartNetwork call already
                // under way runs to its end.
                if ((sender as BackgroundWorker).CancellationPending)
                {
                    break;
                }
                var linqConnectProfile = connectProfileList.Where(profile => profile.cellName == module.cellName);
                
                
                
                // Gets the default value when no profile has this module's cellName.
                ConnectProfile connectProfile = linqConnectProfile.FirstOrDefault();

                try
                {
                    MxModemControl.StartNetwork(module, connectProfile, LaunchCellConnectMsgCallBack);
                }
                catch (Exception ex)
                {
                    logger.LogEvent(string.Format("[Connect BW] Start Network - {0}   Ex:", module.cellName));
                    logger.LogEvent(ex.Message.ToString());
                }

            }



            // Signals check-alive after every module has had one StartNetwork call, or the worker
            // was cancelled, whether or not the connection succeeded.
            ev_ConnectionReady.Set();
        }

        private void bw_connect_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
   
        }

        private void bw_connect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            bw.ProgressChanged -= bw_connect_ProgressChanged;
            bw.RunWorkerCompleted -= bw_connect_RunWorkerCompleted;
            bw.DoWork -= bw_connect_DoWork;
            bw.Dispose();
        }

        #endregion

        #region Check Alive

        private void StartCheckAlive()
        {

            // The config is re-read before the wait, and every ping worker started below uses
            // these values.
            checkAliveConfig = new CheckAliveConfig();
            MxCellConfig.ReadCheckAliveConfig(ref checkAliveConfig);

            // Blocks until a connect pass or a command sets ev_ConnectionReady.
            ev_ConnectionReady.WaitOne();

            // A check-alive worker cancelled while it waited starts no ping workers.
            if (bw_startCheckAlive.IsBusy && bw_startCheckAlive.CancellationPending)
            {
                return;
            }

            int timeoutMs = 1000 * checkAliveConfig.pingTimeout;

            int moduleCount = moduleInfoList.Count;
            // The array is replaced here, so ping workers from an earlier call must already be
            // stopped. StopCheckAliveBW only sees the current array.
            bw_checkAliveList = new BwCheckAliveStruct[moduleCount];

            for (int i = 0; i < moduleCount; i++ )
            {
                // Each worker pings through the module's cellName. ProgressChanged later uses the
                // same name to find the module again.
                bw_checkAliveList[i].cell_interface = moduleInfoList[i].cellName;

                bw_checkAliveList[i].bw_check_alive = new BackgroundWorker();
                bw_checkAliveList[i].bw_check_alive.WorkerSupportsCancellation = true;
                bw_checkAliveList[i].bw_check_alive.WorkerReportsProgress = true;
                bw_checkAliveList[i].bw_check_alive.DoWork += new DoWorkEventHandler(bw_checkAlive_DoWork);
                bw_checkAliveList[i].bw_check_alive.ProgressChanged += new ProgressChangedEventHandler(bw_checkAlive_ProgressChanged);
                bw_checkAliveList[i].bw_check_alive.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_checkAlive_RunWorkerCompleted);

                // Workers start 300 ms apart, so with four modules the last one starts about 1.2 s
                // after the first.
                System.Threading.Thread.Sleep(300);
                bw_checkAliveList[i].bw_check_alive.RunWorkerAsync(bw_checkAliveList[i].cell_interface);
            }



        }

        /// <summary>
        /// Pings once, and if that fails, retries until retry attempts in all have been made,
        /// sleeping 1 s after each failure. A retry of 0 still makes one attempt. For example,
        /// retry 3 with a 2 s timeout makes at most three pings, about 9 s if each one waits its
        /// full timeout.
        /// </summary>
        private bool CheckAliveByRetry(string modemInterface, string destination, int ping_timeout, int retry)
        {
            int timeoutMs = 1000 * ping_timeout;

            int retry_cnt = 1;
            do
            {
                bool network_sts = MxNetworkControl.GetInterfaceNetConnectionStatusByPing(modemInterface, destination, timeoutMs);

                if (network_sts == true)
                {
                    return true;
                }

                System.Threading.Thread.Sleep(1000);

                retry_cnt++;

            } while (retry_cnt <= retry);

            return false;
        }

        private void bw_checkAlive_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw;
            bw = sender as BackgroundWorker;

            int sleep_cnt = 0;
            // The worker sleeps in 10 s steps, so it notices cancellation within about 10 s, or
            // after a check that is already running.
            int cycle = 10;

            string modemInterface = (string)e.Argument;
            bool network_pre_status = false;

            // This first check sets the starting status, so a link already down at start is not
            // reported as a change.
            bool network_status = CheckAliveByRetry(modemInterface, checkAliveConfig.targetHost, checkAliveConfig.pingTimeout, checkAliveConfig.retryThreshold);

            while (!bw.CancellationPending)
            {

                // checkInterval is divided by 10 with integer division. With 60, six 10 s sleeps
                // pass before each check; with 25, two sleeps (20 s); with any value below 10,
                // checks run back to back.
                if (sleep_cnt < (checkAliveConfig.checkInterval / cycle))
                {
                    System.Threading.Thread.Sleep(1000 * cycle);
                    sleep_cnt++;
                }
                else
                {
                    // Only a change from reachable to unreachable is reported, with progress 0 and
                    // the interface name as user state.
                    network_pre_status = network_status;
                    network_status = CheckAliveByRetry(modemInterface, checkAliveConfig.targetHost, checkAliveConfig.pingTimeout, checkAliveConfig.retryThreshold);

                    //1-->0
                    if (network_pre_status == true && network_status == false)
                    {
                        bw.ReportProgress(0, modemInterface);
                    }
                    //0-->1
                    if (network_pre_status == false && network_status == true)
                    {

                    }
                    sleep_cnt = 0;
                }

                if (bw.CancellationPending)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs when a module's ping goes from success to failure. It finds that module by cellName
        /// and records its diagnosis log, and FirstOrDefault yields the default value if no module
        /// has that name.
        /// </summary>
        private void bw_checkAlive_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            int percentage = e.ProgressPercentage;
            string cell_interface = e.UserState as string;

            var linqModuleInfo = moduleInfoList.Where(module_info => module_info.cellName == cell_interface);
            ModuleInfo moduleInfo = linqModuleInfo.FirstOrDefault();

            MxModemControl.RecordCellDiagnosisLog(moduleInfo);
        }

        private void bw_checkAlive_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            bw.RunWorkerCompleted -= bw_checkAlive_RunWorkerCompleted;
            bw.DoWork -= bw_checkAlive_DoWork;
            bw.Dispose();
        }
        


        /// <summary>
        /// The CHECK_ALIVE status is written after StartCheckAlive returns, which is after the ping
        /// workers have started or after the cancellation return.
        /// </summary>
        private void bw_startCheckAlive_DoWork(object sender, DoWorkEventArgs e)
        {
            StartCheckAlive();
            WriteServiceStatus(SVC_STATUS.SVC_STATUS_CHECK_ALIVE);
        }
        private void bw_startCheckAlive_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        private void bw_startCheckAlive_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            bw.ProgressChanged -= bw_startCheckAlive_ProgressChanged;
            bw.RunWorkerCompleted -= bw_startCheckAlive_RunWorkerCompleted;
            bw.DoWork -= bw_startCheckAlive_DoWork;
            bw.Dispose();
        }

        #endregion

        #region PowerOff

        private void PowerOff()
        {
            // Connect and check-alive workers are cancelled first so no ping or connect call runs
            // against a module while it is being powered down.
            // A second pass (OnStop after OnShutdown) waits for a worker still busy from the first.
            if (!bw_cancelAllBw.IsBusy)
                bw_cancelAllBw.RunWorkerAsync();
            // PowerOff does not wait for bw_cancelAllBw to finish. After 300 ms it moves on to the
            // power-off worker.
            System.Threading.Thread.Sleep(300);

            // If the power-off worker is already busy, this call only joins the wait below.
            if (!bw_powerOffCellular.IsBusy)
                bw_powerOffCellular.RunWorkerAsync();
            {
                int retry = 0;
                // While the worker runs, this asks the service control manager for 2 s more each
                // second. After 76 one-second rounds (retry > 75), PowerOff returns even though
                // the worker may still be running.
                while (bw_powerOffCellular.IsBusy)
                {
                    try
                    {

                        // Exceptions from RequestAdditionalTime are logged, and the wait goes on.
                        RequestAdditionalTime(2000);
                    }
                    catch (Exception ex)
                    {
                        logger.LogEvent(string.Format("[PowerOff] Request Additional Time Ex:"));
                        logger.LogEvent(ex.Message.ToString());
                    }

                    System.Threading.Thread.Sleep(1000);

                    retry++;
                    if (retry > 75)
                    {
                        return;
                    }
                }

            }
        }



        /// <summary>
        /// Sends the off command for each socket by its method, with 200 ms after each one. Each
        /// socket has its own try, so one exception does not stop the rest.
        /// </summary>
        private void PowerOffAllModules()
        {

            int socketCount = socketInfoList.Count;

            int index = 0;
            while (index < socketCount)
            {
                try
                {
                    int fp_sts = -1;
                    if (socketInfoList[index].method == "M2B")
                    {
                        fp_sts = MxModulePowerCtrl.SetNrModuleOff(socketInfoList[index].m2b);
                        System.Threading.Thread.Sleep(200);
                    }
                    else if (socketInfoList[index].method == "PCIE")
                    {
                        fp_sts = MxModulePowerCtrl.DirectlyPowerOffLte(socketInfoList[index].pcie);
                        System.Threading.Thread.Sleep(200);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent(string.Format("PowerOffModules...index={0}", index));
                    logger.LogEvent(ex.Message.ToString());
                }

                index++;
            }


        }

        /// <summary>
        /// For any socket whose status still reads 1, whether M2B or PCIE, sends power-on and then
        /// power-off again, 200 ms apart. Sockets reading any other value are left alone.
        /// </summary>
        private void RePowerOffAllNrModules()
        {
            int socketCount = socketInfoList.Count;

            int index = 0;
            while (index < socketCount)
            {
                try
                {
                    int fp_sts = -1;
                    if (socketInfoList[index].method == "M2B")
                    {
                        int nr_sts = MxModulePowerCtrl.GetNrModuleStatus(socketInfoList[index].m2b);
                        if (nr_sts == 1)
                        {
                            fp_sts = MxModulePowerCtrl.PowerOnNr(socketInfoList[index].m2b);
                            System.Threading.Thread.Sleep(200);
                            fp_sts = MxModulePowerCtrl.SetNrModuleOff(socketInfoList[index].m2b);
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                    else if (socketInfoList[index].method == "PCIE")
                    {
                        int pcie_sts = MxModulePowerCtrl.GetLteModuleStatus(socketInfoList[index].pcie);
                        if (pcie_sts == 1)
                        {
                            fp_sts = MxModulePowerCtrl.PowerOnLte(socketInfoList[index].pcie);
                            System.Threading.Thread.Sleep(200);
                            fp_sts = MxModulePowerCtrl.DirectlyPowerOffLte(socketInfoList[index].pcie);
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent(string.Format("PowerOffModules...index={0}", index));
                    logger.LogEvent(ex.Message.ToString());
                }

                index++;
            }
        }

        /// <summary>
        /// Cuts slot power for M2B sockets only. PCIE sockets are untouched.
        /// </summary>
        private void PowerOffAllM2bSlot()
        {
            int socketCount = socketInfoList.Count;

            int index = 0;
            while (index < socketCount)
            {
                try
                {
                    int fp_sts = -1;
                    if (socketInfoList[index].method == "M2B")
                    {
                        fp_sts = MxModulePowerCtrl.SetNrSlotPowerOff(socketInfoList[index].m2b);
                        System.Threading.Thread.Sleep(200);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent(string.Format("PowerOffM2bSlot...index={0}", index));
                    logger.LogEvent(ex.Message.ToString());
                }

                index++;
            }
        }

        /// <summary>
        /// Returns true unless some M2B socket reads exactly 1. PCIE sockets are not checked. It
        /// waits 100 ms before each socket, so four sockets take at least 0.4 s.
        /// </summary>
        private bool CheckAllNrModulePowerOffStatus()
        {
            bool sts = true;

            int socketCount = socketInfoList.Count;

            int index = 0;
            while (index < socketCount)
            {
                try
                {
                    System.Threading.Thread.Sleep(100);
                    if (socketInfoList[index].method == "M2B")
                    {
                        int nr_sts = MxModulePowerCtrl.GetNrModuleStatus(socketInfoList[index].m2b);
                        if (nr_sts == 1) sts = false;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent(string.Format("GetNrModuleStatus {0} Ex:", index));
                    logger.LogEvent(ex.Message.ToString());
                }

                index++;
            }

            return sts;
        }

        private void PowerOffAndCheckAllCell()
        {

            int socketCount = socketInfoList.Count;


            int retryCnt = 0;
            bool retryPowerOff = true;
            do
            {
                retryPowerOff = true;

                // The first pass powers everything off. Later passes only cycle the modules that
                // still read on.
                if (retryCnt == 0)
                {
                    PowerOffAllModules();
                }
                else
                {
                    RePowerOffAllNrModules();
                }


                // Each pass waits 5 s, then checks up to 15 times, 3 s apart, about 45 s.
                System.Threading.Thread.Sleep(5000);

                int retryBitWaitStatus = 0;
                while (retryBitWaitStatus < 15)
                {
                    if (CheckAllNrModulePowerOffStatus())
                    {
                        // false here ends the outer loop because every NR module reads off.
                        retryPowerOff = false;
                        break;
                    }
                    System.Threading.Thread.Sleep(3000);
                    retryBitWaitStatus++;
                }


                retryCnt++;
                // After the third pass the loop ends even if an NR module still reads on.
                if (retryCnt == 3)
                {
                    break;
                }

            } while (retryPowerOff);


            // M2B slot power is cut whatever the result of the passes above.
            PowerOffAllM2bSlot();
        }



        /// <summary>
        /// For a method other than "PCIE" or "M2B", nothing is done.
        /// </summary>
        private void SetSlotPowerOff(SOCKET_INFO socket_info)
        {

            if (socket_info.method == "PCIE")
            {
                MxModulePowerCtrl.SetLteSlotPowerOff(socket_info.pcie);
            }
            else if (socket_info.method == "M2B")
            {
                MxModulePowerCtrl.SetNrSlotPowerOff(socket_info.m2b);
            }
        }

        private void PowerOffSocket(SOCKET_INFO socket_info)
        {

            // The path taken depends on the pin reading. On -1 the socket is initialized; on 0, a
            // PCIE socket is powered off directly and an M2B socket is initialized; on 1, the
            // module is shut down and the slot cut.
            int sts = CheckSocketModuleStatusPin(socket_info);

            if (sts == -1)
            {
                MxModulePowerCtrl.InitialSocket(socket_info);
            }
            else if (sts == 0)
            {
                if (socket_info.method == "PCIE")
                {
                    MxModulePowerCtrl.DirectlyPowerOffLte(socket_info.pcie);
                }
                else if (socket_info.method == "M2B")
                {
                    MxModulePowerCtrl.InitialSocket(socket_info);
                }
            }
            else if (sts == 1)
            {
                // Matches on usb3_port or usb2_port. If initialization never filled
                // moduleInfoList, this is the default value.
                var linqModuleInfo = moduleInfoList.Where(module_info => module_info.usbPort == socket_info.usb3_port || module_info.usbPort == socket_info.usb2_port);
                ModuleInfo moduleInfo = linqModuleInfo.FirstOrDefault();

                int retry = 0;
                // The pin is polled every 1 s for PCIE and every 3 s for M2B.
                int slotRetryDelay = 1;

                if (socket_info.method == "M2B")
                {
                    slotRetryDelay = 3;
                }

                // Each attempt disables the wireless, sends the module shutdown, and for M2B also
                // turns the module off and waits 5 s, then polls the pin up to 15 times. For M2B
                // one attempt can take about 58 s, so three attempts take about 174 s, longer than
                // PowerOff's 76 s wait.
                do
                {
                    MxModulePowerCtrl.SetSocketWirelessDisable(socket_info);
                    MxModuleControl.SetModuleShutdown(moduleInfo);
                    System.Threading.Thread.Sleep(100);

                    if (socket_info.method == "M2B")
                    {
                        MxModulePowerCtrl.SetNrModuleOff(socket_info.m2b);
                        System.Threading.Thread.Sleep(5000);
                    }

                    sts = CheckSocketModuleStatusPin(socket_info);

                    int retryBitWaitStatus = 0;
                    while (retryBitWaitStatus < 15)
                    {
                        System.Threading.Thread.Sleep(slotRetryDelay * 1000);

                        sts = CheckSocketModuleStatusPin(socket_info);
                        if (sts == 0)
                        {
                            break;
                        }
                        retryBitWaitStatus++;
                    }

                    retry++;
                    if (retry == 3)
                    {
                        break;
                    }

                } while (sts == 1);

                // Slot power is cut after the loop whether or not the pin reached 0.
                SetSlotPowerOff(socket_info);
            }
        }

        /// <summary>
        /// Works like PowerOffSocket for an M2B socket, except that a 0 reading also initializes
        /// the socket and the pin is always polled every 3 s.
        /// </summary>
        private void PowerOffM2bSocket(SOCKET_INFO socket_info)
        {
            int sts = CheckSocketModuleStatusPin(socket_info);

            if (sts == -1)
            {
                MxModulePowerCtrl.InitialSocket(socket_info);
            }
            else if (sts == 0)
            {

                MxModulePowerCtrl.InitialSocket(socket_info);
                
            }
            else if (sts == 1)
            {
                var linqModuleInfo = moduleInfoList.Where(module_info => module_info.usbPort == socket_info.usb3_port || module_info.usbPort == socket_info.usb2_port);
                ModuleInfo moduleInfo = linqModuleInfo.FirstOrDefault();

                int retry = 0;

                do
                {
                    MxModulePowerCtrl.SetSocketWirelessDisable(socket_info);
                    MxModuleControl.SetModuleShutdown(moduleInfo);
                    System.Threading.Thread.Sleep(100);

                    MxModulePowerCtrl.SetNrModuleOff(socket_info.m2b);
                    System.Threading.Thread.Sleep(5000);

                    int retryBitWaitStatus = 0;
                    while (retryBitWaitStatus < 15)
                    {
                        System.Threading.Thread.Sleep(3000);

                        sts = CheckSocketModuleStatusPin(socket_info);
                        if (sts == 0)
                        {
                            break;
                        }
                        retryBitWaitStatus++;
                    }

                    retry++;
                    if (retry == 3)
                    {
                        break;
                    }

                } while (sts == 1);


                MxModulePowerCtrl.SetNrSlotPowerOff(socket_info.m2b);
            }
        }

        /// <summary>
        /// Works like PowerOffSocket, except that it matches the module on usb2_port only, skips
        /// the module-off step, polls every 1 s, and ends by cutting LTE slot power.
        /// </summary>
        private void PowerOffPcieSocket(SOCKET_INFO socket_info)
        {
            int sts = CheckSocketModuleStatusPin(socket_info);

            if (sts == -1)
            {
                MxModulePowerCtrl.InitialSocket(socket_info);
            }
            else if (sts == 0)
            {
                if (socket_info.method == "PCIE")
                {
                    MxModulePowerCtrl.DirectlyPowerOffLte(socket_info.pcie);
                }
                else if (socket_info.method == "M2B")
                {
                    MxModulePowerCtrl.InitialSocket(socket_info);
                }
            }
            else if (sts == 1)
            {
                var linqModuleInfo = moduleInfoList.Where(module_info => module_info.usbPort == socket_info.usb2_port);
                ModuleInfo moduleInfo = linqModuleInfo.FirstOrDefault();

                int retry = 0;

                do
                {
                    MxModulePowerCtrl.SetSocketWirelessDisable(socket_info);
                    MxModuleControl.SetModuleShutdown(moduleInfo);
                    System.Threading.Thread.Sleep(100);

                    sts = CheckSocketModuleStatusPin(socket_info);

                    int retryBitWaitStatus = 0;
                    while (retryBitWaitStatus < 15)
                    {
                        System.Threading.Thread.Sleep(1000);

                        sts = CheckSocketModuleStatusPin(socket_info);
                        if (sts == 0)
                        {
                            break;
                        }
                        retryBitWaitStatus++;
                    }

                    retry++;
                    if (retry == 3)
                    {
                        break;
                    }

                } while (sts == 1);

                MxModulePowerCtrl.SetLteSlotPowerOff(socket_info.pcie);
            }
        }

        /// <summary>
        /// Runs one worker per socket in parallel, 300 ms apart, and polls every 2 s until none is
        /// busy. PowerOff stops waiting on this after about 76 s.
        /// </summary>
        private void PowerOffEachSocket()
        {
            int SocketCount = socketInfoList.Count;


            bw_powerOffSocketList = new BwPowerOnOffStruct[SocketCount];

            for (int i = 0; i < SocketCount; i++)
            {

                bw_powerOffSocketList[i].socket_info = socketInfoList[i];

                bw_powerOffSocketList[i].bw_power_action = new BackgroundWorker();
                bw_powerOffSocketList[i].bw_power_action.WorkerSupportsCancellation = true;
                bw_powerOffSocketList[i].bw_power_action.WorkerReportsProgress = true;
                bw_powerOffSocketList[i].bw_power_action.DoWork += new DoWorkEventHandler(bw_powerOffSocket_DoWork);
                bw_powerOffSocketList[i].bw_power_action.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_powerOffSocket_RunWorkerCompleted);

                System.Threading.Thread.Sleep(300);
                bw_powerOffSocketList[i].bw_power_action.RunWorkerAsync(bw_powerOffSocketList[i].socket_info);

            }

            bool isBWbusy = false;
            do
            {
                isBWbusy = false;
                System.Threading.Thread.Sleep(2000);
                for (int i = 0; i < bw_powerOffSocketList.Count(); i++)
                {
                    isBWbusy |= bw_powerOffSocketList[i].bw_power_action.IsBusy;
                }

            } while (isBWbusy);

        }

        private void bw_powerOffSocket_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw;
            bw = sender as BackgroundWorker;

            // Each worker receives its own socket as the argument passed to RunWorkerAsync.
            SOCKET_INFO socket_info = (SOCKET_INFO)e.Argument;

            PowerOffSocket(socket_info);
        }

        private void bw_powerOffSocket_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            bw.RunWorkerCompleted -= bw_powerOffSocket_RunWorkerCompleted;
            bw.DoWork -= bw_powerOffSocket_DoWork;
            bw.Dispose();
        }

        #endregion
        private void bw_powerOffCellular_DoWork(object sender, DoWorkEventArgs e)
        {
            // The POWEROFF status is written whether or not the modules are actually powered off.
            WriteServiceStatus(SVC_STATUS.SVC_STATUS_POWEROFF);

            if (needPowerOffModule)
            {
                PowerOffEachSocket();
            }
            
        }

        private void bw_powerOffCellular_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Once these handlers are removed, a later RunWorkerAsync on this worker, such as a
            // second PowerOff, has no DoWork handler and does no work.
            var bw = sender as BackgroundWorker;
            bw.RunWorkerCompleted -= bw_powerOffCellular_RunWorkerCompleted;
            bw.DoWork -= bw_powerOffCellular_DoWork;
            bw.Dispose();
        }

        /// <summary>
        /// Connect is stopped before check-alive. Both waits run on this worker instead of on the
        /// thread that called PowerOff.
        /// </summary>
        private void bw_cancelAllBw_DoWork(object sender, DoWorkEventArgs e)
        {
            StopConnectBW();
            StopCheckAliveBW();
        }

        private void bw_cancelAllBw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            bw.RunWorkerCompleted -= bw_cancelAllBw_RunWorkerCompleted;
            bw.DoWork -= bw_cancelAllBw_DoWork;
            bw.Dispose();
        }

        /// <summary>
        /// Logs each entry's socket method, USB2 port and cell name. Sockets with no module log the
        /// name "null".
        /// </summary>
        void PrintCellSocketInfoList(List<CellSocketInfo> _cellSocketInfoList)
        {
            logger.LogEvent(string.Format("------------------- [PrintCellSocketInfoList] -------------------"));
            foreach (CellSocketInfo _cellSocketInfo in _cellSocketInfoList)
            {
                logger.LogEvent(string.Format("Socket = {0}, Usb = {1}, Name = {2}", _cellSocketInfo.socketInfo.method, _cellSocketInfo.socketInfo.usb2_port, _cellSocketInfo.moduleInfo.cellName));
            }
        }

        /// <summary>
        /// Disposes the designer container, if there is one, before the base class's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
            // 
            // MxCellAsstService
            // 
            this.ServiceName = "MxCellAsstService";

        }

        #endregion
    }
}
