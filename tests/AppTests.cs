/*
 * Covers the tray's lifetime and the per-user install and removal of the program. The tray test
 * signals the wait handle the way a second launch would and also uses the tray menu, and it
 * expects one reused window. The install, uninstall and icon tests work directly on the current
 * user's registry and the local data folder, and they answer each message box through Ui.Answer.
 * Private members are reached by reflection, so renaming a field or the PromoteIcon method breaks
 * these tests without a compile error.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SelbeDex.Tests
{
    [Collection("app")]
    public class AppTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string AppKey = @"Software\VALBEZA\SupportApp";

        /// <summary>
        /// Returns the first visible support window, or null when none is shown; open but hidden
        /// forms are skipped.
        /// </summary>
        static SupportForm Shown() { return Application.OpenForms.OfType<SupportForm>().FirstOrDefault(f => f.Visible); }

        [Fact]
        public void TrayOpensTheWindowFromItsMenuAndFromASecondLaunch()
        {
            // Auto-reset, so one Set opens the window once.
            var open = new EventWaitHandle(false, EventResetMode.AutoReset);
            var tray = new TrayContext(open, false);
            var icon = Ui.Field<NotifyIcon>(tray, "tray");
            try
            {
                // Lets the tray finish starting; no window may be visible before the handle is
                // signalled.
                Application.DoEvents();
                Assert.Null(Shown());

                open.Set();
                Ui.Until(() => Shown() != null);
                var form = Shown();
                // Switching to the admin tab before hiding lets the test see that reopening from
                // the menu brings back the help tab on the same form.
                Ui.Click(form, "tabAdmin");
                form.Hide();

                icon.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Get help").PerformClick();
                Assert.Same(form, Shown());
                Assert.True(Ui.Field<Panel>(form, "helpPanel").Visible);
                Assert.False(Ui.Field<Panel>(form, "adminPanel").Visible);
            }
            finally
            {
                // Disposing the icon, the retry timer and the form here keeps them from living on
                // into later tests when an assertion fails.
                icon.Dispose();
                Ui.Field<System.Windows.Forms.Timer>(tray, "retryTimer").Dispose();
                var form = Ui.Field<SupportForm>(tray, "form");
                if (form != null) form.Dispose();
            }
        }

        [Fact]
        public void InstallCopiesTheExeAndRegistersAutostart()
        {
            string exe = Path.Combine(Path.GetDirectoryName(Ui.Local), "Programs", "VALBEZA Support", "SelbeDex.exe");
            // Deleting first makes the later existence check prove that Install copied the file.
            if (File.Exists(exe)) File.Delete(exe);

            Ui.Answer(() => Installer.Install(), "OK");

            Assert.True(File.Exists(exe));
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Equal("\"" + exe + "\" --background", run.GetValue("SelbeDex"));
            using (var app = Registry.CurrentUser.OpenSubKey(AppKey))
                Assert.Equal("1.0.2", app.GetValue("Version"));
        }

        /// <summary>
        /// Seeds the registry values and the local data folder as an install would; the autostart
        /// value only has to exist, so any text does.
        /// </summary>
        static void Installed()
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue("SelbeDex", "x");
            using (var app = Registry.CurrentUser.CreateSubKey(AppKey)) app.SetValue("Version", "1.0.2");
            Directory.CreateDirectory(Ui.Local);
        }

        static bool RunValue()
        {
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) return run != null && run.GetValue("SelbeDex") != null;
        }

        static bool AppKeyThere()
        {
            using (var app = Registry.CurrentUser.OpenSubKey(AppKey)) return app != null;
        }

        [Fact]
        public void UninstallRemovesEverythingOnlyWhenConfirmed()
        {
            Installed();
            // Answering No must show exactly this one question and leave the run value, the
            // settings key and the folder in place; Yes then needs an OK for the follow-up box.
            Assert.Equal(new[] { "Remove VALBEZA Support from this computer?" }, Ui.Answer(Installer.Uninstall, "No"));
            Assert.True(RunValue() && AppKeyThere() && Directory.Exists(Ui.Local));

            Ui.Answer(Installer.Uninstall, "Yes", "OK");
            Assert.False(RunValue());
            Assert.False(AppKeyThere());
            Assert.False(Directory.Exists(Ui.Local));
        }

        [Fact]
        public void PromoteIconPromotesOnlyThisAppsEntries()
        {
            // Two entries with the same file name, of which only the first lies in the install
            // folder; only that one may change from 0 to 1.
            const string settings = @"Control Panel\NotifyIconSettings";
            using (var key = Registry.CurrentUser.CreateSubKey(settings + @"\1"))
            {
                key.SetValue("ExecutablePath", @"C:\Users\ada\AppData\Local\Programs\VALBEZA Support\SelbeDex.exe");
                key.SetValue("IsPromoted", 0, RegistryValueKind.DWord);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(settings + @"\2"))
            {
                key.SetValue("ExecutablePath", @"C:\Program Files\Other\SelbeDex.exe");
                key.SetValue("IsPromoted", 0, RegistryValueKind.DWord);
            }

            typeof(TrayContext).GetMethod("PromoteIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);

            using (var key = Registry.CurrentUser.OpenSubKey(settings + @"\1")) Assert.Equal(1, key.GetValue("IsPromoted"));
            using (var key = Registry.CurrentUser.OpenSubKey(settings + @"\2")) Assert.Equal(0, key.GetValue("IsPromoted"));
        }
    }
}
