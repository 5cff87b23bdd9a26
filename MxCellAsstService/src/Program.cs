/*
 * Entry point that registers one MxCellAsstService instance with the Windows service control
 * manager.
 */
using System.ServiceProcess;

namespace MxCellAsstService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new MxCellAsstService()
            };
            // Run blocks until the service is stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
