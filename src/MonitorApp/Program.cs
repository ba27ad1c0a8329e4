using System;
using System.Windows.Forms;

namespace MonitorApp
{
    internal static class Program
    {
        /// <summary>
        /// Punto de entrada de la aplicación. MainForm lee el argumento /dev por su cuenta.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
