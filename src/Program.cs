using System;
using System.Windows.Forms;
using LanmeLor.Forms;
using Velopack;

namespace LanmeLor
{
    internal static class Program
    {
        /// <summary>
        /// Starts the viewer. The first argument, when given, is the path of a file to open.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Velopack must run first: during install, update or uninstall it handles the hook and
            // may exit the process.
            VelopackApp.Build().Run();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }
}
