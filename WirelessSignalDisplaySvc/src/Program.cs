/*
 * Entry point that hands one WirelessSignalDisplaySvc instance to the Windows service control
 * manager; ServiceBase.Run blocks until that service stops.
 */
using System.ServiceProcess;

namespace WirelessSignalDisplaySvc
{
    static class Program
    {
        /// <summary>
        /// 用來識別該應用程式的主要進入點。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new WirelessSignalDisplaySvc()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
