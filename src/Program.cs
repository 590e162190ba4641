using System;
using System.Windows.Forms;
using PelneVio.utils;

namespace PelneVio
{
    static class Program
    {
        /// <summary>
        /// On a first start the privacy policy comes first; closed without acceptance, it ends the
        /// program.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainWindow window = new MainWindow();
            Trans.host = window;
            if (!PrivacyPolicy.Accepted)
            {
                PrivacyPolicy.ShowPrivacyPolicy();
                if (!PrivacyPolicy.Accepted)
                {
                    return;
                }
            }
            Application.Run(window);
        }
    }
}
