/*
 * Copies the running executable into a per-user programs folder, registers it to start at logon
 * with --background, records the version, creates Start Menu and Desktop shortcuts, and starts the
 * installed copy. Uninstall undoes these steps after asking the user. Both first stop other
 * running copies so their executable file is not held open. RunningFromInstall lets the caller
 * tell a fresh download from the installed copy. Install returns a process exit code: 0 on
 * success, 1 on any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SelbeDex
{
    /// <summary>
    /// Self-install: copies to %LOCALAPPDATA%\Programs\VALBEZA Support, Start Menu + Desktop shortcut and per-user autostart.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Per-user registry key whose values Windows launches at logon.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// These paths are recomputed on each access from the current user's special folders.
        /// </summary>
        static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        static string InstallDir { get { return Path.Combine(Local, "Programs", "VALBEZA Support"); } }
        static string InstallExe { get { return Path.Combine(InstallDir, "SelbeDex.exe"); } }
        static string StartMenuDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs\VALBEZA Support"); } }
        static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VALBEZA Support.lnk"); } }

        public static bool RunningFromInstall()
        {
            // Case-insensitive full-path comparison, so a copy run from any other folder counts as
            // not installed.
            return string.Equals(Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location), InstallExe, StringComparison.OrdinalIgnoreCase);
        }

        static void StopOthers()
        {
            // Skips its own process id so the installer never kills itself; every other process
            // with the same name is killed and waited on for up to 3 s, and errors such as an
            // already exited process are ignored.
            int me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("SelbeDex"))
            {
                if (p.Id == me) continue;
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
        }

        public static int Install()
        {
            Application.EnableVisualStyles();
            try
            {
                // Running copies must be gone before the copy below, since a running executable's
                // file cannot be overwritten.
                StopOthers();
                Directory.CreateDirectory(InstallDir);
                string src = System.Reflection.Assembly.GetExecutingAssembly().Location;

                // retry a couple of times in case of a stray file lock
                for (int i = 0; ; i++)
                {
                    // Up to nine attempts with 500 ms pauses, about 4 s in all; only IOException
                    // is retried, and the ninth failure goes to the outer catch.
                    try { File.Copy(src, InstallExe, true); break; }
                    catch (IOException) { if (i >= 8) throw; Thread.Sleep(500); }
                }

                // The path is quoted so spaces in it survive; the value name matches the one
                // Uninstall deletes.
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                    run.SetValue("SelbeDex", "\"" + InstallExe + "\" --background");

                using (var app = Registry.CurrentUser.CreateSubKey(@"Software\VALBEZA\SupportApp"))
                    app.SetValue("Version", Config.Version);

                Directory.CreateDirectory(StartMenuDir);
                // Shortcuts with no arguments make the installed copy open its window; the
                // uninstall shortcut passes --uninstall, which Main routes to Uninstall.
                Shortcut(Path.Combine(StartMenuDir, "VALBEZA Support.lnk"), "", "Get help from VALBEZA");
                Shortcut(Path.Combine(StartMenuDir, "Uninstall VALBEZA Support.lnk"), "--uninstall", "Remove VALBEZA Support");
                Shortcut(DesktopLink, "", "Get help from VALBEZA");

                // Starts the installed copy in tray-only mode; this process then exits with the
                // returned code.
                Process.Start(new ProcessStartInfo(InstallExe, "--background") { WorkingDirectory = InstallDir, UseShellExecute = false });

                MessageBox.Show("VALBEZA Support is installed.\r\n\r\nLook for the VALBEZA tree icon near the clock (it may be under the ^ arrow), or use the VALBEZA Support shortcut on your desktop.\r\n\r\nUrgent? Call " + Config.Phone + ".",
                    "VALBEZA Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Sender.Log("installed to " + InstallDir);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure in the steps above is logged and shown with the exception text, and
                // 1 is returned as the exit code.
                Sender.Log("install failed: " + ex.GetType().Name + " " + ex.Message);
                MessageBox.Show("VALBEZA Support could not be installed (" + ex.Message + ").\r\n\r\nPlease call " + Config.Phone + ".",
                    "VALBEZA Support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        public static void Uninstall()
        {
            Application.EnableVisualStyles();
            // Anything but Yes leaves everything in place.
            if (MessageBox.Show("Remove VALBEZA Support from this computer?", "VALBEZA Support", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            StopOthers();
            // Each removal step has its own try, so one failure does not stop the rest.
            try { using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null) run.DeleteValue("SelbeDex", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\VALBEZA\SupportApp", false); } catch { }
            try { if (File.Exists(DesktopLink)) File.Delete(DesktopLink); } catch { }
            try { if (Directory.Exists(StartMenuDir)) Directory.Delete(StartMenuDir, true); } catch { }
            // This folder holds the log and the request queue written by Sender.
            try { string app = Path.Combine(Local, "SelbeDex"); if (Directory.Exists(app)) Directory.Delete(app, true); } catch { }

            // Delete the install folder once this process has exited (it can't delete itself while running)
            try
            {
                // ping -n 3 waits about two seconds before rmdir, giving this process time to exit
                // and release its executable.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + InstallDir + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
            }
            catch { }
            MessageBox.Show("VALBEZA Support has been removed.", "VALBEZA Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds a .lnk through late-bound calls to the WScript.Shell COM object; every shortcut
        /// targets the installed exe, uses the install folder as working directory and the exe's
        /// first icon. Exceptions are not caught here, so they reach Install's handler.
        /// </summary>
        static void Shortcut(string path, string args, string description)
        {
            // IWshRuntimeLibrary via dynamic COM to keep this .cs dependency-free
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            var lt = lnk.GetType();
            // Sets a named property on the shortcut object through reflection.
            Action<string, object> set = (n, v) => lt.InvokeMember(n, System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { v });
            set("TargetPath", InstallExe);
            set("Arguments", args);
            set("WorkingDirectory", InstallDir);
            set("Description", description);
            set("IconLocation", InstallExe + ",0");
            // The shortcut file is written only when Save is called.
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
        }
    }
}
