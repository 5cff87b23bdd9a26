using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace System.ServiceProcess
{
    /// <summary>
    /// Stand-in for the framework's ServiceInstaller: Install (run by its parent installer's Install)
    /// registers the service as services/&lt;ServiceName&gt; (stopped, with its start type, names and
    /// the program of the parent installer).
    /// </summary>
    public class ServiceInstaller : ComponentInstaller
    {
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string ServiceName { get; set; }
        public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;

        public override void CopyFromComponent(IComponent component)
        {
            ServiceName = ((ServiceBase)component).ServiceName;
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            ServiceState.Set(ServiceName, "Status", ServiceControllerStatus.Stopped.ToString());
            ServiceState.Set(ServiceName, "StartType", StartType.ToString());
            ServiceState.Set(ServiceName, "DisplayName", DisplayName ?? ServiceName);
            ServiceState.Set(ServiceName, "Description", Description);
            ServiceState.Set(ServiceName, "Path", Context != null ? Context.Parameters["assemblypath"] : Parent.GetType().Assembly.Location);
        }
    }

    /// <summary>
    /// Stand-in for the framework's ServiceProcessInstaller: the account the services of the
    /// program run under, which the stand-in service manager does not use.
    /// </summary>
    public class ServiceProcessInstaller : ComponentInstaller
    {
        public ServiceAccount Account { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }

        public override void CopyFromComponent(IComponent component) { }
    }
}
