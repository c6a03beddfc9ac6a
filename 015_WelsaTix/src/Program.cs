/*
 * Starts the Windows Forms application with the main form and shows the message of any unhandled
 * exception, whether raised on the UI thread or elsewhere in the process, in an error box.
 */
using System;
using System.Windows.Forms;
using System.CodeDom.Compiler;

namespace WelsaTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += Application_UnhandledException;

            Application.Run(new MainForm(true));
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "Error", MessageBoxButtons.OK);
        }

        private static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show((e.ExceptionObject as Exception).Message, "Error", MessageBoxButtons.OK);
        }

    }
}
