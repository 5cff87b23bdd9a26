/*
 * A Windows Forms dialog with nothing to do beyond closing itself when its OK button is clicked.
 */
using System;
using System.Windows.Forms;

namespace LowBatteryWarning
{
    public partial class LowVoltageWarning : Form
    {
        public LowVoltageWarning()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Closing a form shown modelessly also disposes it.
            this.Close();
        }
    }
}
