/*
 * Parses the command line, lets only one instance run by way of a named event, and either passes
 * the request on to the running instance or starts the controller. A second start signals the
 * named show or exit event, leaving any link key in a file first; the first start reads and
 * deletes that file before running AppController.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ScreenRuler
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool startInTray = false, exit = false;
            string linkKey = null;
            // Each argument that is neither switch overwrites linkKey, so only the last one
            // counts: "/TRAY a b" gives startInTray true and linkKey "b".
            foreach (string a in args)
            {
                if (string.Equals(a, "/tray", StringComparison.OrdinalIgnoreCase)) startInTray = true;
                else if (string.Equals(a, "/exit", StringComparison.OrdinalIgnoreCase)) exit = true;
                else linkKey = a;   // aktivační odkaz nebo klíč
            }

            bool first;
            // first is true only when this call created the named event, which decides between the
            // two paths below.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, "RowFocus.Show", out first);
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, "RowFocus.Exit");
            if (!first)   // už běží: předat povel a skončit
            {
                if (exit) { quit.Set(); return; }
                if (linkKey != null)
                {
                    // The file is written before show is set, so it exists when the running
                    // instance wakes; a failed write is ignored and only the show request goes
                    // through.
                    try { Directory.CreateDirectory(Settings.Dir); File.WriteAllText(AppController.LinkKeyFile, linkKey); }
                    catch { }
                }
                Native.AllowSetForegroundWindow(-1);   // ASFW_ANY: this start is in front and lets the running one come forward
                show.Set();
                return;
            }
            // /exit with no running instance does nothing.
            if (exit) return;

            if (linkKey == null)   // klíč, který odkaz nechal v souboru, se spotřebuje při příštím startu
            {
                try
                {
                    if (File.Exists(AppController.LinkKeyFile))
                    {
                        linkKey = File.ReadAllText(AppController.LinkKeyFile);
                        File.Delete(AppController.LinkKeyFile);
                    }
                }
                catch { }
            }

            Application.EnableVisualStyles();
            Application.Run(new AppController(show, quit, startInTray, linkKey));
        }
    }
}
