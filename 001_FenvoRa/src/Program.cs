using System;
using System.Windows.Forms;

namespace FenvoRa
{
   /// <summary>
   /// Starts the install/uninstall dialog with the command-line arguments; silent runs check at once.
   /// </summary>
   static class Program
   {
      [STAThread]
      static int Main(string[] args)
      {
         var form = new MainForm();
         if (!form.ParseArgs(args))
            return 2;
         form.TuneForm();
         if (form.SilentMode)
            form.CheckResult();
         else
            Application.Run(form);
         return 0;
      }
   }
}
