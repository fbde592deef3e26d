/*
 * Provides shared test plumbing: a fixture that runs the support service program as a separate
 * mono process on a loopback port, and helpers that reach private form fields and pump the Windows
 * Forms message loop. The fixture points the program at the service through environment variables
 * and reads stored requests back from a temporary folder. Ui.Until and Ui.Answer keep the test
 * thread pumping messages, which lets asynchronous results and modal message boxes be handled
 * without a second thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Windows Forms wants one UI thread: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeDex.Tests
{
    /// <summary>The support service stand-in on a free loopback port, with the program pointed at it.</summary>
    public sealed class Service : IDisposable
    {
        public readonly string Url;
        /// <summary>
        /// A new folder per fixture, so the service starts numbering at 1 and Count equals the
        /// newest number.
        /// </summary>
        readonly string tickets = Path.Combine(Path.GetTempPath(), "selbedex-tickets-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public Service()
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SupportService.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + tickets + "\"") { UseShellExecute = false });
            // Waits until a TCP connection succeeds, so no test sends before the service listens.
            Ui.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
            // Set only after the service is reachable; tests that redirect these variables restore
            // them in finally.
            Environment.SetEnvironmentVariable("SELBEDEX_ENDPOINT", Url + "/api/request");
            Environment.SetEnvironmentVariable("SELBEDEX_ASSISTANT_URL", Url + "/assistant");
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back before the listener
            // is released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public int Count { get { return Directory.Exists(tickets) ? Directory.GetFiles(tickets, "*.json").Length : 0; } }

        public Dictionary<string, object> Ticket(int number)
        {
            // The length limit is lifted because a screenshot arrives in the request as a long
            // base64 string.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(tickets, number + ".json")));
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(tickets, true);
        }
    }

    /// <summary>
    /// Every class marked with this collection gets the same Service instance, created once and
    /// disposed after the last test.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<Service> { }

    static class Ui
    {
        public static readonly string Local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelbeDex");

        public static T Field<T>(object o, string name)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Only instance fields of the object's own type are found; a wrong name gives null
            // from GetField and a NullReferenceException here.
            return (T)o.GetType().GetField(name, flags).GetValue(o);
        }

        public static SupportForm Open()
        {
            var form = new SupportForm();
            form.Show();
            return form;
        }

        public static void Click(object owner, string button) { Field<Button>(owner, button).PerformClick(); }

        /// <summary>Pumps the UI until done() holds, for at most 30 s.</summary>
        public static void Until(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs act and answers the message boxes it shows, one button each in turn; returns their texts.
        /// </summary>
        public static List<string> Answer(Action act, params string[] buttons)
        {
            var texts = new List<string>();
            Form answered = null;
            // A message box is modal, so act blocks inside its message loop; this forms timer
            // still ticks there and clicks the buttons.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                // answered keeps a closing box from being answered twice, and once every given
                // button is used, further boxes are left open.
                if (box == null || box == answered || texts.Count == buttons.Length) return;
                answered = box;
                texts.Add(Field<string>(box, "msgbox_text"));
                // The text just added fixes the button index, and ampersands are stripped because
                // button texts carry mnemonic marks.
                Field<Button[]>(box, "buttons").First(b => b != null && b.Text.Replace("&", "") == buttons[texts.Count - 1]).PerformClick();
            };
            timer.Start();
            try
            {
                act();
                // Boxes shown after act returns are waited for too; fewer boxes than buttons ends
                // in the 30-second timeout.
                Until(() => texts.Count == buttons.Length);
            }
            finally { timer.Dispose(); }
            return texts;
        }
    }
}
