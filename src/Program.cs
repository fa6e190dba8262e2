using System;
using System.Windows.Forms;

namespace KcsInstaller
{
    static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Blocks until the installer form closes.
            Application.Run(new InstallerForm());
        }
    }
}
