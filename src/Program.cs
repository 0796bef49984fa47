/*
 * Entry point: Velopack's start hook first (it must run before any UpdateManager), then the
 * cleanup of the old ClickOnce install, then the main window.
 */
using System;
using System.Windows.Forms;
using Velopack;

namespace ObveVo
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            VelopackApp.Build().Run();
            LimpiezaClickOnce.Ejecutar();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new AplicacionWeb());
        }
    }
}
