using System;
using System.Threading;
using System.Windows.Forms;

namespace SelbeDex
{
    // Tray icon. When openEvent is signalled, this instance pops the window.
    class TrayContext : ApplicationContext
    {
        readonly NotifyIcon tray;
        SupportForm form;
        readonly System.Windows.Forms.Timer retryTimer = new System.Windows.Forms.Timer();
        readonly Control ui = new Control();

        public TrayContext(EventWaitHandle openEvent, bool openNow)
        {
            // Early UI creation so cross-thread BeginInvoke works when the event fires.
            _ = ui.Handle;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Get help", null, delegate { ShowForm(0); });
            menu.Items.Add("Start a remote session", null, delegate { ShowForm(0, true); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Call VALBEZA: " + Config.Phone).Enabled = false;

            tray = new NotifyIcon { Icon = Branding.TrayIcon(), Text = "VALBEZA Support - click to get help", Visible = true, ContextMenuStrip = menu };
            tray.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowForm(0); };

            // Loops for the life of the process, opening the window on each signal. As a
            // background thread it does not keep the process alive. BeginInvoke failures, such as
            // during shutdown, are ignored.
            var t = new Thread(delegate()
            {
                while (true)
                {
                    openEvent.WaitOne();
                    try { ui.BeginInvoke((Action)delegate { ShowForm(0); }); }
                    catch { }
                }
            });
            t.IsBackground = true;
            t.Start();

            // Send queued reports now, and then every 5 min.
            retryTimer.Interval = 300000;
            // The callback's message is discarded.
            retryTimer.Tick += delegate { Sender.RetryQueued(delegate(string _) { }); };
            retryTimer.Start();
            Sender.RetryQueued(delegate(string _) { });

            // Some lab images keep new tray icons in the hidden overflow area. This only
            // records the per-user preference that the taskbar supports; it never requires
            // administrator rights and leaves other notification icons alone.
            int tries = 0;
            // The first attempt comes 4 s after start, then every 10 s. After six attempts (about
            // 54 s) the timer stops.
            var promote = new System.Windows.Forms.Timer { Interval = 4000 };
            promote.Tick += delegate
            {
                PromoteIcon();
                if (++tries >= 6) promote.Stop(); else promote.Interval = 10000;
            };
            promote.Start();

            if (openNow) ShowForm(0);
        }

        /// <summary>
        /// The hidden form is reused. A new one is built only after the old one is disposed, so
        /// unsent text survives a hide.
        /// </summary>
        void ShowForm(int tab, bool remote = false)
        {
            if (form == null || form.IsDisposed) form = new SupportForm();
            form.ShowTab(tab);
            if (!form.Visible) form.Show();
            form.WindowState = FormWindowState.Normal;
            form.Activate();
            form.BringToFront();
            // Started after the window is shown, so the busy status is visible.
            if (remote) form.StartRemoteSession();
        }

        // Sets IsPromoted = 1 on this app's own notification-area entries.
        static void PromoteIcon()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings", true))
                {
                    // The key is absent on taskbars that do not record this setting. In that case
                    // nothing is changed.
                    if (key == null) return;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        using (var e = key.OpenSubKey(sub, true))
                        {
                            var path = e.GetValue("ExecutablePath") as string;
                            // Entries are matched only by the executable path ending in the
                            // install folder and file name.
                            if (path == null || !path.EndsWith(@"\VALBEZA Support\SelbeDex.exe", StringComparison.OrdinalIgnoreCase)) continue;
                            var v = e.GetValue("IsPromoted");
                            // The value is written only when it is not already DWORD 1, so
                            // repeated ticks cause no extra writes.
                            if (!(v is int) || (int)v != 1) e.SetValue("IsPromoted", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
