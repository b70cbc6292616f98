/*
 * Starts the WinForms app on an STA thread with visual styles and GDI text rendering, then runs
 * frmMain until it closes.
 */
using System;
using System.Windows.Forms;

namespace xmltoShopify
{
    static class Program
    {
        /// <summary>
        /// Uygulamanın ana girdi noktası.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
