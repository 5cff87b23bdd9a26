/*
 * Runs a Windows service that reads the wireless state of each slot and passes it, slot by slot,
 * to LEDBehaviorLib.DisplayLedTask. OnStart waits for another service to be running, loads the
 * slot list, turns all LEDs off and takes a first wireless reading before starting three
 * BackgroundWorkers. One worker refreshes the shared slot wireless list about every 30 seconds.
 * Another starts one display task per slot each cycle and cancels them after 10 seconds. The third
 * restarts either of the other two if its DoWork has returned. Every access to moduleInfo and the
 * two lists goes through thisLock, and OnStop cancels the workers, turns the LEDs off and waits
 * for all three workers to finish before disposing them.
 */
using MxDeviceMgmtLib;
using MxWirelessSignalLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace WirelessSignalDisplaySvc
{
    public class WirelessSignalDisplaySvc : ServiceBase
    {
        /// <summary>
        /// GetWirelessInfo clears this list and passes it by ref to be refilled, so readers must
        /// hold thisLock and copy out what they need.
        /// </summary>
        List<SlotWirelessInfo> slotWirelessInfoList;
        /// <summary>
        /// Slot configuration, loaded once in OnStart; it is the input to each wireless refresh and
        /// the set of LEDs turned off at start and stop.
        /// </summary>
        List<SLOT_ENTRY> slotInfoList;
        WirelessInfo moduleInfo;
        Logger logger = new Logger();
        BackgroundWorker bw_main;
        BackgroundWorker bw_getWirelessInfo;
        BackgroundWorker bw_ledAction;
        /// <summary>
        /// Serializes the service thread and the three worker threads over moduleInfo, slotInfoList
        /// and slotWirelessInfoList.
        /// </summary>
        readonly object thisLock = new object();
        /// <summary>
        /// Delays are in seconds and are multiplied by 1000 at each Sleep call.
        /// </summary>
        int mainDelay = 15;           // 15 sec
        /// <summary>
        /// The wireless worker refreshes only on every third pass, so the effective refresh period
        /// is 3 × 10 = 30 seconds.
        /// </summary>
        int getWirelessInfoDelay = 10; // 10 sec
        int ledActionDelay = 10;        // 10 sec
        private IContainer components = null;

        public WirelessSignalDisplaySvc()
        {
            InitializeComponent();

            // Main
            bw_main = new BackgroundWorker();
            // OnStop calls CancelAsync on every worker, which throws InvalidOperationException
            // unless cancellation support is enabled.
            bw_main.WorkerSupportsCancellation = true;
            bw_main.WorkerReportsProgress = true;
            bw_main.DoWork += new DoWorkEventHandler(bw_Main_DoWork);

            // Update Wireless Info
            bw_getWirelessInfo = new BackgroundWorker();
            bw_getWirelessInfo.WorkerSupportsCancellation = true;
            bw_getWirelessInfo.WorkerReportsProgress = true;
            bw_getWirelessInfo.DoWork += new DoWorkEventHandler(bw_GetWirelessInfo_DoWork);
            bw_getWirelessInfo.ProgressChanged += new ProgressChangedEventHandler(bw_GetWirelessInfo_ProgressChanged);
            bw_getWirelessInfo.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_GetWirelessInfo_RunWorkerCompleted);

            // LED Action
            bw_ledAction = new BackgroundWorker();
            bw_ledAction.WorkerSupportsCancellation = true;
            bw_ledAction.WorkerReportsProgress = true;
            bw_ledAction.DoWork += new DoWorkEventHandler(bw_LedAction_DoWork);
            bw_ledAction.ProgressChanged += new ProgressChangedEventHandler(bw_LedAction_ProgressChanged);
            bw_ledAction.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_LedAction_RunWorkerCompleted);

            // The lists exist before OnStart so that GetSlotInfoList can fill slotInfoList by ref
            // and OnStop can use it even if no reading has happened yet.
            moduleInfo = new WirelessInfo();
            slotInfoList = new List<SLOT_ENTRY>();
            slotWirelessInfoList = new List<SlotWirelessInfo>();
        }

        protected override void OnStart(string[] args)
        {
            // set led off after Tca9535InitialService finish
            using (ServiceController service_1 = new ServiceController("Tca9535InitialService"))
            {
                // Polls once a second; Refresh is needed because ServiceController caches Status,
                // and without it the loop would keep seeing the first value it read.
                while (service_1.Status != ServiceControllerStatus.Running)
                {
                    System.Threading.Thread.Sleep(1000);
                    service_1.Refresh();
                }
            }

            // LEDs are turned off before any worker starts, so no display task can be running at
            // this point.
            lock(thisLock)
            {
                // get inteface settings
                moduleInfo.GetSlotInfoList(ref slotInfoList);
                // show all led off
                LEDBehaviorLib.SetAllLedStatusOff(slotInfoList);
            }

            // The first reading is taken synchronously because the wireless worker refreshes only
            // on its third pass, about 20 seconds after it starts; without this call the first LED
            // cycles would see an empty list.
            GetWirelessInfo();

            // Starting bw_ledAction first
            bw_ledAction.RunWorkerAsync();

            // The one-second gaps stagger the worker starts, with the LED worker first so it picks
            // up the reading just taken.
            Thread.Sleep(1000);

            // Starting bw_getWirelessInfo
            bw_getWirelessInfo.RunWorkerAsync();

            // Starting bw_main
            Thread.Sleep(1000);
            // Started last, so its first check normally finds both other workers busy and restarts
            // neither.
            bw_main.RunWorkerAsync();
        }

        protected override void OnStop()
        {
            // Cancel the background worker                
            bw_ledAction.CancelAsync();
            // CancelAsync only sets CancellationPending; each DoWork loop notices it at its next
            // check, which can be up to a full sleep or LED cycle later.
            bw_getWirelessInfo.CancelAsync();
            bw_main.CancelAsync();

            // set led off before service close
            lock (thisLock)
            {
                // show all led off
                LEDBehaviorLib.SetAllLedStatusOff(slotInfoList);
            }

            // Polls every 2 seconds until all three DoWork handlers have returned, so the workers
            // are not disposed while running; for example, bw_main can take up to its 15-second
            // sleep to notice cancellation.
            while ((bw_ledAction.IsBusy ||
                     bw_getWirelessInfo.IsBusy ||
                       bw_main.IsBusy) == true)
            {
                Thread.Sleep(2000);
            }

            bw_ledAction.Dispose();
            bw_getWirelessInfo.Dispose();
            bw_main.Dispose();
        }

        /// <summary>
        /// Clear and refill happen under one lock, so no other thread can see a half-built list; if
        /// the library call throws, the exception is logged and the list keeps whatever was added
        /// before the throw, possibly nothing.
        /// </summary>
        private void GetWirelessInfo()
        {
            lock (thisLock)
            {
                try
                {
                    // clear list and get again
                    slotWirelessInfoList.Clear();
                    moduleInfo.GetSlotWirelessInfoList(slotInfoList, ref slotWirelessInfoList);
                }
                catch (Exception eX)
                {
                    logger.LogEvent(string.Format("xxxx [Exception] Get Wireless Info Exception: "));
                    logger.LogEvent(eX.ToString());
                }
            }
        }

        #region BW bg_Main
        /// <summary>
        /// Supervisor loop: every 15 seconds it starts any worker whose IsBusy is false, meaning
        /// its DoWork has returned; cancellation is noticed only once per pass.
        /// </summary>
        private void bw_Main_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            while (worker.CancellationPending == false)
            {
                if (bw_ledAction.IsBusy == true)
                {
                }
                else
                {
                    bw_ledAction.RunWorkerAsync();
                }
                if (bw_getWirelessInfo.IsBusy == true)
                {
                }
                else
                {
                    bw_getWirelessInfo.RunWorkerAsync();
                }

                System.Threading.Thread.Sleep(mainDelay * 1000);
            }
        }
        #endregion

        #region BW Wireless Info
        private void bw_GetWirelessInfo_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            int bw_run_count = 0;
            while (worker.CancellationPending == false)
            {
                bw_run_count++;
                // The counter runs 1, 2, 3, triggering a refresh on 3 and resetting to 0; with
                // 10-second sleeps the first refresh comes about 20 seconds after start and the
                // later ones every 30 seconds.
                if (bw_run_count % 3 == 0)
                {
                    try
                    {
                        int moduleCount = -1;
                        int moduleCount_2 = -1;

                        // Count() enumerates the lazy Where query against the live list, so it has
                        // to run inside the lock; moving it outside could enumerate while
                        // GetWirelessInfo is clearing the list and throw a collection-modified
                        // exception.
                        lock (thisLock)
                        {
                            var modules = slotWirelessInfoList.Where(module => module.moduleExist == true);
                            moduleCount = modules.Count();
                        }

                        // Called between the two locked blocks because it takes thisLock itself.
                        GetWirelessInfo();
                        bw_run_count = 0;

                        lock (thisLock)
                        {
                            var modules_2 = slotWirelessInfoList.Where(module => module.moduleExist == true);
                            moduleCount_2 = modules_2.Count();
                        }

                        if (moduleCount != moduleCount_2)
                        {
                        }
                        else
                        {
                            // do nothing
                        }
                    }
                    catch (Exception eX)
                    {
                        logger.LogEvent(string.Format("xxxx [Exception] Get Wireless Info Exception: "));
                        logger.LogEvent(eX.ToString());
                    }

                }

                System.Threading.Thread.Sleep(getWirelessInfoDelay * 1000);
            }
        }

        private void bw_GetWirelessInfo_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        private void bw_GetWirelessInfo_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }
        #endregion

        #region BW LED Action
        private void bw_LedAction_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            int taskCount = 0;
            SlotWirelessInfo[] currSlotWireless;
            Task[] runTask;
            CancellationTokenSource[] cancellTokens;
            int bw_run_count = 0;
            // The loop has no condition; cancellation is checked only at the bottom, so a stop
            // request takes effect after the whole current display cycle, about 10 seconds plus
            // the start, cancel and wait steps.
            while (true)
            {
                try
                {
                    // Snapshots the list under the lock so this cycle works on a fixed set of
                    // entries even if GetWirelessInfo clears and refills the shared list
                    // meanwhile.
                    lock (thisLock)
                    {
                        taskCount = slotWirelessInfoList.Count;
                        currSlotWireless = new SlotWirelessInfo[taskCount];
                        runTask = new Task[taskCount];
                        cancellTokens = new CancellationTokenSource[taskCount];
                        for (int i = 0; i < taskCount; i++)
                        {
                            currSlotWireless[i] = slotWirelessInfoList[i];
                            cancellTokens[i] = new CancellationTokenSource();
                        }
                    }

                    string showLEDAction = "[BW LED Action] Task.Run =>";
                    for (int index = 0; index < taskCount; index++)
                    {
                        try
                        {
                            string status = string.Format(" ({0}_{1}-{2}-{3})"
                                                            , index
                                                            , currSlotWireless[index].slotInfo.slotInterface
                                                            , currSlotWireless[index].wirelessInfo.signal
                                                            , currSlotWireless[index].wirelessInfo.state);
                            showLEDAction = showLEDAction + status;

                            // The copy gives each lambda its own index; capturing index itself
                            // would read the shared loop variable after it advanced, so with 3
                            // slots a task could see index 3 and go out of range.
                            int taskIndex = index;
                            // Each task gets its own CancellationTokenSource, which is cancelled
                            // after the display period below.
                            runTask[index] = Task.Run(() => LEDBehaviorLib.DisplayLedTask(currSlotWireless[taskIndex], ref cancellTokens[taskIndex]));
                            // Starts are 200 ms apart, so starting tasks for 4 slots takes about
                            // 0.8 seconds.
                            Thread.Sleep(200);
                        }
                        catch (Exception eX)
                        {
                            logger.LogEvent(string.Format("xxxx xxxx [Exception] Run Task_{0} Error: {1}", index, eX.Message.ToString()));
                        }
                    }

                    if (bw_run_count % 5 == 0)
                    {
                        bw_run_count = 0;
                    }
                    bw_run_count++;

                    // The display tasks run for ledActionDelay seconds before their tokens are
                    // cancelled.
                    Thread.Sleep(ledActionDelay * 1000);

                    for (int index = 0; index < taskCount; index++)
                    {
                        try
                        {
                            // A failure while cancelling one source is logged and the loop moves
                            // on, so every other task still gets its cancellation.
                            cancellTokens[index].Cancel();
                            Thread.Sleep(50);
                        }
                        catch (Exception eX)
                        {
                            logger.LogEvent(string.Format("xxxx xxxx [Exception] Cancel Task Error: {0}", eX.Message.ToString()));
                        }
                    }

                    // Waits for every task to end before the next cycle starts new ones for the
                    // same slots; Wait throws AggregateException for a faulted or cancelled task,
                    // and a task that failed to start leaves a null entry, so each index is caught
                    // and logged on its own and the remaining tasks are still waited for.
                    for (int index = 0; index < taskCount; index++)
                    {
                        try
                        {
                            if (runTask[index].IsCompleted)
                            {
                            }
                            else
                            {
                                runTask[index].Wait();
                            }
                            Thread.Sleep(50);
                        }
                        catch (Exception eX)
                        {
                            logger.LogEvent(string.Format("xxxx xxxx [Exception] Index={0} Wait Task Error: {1}", index, eX.Message.ToString()));
                        }
                    }

                    try
                    {
                        // clear local
                        if (currSlotWireless != null)
                        {
                            // Clears this cycle's references; the next cycle allocates new arrays
                            // sized to the list at that time.
                            Array.Clear(currSlotWireless, 0, taskCount);
                        }
                        if (runTask != null)
                        {
                            Array.Clear(runTask, 0, taskCount);
                        }
                        if (cancellTokens != null)
                        {
                            Array.Clear(cancellTokens, 0, taskCount);
                        }
                    }
                    catch (Exception eX)
                    {
                        logger.LogEvent(string.Format("xxxx xxxx [Exception] Clear Array Error: {0}", eX.Message.ToString()));
                    }
                }
                catch (Exception eX)
                {
                    // Any other failure in the cycle is logged and the loop goes on, and the
                    // cancellation check below still runs.
                    logger.LogEvent(string.Format("xxxx xxxx [Exception] bw_ledAction While Error: {0}", eX.Message.ToString()));
                }

                if (worker.CancellationPending == true)
                {
                    return;
                }
            }
        }

        private void bw_LedAction_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        private void bw_LedAction_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }
        #endregion

        #region Debug use, not used
        /// <summary>
        /// For each wireless slot, logs its interface, name, state, signal and USB port fields;
        /// only the blank line and the header line go to the console.
        /// </summary>
        private void ShowAllWirelessSlotInfo(List<SlotWirelessInfo> _wirelessSlotList)
        {
            logger.LogEvent("-+-+-+-+- All Wireless Slot Info -+-+-+-+-");

            Console.WriteLine();
            Console.WriteLine("Wireless Interface:");
            foreach (SlotWirelessInfo _wireless in _wirelessSlotList)
            {
                SlotWirelessInfo currWirelessSlotInfo = _wireless;

                logger.LogEvent(string.Format("Interface   :{0}", currWirelessSlotInfo.slotInfo.slotInterface));
                logger.LogEvent(string.Format("Name: {0} - {1}", currWirelessSlotInfo.wirelessInfo.name, currWirelessSlotInfo.wirelessInfo.description));
                logger.LogEvent(string.Format("State: {0} - {1}", currWirelessSlotInfo.wirelessInfo.state, currWirelessSlotInfo.wirelessInfo.signal));
                logger.LogEvent(string.Format("method: {0}, usb2Port: {1}, usb3Port: {2}",
                                                                currWirelessSlotInfo.slotInfo.method,
                                                                currWirelessSlotInfo.slotInfo.usb2Port,
                                                                currWirelessSlotInfo.slotInfo.usb3Port));
                logger.LogEvent("----- ");
            }

            logger.LogEvent("----- All Wireless Slot Info ----- End");
        }

        /// <summary>
        /// Logs each slot's configuration, and for slots whose method equals the literal below also
        /// logs each LED's mapping; cp2112Tca9535Led must hold at least ledCount entries or the
        /// indexer throws.
        /// </summary>
        private void ShowAllSlotInfo(List<SLOT_ENTRY> _slotInfoList)
        {
            logger.LogEvent("-+-+-+-+- All Slot Info -+-+-+-+-");

            foreach (SLOT_ENTRY _slotInfo in _slotInfoList)
            {

                logger.LogEvent(string.Format("Interface    :{0}", _slotInfo.slotInterface));
                logger.LogEvent(string.Format("method:{0}, usb2Port:{1}, usb3Port:{2}, ledCount:{3}",
                                                                _slotInfo.method,
                                                                _slotInfo.usb2Port,
                                                                _slotInfo.usb3Port,
                                                                _slotInfo.ledCount));
                if (_slotInfo.method == "cp2112_tca9535")
                {
                    for (int ledIdx = 0; ledIdx < _slotInfo.ledCount; ledIdx++)
                    {
                        logger.LogEvent(string.Format("LED{0}, cp2112_index={1}, tca9535_address={2}, port={3}, bit={4}, active={5}",
                                                                ledIdx,
                                                                _slotInfo.cp2112Tca9535Led[ledIdx].cp2112Index,
                                                                _slotInfo.cp2112Tca9535Led[ledIdx].tca9535Address,
                                                                _slotInfo.cp2112Tca9535Led[ledIdx].port,
                                                                _slotInfo.cp2112Tca9535Led[ledIdx].bit,
                                                                _slotInfo.cp2112Tca9535Led[ledIdx].active));
                    }
                }
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This ServiceName must match the name the installer registers, or the service control
        /// manager cannot match the running service to its registered entry.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "MxWirelessSignalDisplaySvc";
        }
    }
}
