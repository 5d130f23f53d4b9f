/*
 * Permits one running instance through a named mutex, which is kept alive until the form's message
 * loop ends, and then runs the main window with the command-line arguments.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Fenvatix
{
  static class Program
  {
    [STAThread]
    static void Main (string[] args) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      bool created;
      Mutex mutex = new Mutex(true, "Pelnotro.Fenvatix", out created);
      if (!created) {
        MessageBox.Show("Another instance of Pelnotro Cigno 3 is already running.");
        return;
      }

      Application.Run(new Fenvatix(args));
      GC.KeepAlive(mutex); 
    }
  }
}
