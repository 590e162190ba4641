/*
 * Keeps one shared dialog that shows the firmware's fatal error text above the host window and
 * lets the user resume printing. ShowFatalError creates the form on first use, refreshes its texts
 * only while it is hidden, and otherwise just raises it. The button injects M999, then a
 * one-second timer injects "M110 N1" and hides the form. HideFatalError hides it directly.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PelneVio.utils
{
    public partial class FatalErrorDialog : Form
    {
        static FatalErrorDialog form;

        public static void ShowFatalError()
        {
            if(form==null) {
                form = new FatalErrorDialog();
            }
            if (!form.Visible)
            {
                form.labelMessage.Text = Trans.host.Connection.FatalErrorMessage;
                form.Text = Trans.T("L_FATAL_ERROR");
                form.labelInfo.Text = Trans.T("L_FATAL_ERROR_INFO");
                form.Show(Trans.host.HostWindow);
            }
            else
            {
                form.BringToFront();
            }
        }

        public static void HideFatalError()
        {
            if(form != null && form.Visible)
            {
                form.Hide();
            }
        }

        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public FatalErrorDialog()
        {
            InitializeComponent();
            if(Trans.host.IsMono)
            {
                this.FormBorderStyle = FormBorderStyle.FixedSingle;
                this.ShowIcon = true;
            }
            this.Icon = Trans.host.AppIcon;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        }

        public void Send110(object sender = null, EventArgs e = null)
        {
            // Stopping first makes each button click lead to a single Send110 call.
            timer.Stop();
            Trans.host.Connection.injectManualCommand("M110 N1");
            this.Hide();
        }

        private void buttonFixed_Click(object sender, EventArgs e)
        {
            Trans.host.Connection.injectManualCommand("M999");
            timer.Interval = 1000;
            // Removing before adding keeps exactly one Send110 handler on the timer, however often
            // the button is clicked.
            timer.Tick -= Send110;
            timer.Tick += Send110;
            timer.Start();
        }
    }
}
