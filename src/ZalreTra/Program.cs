/*
 * Starts the WinForms application: registers a log4net-backed logger with the Google library's
 * application context, enables visual styles, then runs the main form's message loop.
 */
using System;
using System.Windows.Forms;
using log4net;
using log4net.Core;

namespace ZalreTra
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Google.ApplicationContext.RegisterLogger(new ZalreTra.Utils.Log4NetLogger());
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
