using System.Threading;
using System.Windows.Forms;

namespace mx_lanbypass_ctl
{
    /// <summary>
    /// A hidden window, run on its own thread, that notices the Windows session ending: Windows asks
    /// every top-level window with WM_QUERYENDSESSION, and the answer sets shutdown.
    /// </summary>
    public class ShutDownEvent : Form
    {
        private const int WM_QUERYENDSESSION = 0x0011;

        public ManualResetEvent shutdown = new ManualResetEvent(false);

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_QUERYENDSESSION)
            {
                shutdown.Set();
            }

            base.WndProc(ref m);
        }
    }
}
