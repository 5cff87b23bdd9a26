using System.Threading;
using System.Windows.Forms;

namespace mx_lanbypass_ctl
{
    /// <summary>
    /// A hidden window, run on its own thread, that notices the Windows session ending: Windows asks
    /// every top-level window with WM_QUERYENDSESSION, and the answer turns the App WDT off and
    /// sets shutdown.
    /// </summary>
    public class ShutDownEvent : Form
    {
        private const int WM_QUERYENDSESSION = 0x0011;

        public ManualResetEvent shutdown = new ManualResetEvent(false);

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_QUERYENDSESSION)
            {
                // Waits out a kick or command in progress, as LockProcess does, then turns the App
                // WDT off so that it does not run out while the machine shuts down.
                lock (Program.LBPLock)
                {
                    Program._mxLBPLib.SetAppWDTMode(0, 0);
                }
                shutdown.Set();
            }

            base.WndProc(ref m);
        }
    }
}
