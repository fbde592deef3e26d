using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SelbeDex
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // This is checked before the install check, so --uninstall never triggers an install.
            if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                Installer.Uninstall();
                return;
            }

            // Not installed yet — install first (this process exits afterwards)
            if (!Installer.RunningFromInstall())
            {
                Environment.Exit(Installer.Install());
                return;
            }

            bool createdNew;
            // The Local\ prefix limits this to the current session, giving one tray instance per
            // logged-on session. The mutex is held until Application.Run returns.
            using (var mutex = new Mutex(true, @"Local\SelbeDexTray", out createdNew))
            {
                // The installed shortcuts/icon launch with no arguments; open the window unless this is
                // a background "tray only" launch (autostart passes --background).
                var openSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SelbeDexOpen");
                bool background = args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));
                if (!createdNew)
                {
                    // A second launch without --background asks the running instance to show its
                    // window, then exits. A background launch just exits.
                    if (!background) openSignal.Set();
                    return; // already running
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayContext(openSignal, !background));
            }
        }
    }
}
