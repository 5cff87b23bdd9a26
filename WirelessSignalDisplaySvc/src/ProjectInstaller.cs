/*
 * Registers the service with Windows at install time so that it runs under the LocalSystem
 * account, starts automatically, and uses the same service name that WirelessSignalDisplaySvc sets
 * in its own InitializeComponent.
 */
namespace WirelessSignalDisplaySvc
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    /// <summary>
    /// RunInstaller(true) is what lets installutil find this class and run its installers.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            //
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Selmeria Wireless Module Signal Strength LED Display Service";
            this.serviceInstaller1.DisplayName = "MxWirelessSignalDisplaySvc";
            this.serviceInstaller1.ServiceName = "MxWirelessSignalDisplaySvc";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
