/*
 * Start, Stop and ExecuteCommand run sc.exe and throw InvalidOperationException with its output on
 * a non-zero exit. The framework's ServiceController talks to the service control manager
 * directly.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace System.ServiceProcess
{
    /// <summary>
    /// Stand-in for the framework's ServiceController: reads a service's status from
    /// services/&lt;Name&gt; and drives it through the sc.exe stand-in on PATH.
    /// </summary>
    public class ServiceController : Component
    {
        ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; set; }

        /// <summary>Read once, then kept until Refresh.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    var record = ServiceState.Read(ServiceName);
                    if (record == null)
                        throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
                    string value;
                    status = record.TryGetValue("Status", out value)
                        ? (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), value)
                        : ServiceControllerStatus.Stopped;
                }
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        public void Start()
        {
            Sc("start");
        }

        public void Stop()
        {
            Sc("stop");
        }

        public void ExecuteCommand(int command)
        {
            Sc("control", command.ToString());
        }

        void Sc(string verb, string argument = "")
        {
            var psi = new ProcessStartInfo("sc.exe", string.Format("{0} \"{1}\" {2}", verb, ServiceName, argument))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var sc = Process.Start(psi))
            {
                string output = sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                if (sc.ExitCode != 0)
                    throw new InvalidOperationException(output.Trim());
            }
        }
    }
}
