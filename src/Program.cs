using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ImpressaoDocumentos
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A match means another copy from the same folder is already running, so this instance
            // ends without opening the form.
            if (IsProcessOpen("ImpressaoDocumentos"))
            {
                Application.Exit();
            }
            else
                Application.Run(new TryImpressoes());

        }
        public static bool IsProcessOpen(string name)
        {
            // Processes are matched by name and by the folder of their main executable, so copies
            // installed elsewhere are not counted.
            var processes = Process.GetProcesses()
                .Where(pr => pr.ProcessName == name
                          && Path.GetDirectoryName(pr.MainModule.FileName) == Path.GetDirectoryName(Application.ExecutablePath));
            // The count includes the calling process itself, so more than one is needed.
            if (processes.Count() > 1)
            {
                return true;
            }
            else
                return false;
        }
    }
}
