/*
 * Shows a fixed-size support window with a help tab, an admin-request tab and a result panel, all
 * sharing the same area. ShowTab and Finished toggle which panel is visible. Submit checks the
 * inputs on the UI thread and builds a payload dictionary. It then posts the payload through
 * Sender on a thread-pool thread, queues retryable failures and marshals the outcome back with
 * BeginInvoke. A captured screenshot is held as JPEG bytes until it is sent or removed.
 * StartRemoteSession finds or downloads an assistant executable and launches it. The busy flag
 * keeps those two background jobs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SelbeDex
{
    /// <summary>
    /// One instance is meant to be reused: closing by the user only hides it, so typed text and an
    /// attached screenshot survive until a send succeeds or is saved for retry.
    /// </summary>
    class SupportForm : Form
    {
        /// <summary>
        /// Shared by both tabs, so the name is typed once; Submit rejects it when empty after
        /// trimming.
        /// </summary>
        readonly TextBox name = new TextBox();
        readonly Panel helpPanel = new Panel();
        readonly Panel adminPanel = new Panel();
        readonly Panel donePanel = new Panel();

        readonly Button tabHelp = new Button();
        readonly Button tabAdmin = new Button();

        readonly TextBox problem = new TextBox();
        readonly ComboBox urgency = new ComboBox();
        readonly Button shotBtn = new Button();
        readonly Button shotClear = new Button();
        readonly Button sendHelp = new Button();
        readonly Button remote = new Button();
        readonly Label shotLabel = new Label();

        readonly TextBox program = new TextBox();
        readonly TextBox reason = new TextBox();
        readonly ComboBox urgencyA = new ComboBox();
        readonly Button sendAdmin = new Button();

        readonly Label status = new Label();

        readonly Label doneTitle = new Label();
        readonly Label doneText = new Label();
        readonly Button doneClose = new Button();

        /// <summary>
        /// JPEG bytes of the last capture, or null when none is attached; cleared by Remove and
        /// after an accepted or saved send, and sent only with help requests.
        /// </summary>
        byte[] screenshot;
        /// <summary>
        /// Remembered so the result panel's Close button can restore the tab the user last chose.
        /// </summary>
        int currentTab;
        /// <summary>
        /// True while a send or remote-session start runs in the background; SetBusy is its only
        /// writer, and both entry points return early while it is set.
        /// </summary>
        bool busy;

        /// <summary>
        /// Every control sits at fixed pixel positions; the help, admin and result panels share one
        /// rectangle below the tab buttons, and ShowTab decides which is visible.
        /// </summary>
        public SupportForm()
        {
            Text = "VALBEZA Support";
            Icon = Branding.AppIcon();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(500, 640);
            BackColor = Branding.Paper;
            Font = Branding.Ui(10);
            ShowInTaskbar = true;

            // Bottom right, above the taskbar.
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Width and Height include the window border, so the whole window, not just its client
            // area, ends 12 pixels in from the working area's right and bottom edges.
            Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);

            BuildHeader();
            BuildSwitcher();
            BuildHelp();
            BuildAdmin();
            BuildDone();

            // Runs once per form; the user can overwrite the guess before sending.
            name.Text = GuessName();
            ShowTab(0);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into a hide; other reasons, such as Windows shutting
            // down, still let the form close.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            base.OnFormClosing(e);
        }

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetUserNameEx(int nameFormat, StringBuilder name, ref uint size);

        /// <summary>
        /// Prefers the name returned by GetUserNameEx into a 256-character buffer. If that call
        /// fails, returns an empty string or throws, for example because the DLL can't be loaded,
        /// it falls back to the login name. Dots and underscores become spaces and the result is
        /// title-cased, so "ab_cd.ef" becomes "Ab Cd Ef".
        /// </summary>
        private static string GuessName()
        {
            try
            {
                var sb = new StringBuilder(256);
                uint len = 256;
                if (GetUserNameEx(3, sb, ref len) != 0 && sb.Length > 0) return sb.ToString();
            }
            catch { }
            string raw = Environment.UserName.Replace('.', ' ').Replace('_', ' ');
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(raw.ToLowerInvariant());
        }

        /// <summary>
        /// The 92-pixel band spans the full client width and ends above the name caption at y 104.
        /// </summary>
        void BuildHeader()
        {
            var head = new Panel { Dock = DockStyle.None, Bounds = new Rectangle(0, 0, 500, 92), BackColor = Branding.Forest };
            var logo = new PictureBox { Image = Branding.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 18, 56, 56), BackColor = Color.Transparent };
            var title = new Label { Text = "VALBEZA Support", ForeColor = Branding.Lime, Font = Branding.Ui(18, FontStyle.Bold), AutoSize = true, Location = new Point(88, 16), BackColor = Color.Transparent };
            var subtitle = new Label { Text = "Tell us what's wrong. Robin is notified right away.", ForeColor = ColorTranslator.FromHtml("#BFD0BB"), Font = Branding.Ui(9.5F), AutoSize = true, Location = new Point(90, 54), BackColor = Color.Transparent };
            head.Controls.AddRange(new Control[] { logo, title, subtitle });
            Controls.Add(head);
        }

        /// <summary>
        /// ShowTab also applies this to the inactive tab button, so changing it changes the tab
        /// look too.
        /// </summary>
        void StyleSecondary(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.White;
            b.ForeColor = Branding.Forest;
            b.FlatAppearance.BorderColor = Branding.Rule;
            b.FlatAppearance.BorderSize = 1;
            b.Font = Branding.Ui(9.5F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Also marks the active tab button; its 10.5 bold font is overridden by ShowTab for the
        /// tabs.
        /// </summary>
        void StylePrimary(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Branding.Forest;
            b.ForeColor = Branding.Lime;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Branding.Forest2;
            b.Font = Branding.Ui(10.5F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
        }

        Label Caption(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Branding.Muted, Font = Branding.Ui(9.5F, FontStyle.Bold), BackColor = Color.Transparent };
        }

        void StyleInput(Control c)
        {
            c.Font = Branding.Ui(10.5F);
            c.ForeColor = Branding.Ink;
            // Only text boxes get a border here; the combo boxes keep their default frame.
            if (c is TextBox) ((TextBox)c).BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// The name box, tab buttons and status line are added straight to the form, so they stay
        /// put while the panels below are swapped; the status line at y 596 sits just under the
        /// panels, which end at y 592.
        /// </summary>
        void BuildSwitcher()
        {
            Controls.Add(Caption("Your name", 20, 104));
            name.Bounds = new Rectangle(20, 124, 460, 28);
            StyleInput(name);
            name.MaxLength = 80;
            Controls.Add(name);

            tabHelp.Text = "Get help";
            tabHelp.Bounds = new Rectangle(20, 164, 226, 34);
            tabAdmin.Text = "Request admin rights";
            tabAdmin.Bounds = new Rectangle(254, 164, 226, 34);
            tabHelp.Click += delegate { ShowTab(0); };
            tabAdmin.Click += delegate { ShowTab(1); };
            Controls.Add(tabHelp);
            Controls.Add(tabAdmin);

            status.Bounds = new Rectangle(20, 596, 460, 36);
            status.ForeColor = Branding.Muted;
            status.Font = Branding.Ui(9.5F);
            status.Text = "Or call VALBEZA: " + Config.Phone;
            Controls.Add(status);
        }

        void BuildHelp()
        {
            // Same bounds as the admin and result panels; visibility alone decides which one
            // shows.
            helpPanel.Bounds = new Rectangle(0, 208, 500, 384);
            helpPanel.BackColor = Branding.Paper;

            helpPanel.Controls.Add(Caption("What's wrong?", 20, 0));
            problem.Bounds = new Rectangle(20, 20, 460, 104);
            problem.Multiline = true;
            problem.ScrollBars = ScrollBars.Vertical;
            problem.MaxLength = 2000;
            StyleInput(problem);
            helpPanel.Controls.Add(problem);

            helpPanel.Controls.Add(Caption("How urgent is it?", 20, 134));
            urgency.Bounds = new Rectangle(20, 154, 300, 28);
            urgency.DropDownStyle = ComboBoxStyle.DropDownList;
            // UrgencyText and UrgencyValue are parallel, so index 1 shows "Normal" and sends
            // "normal".
            urgency.Items.AddRange(UrgencyText);
            urgency.SelectedIndex = 1;
            StyleInput(urgency);
            helpPanel.Controls.Add(urgency);

            shotBtn.Text = "Attach a screenshot";
            shotBtn.Bounds = new Rectangle(20, 198, 170, 32);
            StyleSecondary(shotBtn);
            shotBtn.Click += delegate { TakeScreenshot(); };

            shotClear.Text = "Remove";
            shotClear.Bounds = new Rectangle(196, 198, 80, 32);
            StyleSecondary(shotClear);
            shotClear.Visible = false;
            // Setting the field alone would leave a stale label; UpdateShot brings the label and
            // buttons back in line.
            shotClear.Click += delegate { screenshot = null; UpdateShot(); };

            shotLabel.Bounds = new Rectangle(284, 202, 200, 24);
            shotLabel.ForeColor = Branding.Leaf;
            shotLabel.Font = Branding.Ui(9.5F, FontStyle.Bold);
            helpPanel.Controls.Add(shotBtn);
            helpPanel.Controls.Add(shotClear);
            helpPanel.Controls.Add(shotLabel);

            helpPanel.Controls.Add(new Label { Text = "Please don't capture student records or passwords.", Bounds = new Rectangle(20, 234, 460, 20), ForeColor = Branding.Muted, Font = Branding.Ui(8.5F) });

            sendHelp.Text = "Send request";
            sendHelp.Bounds = new Rectangle(20, 266, 300, 44);
            StylePrimary(sendHelp);
            sendHelp.Click += delegate { Submit(false); };

            remote.Text = "Start remote session";
            remote.Bounds = new Rectangle(20, 316, 300, 34);
            StyleSecondary(remote);
            remote.Click += delegate { StartRemoteSession(); };

            helpPanel.Controls.Add(sendHelp);
            helpPanel.Controls.Add(remote);
            helpPanel.Controls.Add(new Label { Text = "The secure remote session opens after you allow it.", Bounds = new Rectangle(330, 266, 150, 84), ForeColor = Branding.Muted, Font = Branding.Ui(8.5F) });

            Controls.Add(helpPanel);
        }

        void BuildAdmin()
        {
            adminPanel.Bounds = new Rectangle(0, 208, 500, 384);
            adminPanel.BackColor = Branding.Paper;

            adminPanel.Controls.Add(new Label { Text = "Need to install or change something that asks for an administrator? Tell us what and why. This only sends a request to VALBEZA. Nothing changes on your computer.", Bounds = new Rectangle(20, 0, 460, 44), ForeColor = Branding.Muted, Font = Branding.Ui(9.5F) });

            adminPanel.Controls.Add(Caption("Which program or task?", 20, 52));
            program.Bounds = new Rectangle(20, 72, 460, 28);
            program.MaxLength = 120;
            StyleInput(program);
            adminPanel.Controls.Add(program);

            adminPanel.Controls.Add(Caption("Why do you need it?", 20, 110));
            reason.Bounds = new Rectangle(20, 130, 460, 84);
            reason.Multiline = true;
            reason.ScrollBars = ScrollBars.Vertical;
            reason.MaxLength = 1000;
            StyleInput(reason);
            adminPanel.Controls.Add(reason);

            adminPanel.Controls.Add(Caption("How urgent is it?", 20, 224));
            urgencyA.Bounds = new Rectangle(20, 244, 300, 28);
            urgencyA.DropDownStyle = ComboBoxStyle.DropDownList;
            urgencyA.Items.AddRange(UrgencyText);
            urgencyA.SelectedIndex = 1;
            StyleInput(urgencyA);
            adminPanel.Controls.Add(urgencyA);

            sendAdmin.Text = "Send admin request";
            sendAdmin.Bounds = new Rectangle(20, 296, 300, 44);
            StylePrimary(sendAdmin);
            sendAdmin.Click += delegate { Submit(true); };
            adminPanel.Controls.Add(sendAdmin);

            Controls.Add(adminPanel);
        }

        void BuildDone()
        {
            donePanel.Bounds = new Rectangle(0, 208, 500, 384);
            donePanel.BackColor = Branding.Paper;
            // Starts hidden; only Finished shows it, and ShowTab hides it again.
            donePanel.Visible = false;
            doneTitle.Bounds = new Rectangle(20, 40, 460, 36);
            doneTitle.Font = Branding.Ui(16, FontStyle.Bold);
            doneTitle.ForeColor = Branding.Forest;
            doneText.Bounds = new Rectangle(20, 90, 460, 120);
            doneText.Font = Branding.Ui(10.5F);
            doneText.ForeColor = Branding.Ink;
            doneClose.Text = "Close";
            doneClose.Bounds = new Rectangle(20, 230, 160, 40);
            StylePrimary(doneClose);
            // Hides the window first, then restores the last tab, so the next opening shows the
            // input form instead of the old result.
            doneClose.Click += delegate { Hide(); ShowTab(currentTab); };
            donePanel.Controls.AddRange(new Control[] { doneTitle, doneText, doneClose });
            Controls.Add(donePanel);
        }

        /// <summary>
        /// Undoes what Finished changed: hides the result panel, shows the chosen input panel,
        /// brings back both tab buttons and re-enables the name box.
        /// </summary>
        public void ShowTab(int tab)
        {
            currentTab = tab;
            donePanel.Visible = false;
            helpPanel.Visible = (tab == 0);
            adminPanel.Visible = (tab == 1);
            tabHelp.Visible = true;
            tabAdmin.Visible = true;
            name.Enabled = true;
            if (tab == 0) { StylePrimary(tabHelp); StyleSecondary(tabAdmin); }
            else { StyleSecondary(tabHelp); StylePrimary(tabAdmin); }
            // Both style helpers set their own font sizes, so the tab buttons are forced back to
            // one size afterward.
            tabHelp.Font = tabAdmin.Font = Branding.Ui(9.5F, FontStyle.Bold);
        }

        void UpdateShot()
        {
            if (screenshot == null)
            {
                shotLabel.Text = "";
                shotClear.Visible = false;
                shotBtn.Text = "Attach a screenshot";
            }
            else
            {
                // Integer division rounds down, so 900 bytes shows as 0 KB and 1,300,000 bytes as
                // 1269 KB.
                shotLabel.Text = "Attached (" + (screenshot.Length / 1024) + " KB)";
                shotClear.Visible = true;
                shotBtn.Text = "Retake screenshot";
            }
        }

        /// <summary>
        /// Makes the form fully transparent, pumps pending messages and waits 350 ms so the window
        /// has left the screen before capturing. Opacity and focus come back in finally even on
        /// failure. If capture or encoding throws, the previous screenshot is kept.
        /// </summary>
        void TakeScreenshot()
        {
            try
            {
                Opacity = 0.0;
                Application.DoEvents();
                Thread.Sleep(350);
                var bounds = Screen.PrimaryScreen.Bounds;
                using (var bmp = new Bitmap(bounds.Width, bounds.Height))
                {
                    // Captures only the primary screen, copying from its top-left corner to the
                    // bitmap's origin.
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    screenshot = EncodeJpeg(bmp);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not take a screenshot: " + ex.Message, "VALBEZA Support"); }
            finally { Opacity = 1.0; Activate(); }
            UpdateShot();
        }

        /// <summary>
        /// Images wider than 1600 pixels are scaled to 1600 keeping the aspect ratio, so 2560x1440
        /// becomes 1600x900 (1440 * 1600 / 2560). The encoder then tries quality 70, 55, 40 and 30
        /// and stops at the first result of at most 1,300,000 bytes. If none fits, the quality-30
        /// bytes are returned anyway.
        /// </summary>
        static byte[] EncodeJpeg(Bitmap src)
        {
            int max = 1600;
            Bitmap cur = src;
            Bitmap scaled = null;
            if (src.Width > max)
            {
                scaled = new Bitmap(max, src.Height * max / src.Width);
                using (var g = Graphics.FromImage(scaled)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(src, 0, 0, scaled.Width, scaled.Height); }
                cur = scaled;
            }
            // First throws when no installed encoder reports image/jpeg; the caller's catch shows
            // that as a message.
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
            byte[] result = null;
            foreach (long q in new long[] { 70, 55, 40, 30 })
            {
                using (var ms = new MemoryStream())
                using (var ep = new EncoderParameters(1))
                {
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
                    cur.Save(ms, codec, ep);
                    result = ms.ToArray();
                }
                if (result.Length <= 1300000) break;
            }
            // Only the scaled copy is disposed here; the source bitmap belongs to the caller.
            if (scaled != null) scaled.Dispose();
            return result;
        }

        void SetBusy(bool b, string msg)
        {
            busy = b;
            sendHelp.Enabled = sendAdmin.Enabled = shotBtn.Enabled = remote.Enabled = !b;
            // A null message restores the default contact line; the name box and tab buttons stay
            // enabled while busy.
            status.Text = msg ?? ("Or call VALBEZA: " + Config.Phone);
        }

        /// <summary>
        /// Runs on the UI thread up to the queued work item. Validation failures return before any
        /// state changes, and the background work reports back only through Finished.
        /// </summary>
        void Submit(bool admin)
        {
            if (busy) return;
            string who = name.Text.Trim();
            if (who.Length == 0) { MessageBox.Show(this, "Please type your name.", "VALBEZA Support"); name.Focus(); return; }

            var payload = new Dictionary<string, object>();
            payload["type"] = admin ? "admin" : "support";
            // A fresh id per click; a failed send handed to Sender.Queue carries the same
            // dictionary and so the same id.
            payload["requestId"] = Guid.NewGuid().ToString();
            payload["name"] = who;
            payload["device"] = Environment.MachineName;
            payload["windowsUser"] = Environment.UserDomainName + "\\" + Environment.UserName;
            payload["website"] = ""; // honeypot

            if (admin)
            {
                // Both fields are trimmed first, so a reason of "ok" or spaces around two letters
                // is rejected.
                if (program.Text.Trim().Length == 0 || reason.Text.Trim().Length < 3)
                {
                    MessageBox.Show(this, "Please tell us which program or task, and why.", "VALBEZA Support"); return;
                }
                payload["program"] = program.Text.Trim();
                payload["reason"] = reason.Text.Trim();
                // Math.Max turns a missing selection (-1) into index 0, which sends "low".
                payload["urgency"] = UrgencyValue[Math.Max(0, urgencyA.SelectedIndex)];
            }
            else
            {
                if (problem.Text.Trim().Length < 3)
                {
                    MessageBox.Show(this, "Please describe what's wrong.", "VALBEZA Support"); problem.Focus(); return;
                }
                payload["problem"] = problem.Text.Trim();
                payload["urgency"] = UrgencyValue[Math.Max(0, urgency.SelectedIndex)];
                // Base64 grows the data by about a third: a 1,300,000-byte JPEG becomes 1,733,336
                // characters.
                if (screenshot != null) payload["screenshot"] = Convert.ToBase64String(screenshot);
            }

            // Set before queuing the work, so a second click can't start a duplicate send.
            SetBusy(true, "Sending...");
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                var result = Sender.Post(payload);
                // Only failures marked retryable are saved for later; others are just reported.
                if (!result.Ok && result.Retryable) Sender.Queue(payload);
                // Finished touches controls, so it is marshalled back to the form's UI thread.
                BeginInvoke((Action)(delegate { Finished(result, admin); }));
            });
        }

        /// <summary>
        /// Both an accepted send and a saved-for-retry send clear the inputs and the screenshot. A
        /// rejected send keeps them so the user can try again after closing. The name box stays
        /// disabled until ShowTab runs.
        /// </summary>
        void Finished(SendResult r, bool admin)
        {
            SetBusy(false, null);
            helpPanel.Visible = adminPanel.Visible = false;
            tabHelp.Visible = tabAdmin.Visible = false;
            name.Enabled = false;
            donePanel.Visible = true;
            if (r.Ok)
            {
                doneTitle.Text = admin ? "Admin request sent" : "Request sent";
                // An empty Ref leaves out the reference line and starts with the follow-up text.
                doneText.Text = (r.Ref.Length > 0 ? "Reference #" + r.Ref + "\r\n\r\n" : "")
                    + (admin ? "VALBEZA will review it. Nothing has been changed on your computer." : "Robin has been notified and will follow up.")
                    + "\r\n\r\nUrgent? Call " + Config.Phone + ".";
                problem.Clear(); program.Clear(); reason.Clear(); screenshot = null; UpdateShot();
            }
            else if (r.Retryable)
            {
                doneTitle.Text = "Saved - will send automatically";
                doneText.Text = "We couldn't reach the support service right now. Your request is saved on this computer and will be sent as soon as the connection is back.\r\n\r\nUrgent? Call " + Config.Phone + ".";
                problem.Clear(); program.Clear(); reason.Clear(); screenshot = null; UpdateShot();
            }
            else
            {
                doneTitle.Text = "Couldn't send";
                doneText.Text = (r.Message ?? "The request was not accepted.") + "\r\n\r\nPlease call " + Config.Phone + ".";
            }
        }

        /// <summary>
        /// Index-aligned with UrgencyValue; reordering one array without the other changes what is
        /// sent.
        /// </summary>
        static readonly string[] UrgencyText = new string[] { "I can wait a few days", "Normal", "I need help soon", "Urgent - I can't work" };
        static readonly string[] UrgencyValue = new string[] { "low", "normal", "high", "urgent" };

        /// <summary>
        /// Uses a machine-wide copy under common application data when present. Otherwise it uses a
        /// per-user copy under local application data, downloaded when missing or last written more
        /// than 7 days ago. The machine-wide copy is never re-downloaded.
        /// </summary>
        public void StartRemoteSession()
        {
            if (busy) return;
            SetBusy(true, "Getting the VALBEZA remote support tool...");
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string err = null;
                try
                {
                    // The OR adds TLS 1.2 to the process-wide protocol set without dropping
                    // protocols already allowed.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelbeDex");
                    Directory.CreateDirectory(dir);
                    string machineExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALBEZA Support", "SelbeDexAssistant.exe");
                    string userExe = Path.Combine(dir, "SelbeDexAssistant.exe");
                    string exe = File.Exists(machineExe) ? machineExe : userExe;
                    // Re-fetched at most once a week, so recipients aren't waiting on a download each time.
                    bool stale = exe == userExe && (DateTime.UtcNow - File.GetLastWriteTimeUtc(exe)).TotalDays > 7;
                    // When the machine-wide copy exists, stale is false and the file exists, so no
                    // download happens.
                    if (!File.Exists(exe) || stale)
                    {
                        using (var web = new System.Net.WebClient())
                        {
                            web.Headers[System.Net.HttpRequestHeader.UserAgent] = "SelbeDex/" + Config.Version;
                            // Downloading to a side file first means a failed or short download
                            // leaves the existing per-user copy untouched.
                            string tmp = userExe + ".part";
                            web.DownloadFile(Config.AssistantUrl, tmp);
                            // Anything under 500,000 bytes is treated as incomplete and never
                            // replaces the current copy.
                            if (new FileInfo(tmp).Length < 500000) throw new Exception("Download was incomplete.");
                            if (File.Exists(userExe)) File.Delete(userExe);
                            File.Move(tmp, userExe);
                            exe = userExe;
                        }
                    }
                    // Launched through the shell.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = exe, UseShellExecute = true });
                }
                catch (Exception e) { err = e.Message; }
                // Results return to the UI thread; busy is cleared whether the launch worked or
                // not.
                BeginInvoke((Action)(delegate
                {
                    SetBusy(false, null);
                    if (err != null) MessageBox.Show(this, "Couldn't start the remote support tool: " + err + "\r\n\r\nPlease call " + Config.Phone + ".", "VALBEZA Support");
                    else status.Text = "Remote support tool started. Follow the prompts, then tell VALBEZA you're ready.";
                }));
            });
        }
    }
}
