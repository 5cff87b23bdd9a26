using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.ServiceProcess
{
    /// <summary>
    /// Stand-in for the framework's ServiceBase: Run hosts the services in the foreground of this
    /// process, records their status in services/&lt;Name&gt; and carries out the requests of
    /// services/&lt;Name&gt;.control (sc.exe, ServiceController) until every service has stopped;
    /// Ctrl-C or SIGTERM stops them all.
    /// </summary>
    public class ServiceBase : Component
    {
        bool stopped;

        public string ServiceName { get; set; }
        public bool CanShutdown { get; set; }
        public bool CanHandlePowerEvent { get; set; }
        public bool CanHandleSessionChangeEvent { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        protected virtual void OnShutdown() { }
        protected virtual void OnCustomCommand(int command) { }

        /// <summary>No stop or start times out here, so there is nothing to extend.</summary>
        public void RequestAdditionalTime(int milliseconds) { }

        void SetStatus(ServiceControllerStatus status)
        {
            ServiceState.Set(ServiceName, "Status", status.ToString());
        }

        /// <summary>One control code: 1 stops, 5 is the system shutting down, any other goes to
        /// OnCustomCommand.</summary>
        void ServiceCommandCallback(int command)
        {
            if (command == 1)
            {
                SetStatus(ServiceControllerStatus.StopPending);
                OnStop();
                SetStatus(ServiceControllerStatus.Stopped);
                ServiceState.Set(ServiceName, "Pid", null);
                stopped = true;
            }
            else if (command == 5)
                OnShutdown();
            else
                OnCustomCommand(command);
        }

        public static void Run(ServiceBase[] services)
        {
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            foreach (ServiceBase service in services)
            {
                ServiceState.TakeRequests(service.ServiceName);
                ServiceState.Set(service.ServiceName, "Pid", Process.GetCurrentProcess().Id.ToString());
                service.SetStatus(ServiceControllerStatus.StartPending);
                try
                {
                    service.OnStart(new string[0]);
                    service.SetStatus(ServiceControllerStatus.Running);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("{0}: OnStart failed: {1}", service.ServiceName, ex);
                    service.SetStatus(ServiceControllerStatus.Stopped);
                    ServiceState.Set(service.ServiceName, "Pid", null);
                    service.stopped = true;
                }
            }
            while (services.Any(s => !s.stopped))
            {
                bool signalled = UnixSignal.WaitAny(signals, 500) < signals.Length;
                foreach (ServiceBase service in services.Where(s => !s.stopped))
                {
                    foreach (string request in ServiceState.TakeRequests(service.ServiceName))
                        if (!service.stopped)
                            service.ServiceCommandCallback(request == "stop" ? 1 : int.Parse(request));
                    if (signalled && !service.stopped)
                        service.ServiceCommandCallback(1);
                }
            }
        }
    }
}
