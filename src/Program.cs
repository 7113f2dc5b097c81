using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace MacroWin_Setup
{
    static class Program
    {
        /// <summary>
        /// Shows the install page, then the finish page, and launches MacroWin when the install
        /// succeeded and the user kept "Launch MacroWin" checked.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool installed;
            using (var install = new CfrmInstall())
                installed = install.ShowDialog() == DialogResult.OK;

            using (var complete = new CfrmComplete())
            {
                if (!installed)
                    complete.Cancel();
                complete.ShowDialog();
            }

            if (installed && InstallationOptions.LaunchMacroWin)
                Process.Start(InstallationOptions.ExecutablePath);
        }
    }
}
