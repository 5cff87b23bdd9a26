/*
 * Asks a native battery library for a status code and, only when it returns 0 (low battery), shows
 * the LowVoltageWarning form in front of other windows. Failures from the native call or the form
 * are written to the Windows Application event log under the "MxBatteryDetect" source with event
 * ID 1000.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows;

namespace LowBatteryWarning
{
    internal class Program
    {
        /// <summary>
        /// Queries the battery status from the native battery detection library.
        /// </summary>
        [DllImport("MxBatDet.dll",CharSet = CharSet.Ansi,SetLastError = true)]   
        public extern static int GetBatteryStatus();

        [DllImport("user32.DLL")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.DLL")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// This initializer runs before Main, so an exception from the logger constructor's event
        /// source check or creation is not caught by Main's try block.
        /// </summary>
        private static global::LowVoltageWarning.WindowsEventLogger serviceLogger 
            = new global::LowVoltageWarning.WindowsEventLogger("MxBatteryDetect", "Application", 1000);
        /// <summary>
        /// This is the Win32 ShowWindow command that restores a minimized or maximized window to
        /// its normal size and position.
        /// </summary>
        private const int SW_RESTORE = 9;
        [STAThread]
        static void Main()
        {
            try
            {
                // Shows nothing unless the check returns true, and the check returns false on any
                // error, so a failed native call ends the program silently.
                if(CheckBatteryStatus())
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    var mainForm = new LowVoltageWarning();

                    Application.ApplicationExit += new EventHandler((sender, e) =>
                    {
                        Console.WriteLine("Application exiting...");
                    });

                    mainForm.Load += new EventHandler((sender, e) =>
                    {
                        // The window handle exists by the time Load fires, so the window can be
                        // restored first and then brought to the foreground.
                        IntPtr hwnd = mainForm.Handle;
                        ShowWindow(hwnd, SW_RESTORE);
                        SetForegroundWindow(hwnd);
                    });

                    Application.Run(mainForm);
                }

            }
            catch (Exception ex) 
            {
                // Catches errors from form construction or the message loop.
                serviceLogger.WriteToWindowsEvent("Check Battery Status fail: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }


        private static bool CheckBatteryStatus()
        {
            try
            {
                // Call the DLL to check the battery status
                int status = GetBatteryStatus();

                // A status of 0 indicates low battery
                if (status == 0)
                    return true;

                // Any nonzero status, such as 1 or -1, counts as not low.
                return false;
            }
            catch (DllNotFoundException ) 
            {
                serviceLogger.WriteToWindowsEvent("BatteryDetLib.dll not found", System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
           
            catch (Exception ex)
            {
                serviceLogger.WriteToWindowsEvent("Error checking battery status: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }
    }
}
