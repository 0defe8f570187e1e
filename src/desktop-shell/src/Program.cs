/*
 * Lets only one copy run. The process that creates the named mutex runs MainForm, and later
 * processes signal that copy and exit.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MofangShell
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Ownership is held through Application.Run and released on dispose once the form
            // closes.
            using (var mutex = new Mutex(true, "GalvorioNumberCube.DesktopShell.v1", out var createdNew))
            {
                if (!createdNew)
                {
                    SingleInstance.NotifyExistingInstance();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
