/*
 * Drives the help tab end to end: validation, sending, the screenshot attachment, the offline
 * queue and the download of the remote-support tool. Each request that goes through is read back
 * from the shared service by number to check the fields the program wrote. Tests that need a
 * failing endpoint or download change the environment variables and restore them in finally, since
 * every later test in the collection reads them. The queue folder lies under the program's local
 * data folder and is emptied before the queue tests so leftover files don't change the counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelbeDex.Tests
{
    [Collection("app")]
    public class SendTests
    {
        readonly Service service;
        static readonly string QueueDir = Path.Combine(Ui.Local, "queue");

        public SendTests(Service service) { this.service = service; }

        static void Describe(SupportForm form, string problem)
        {
            Ui.Field<TextBox>(form, "name").Text = "Ada Teacher";
            Ui.Field<TextBox>(form, "problem").Text = problem;
        }

        /// <summary>
        /// Clicks send and waits for the done screen with the given title, then returns its body
        /// text.
        /// </summary>
        static string Sent(SupportForm form, string title)
        {
            Ui.Click(form, "sendHelp");
            Ui.Until(() => Ui.Field<Label>(form, "doneTitle").Text == title);
            return Ui.Field<Label>(form, "doneText").Text;
        }

        static void EmptyQueue()
        {
            if (Directory.Exists(QueueDir)) Directory.Delete(QueueDir, true);
        }

        [Fact]
        public void SendsAHelpRequestAndShowsItsReference()
        {
            using (var form = Ui.Open())
            {
                int before = service.Count;
                Describe(form, "The projector shows no picture");
                // A name of only a space must count as missing, and a two-letter problem as too
                // short; neither may reach the service.
                Ui.Field<TextBox>(form, "name").Text = " ";
                Assert.Equal(new[] { "Please type your name." }, Ui.Answer(() => Ui.Click(form, "sendHelp"), "OK"));
                Describe(form, "ab");
                Assert.Equal(new[] { "Please describe what's wrong." }, Ui.Answer(() => Ui.Click(form, "sendHelp"), "OK"));
                Assert.Equal(before, service.Count);

                Describe(form, "The projector shows no picture");
                var urgency = Ui.Field<ComboBox>(form, "urgency");
                // Chosen by item text; the request must carry this choice as "high".
                urgency.SelectedIndex = urgency.Items.IndexOf("I need help soon");
                string text = Sent(form, "Request sent");

                var ticket = service.Ticket(service.Count);
                Assert.Equal("support", ticket["type"]);
                Assert.Equal("The projector shows no picture", ticket["problem"]);
                Assert.Equal("high", ticket["urgency"]);
                // The shown reference is the service's number, equal to its file count, followed
                // by a CRLF line break.
                Assert.StartsWith("Reference #" + service.Count + "\r\n", text);
            }
        }

        [Fact]
        public void AttachesAScreenshotAsJpeg()
        {
            using (var form = Ui.Open())
            {
                var label = Ui.Field<Label>(form, "shotLabel");
                Ui.Click(form, "shotBtn");
                // One click attaches a capture at once and reports its size in whole KB; clearing
                // leaves the label empty.
                Assert.Matches(@"^Attached \(\d+ KB\)$", label.Text);
                Ui.Click(form, "shotClear");
                Assert.Equal("", label.Text);

                Ui.Click(form, "shotBtn");
                Describe(form, "The screen looks wrong");
                Sent(form, "Request sent");
                // The screenshot field is base64; the decoded bytes must load as an image whose
                // format is JPEG.
                var jpeg = Convert.FromBase64String((string)service.Ticket(service.Count)["screenshot"]);
                using (var image = Image.FromStream(new MemoryStream(jpeg)))
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
            }
        }

        [Fact]
        public void EncodeJpegScalesWideImagesTo1600Pixels()
        {
            var encode = typeof(SupportForm).GetMethod("EncodeJpeg", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // A 2400 by 600 bitmap is scaled by 1600/2400, so its height becomes 600 × 2/3 = 400
            // and the aspect ratio holds.
            using (var wide = new Bitmap(2400, 600))
            using (var image = Image.FromStream(new MemoryStream((byte[])encode.Invoke(null, new object[] { wide }))))
                Assert.Equal(new Size(1600, 400), image.Size);
        }

        [Fact]
        public void QueuesWhileOfflineAndSendsTheQueueLater()
        {
            EmptyQueue();
            string endpoint = Config.Endpoint;
            // Nothing listens on a fresh free port, so sending fails and the program must save the
            // request to the queue instead.
            Environment.SetEnvironmentVariable("SELBEDEX_ENDPOINT", "http://127.0.0.1:" + Service.FreePort() + "/api/request");
            using (var form = Ui.Open())
            {
                Describe(form, "The printer is offline");
                try { Sent(form, "Saved - will send automatically"); }
                finally { Environment.SetEnvironmentVariable("SELBEDEX_ENDPOINT", endpoint); }
            }
            Assert.Single(Directory.GetFiles(QueueDir));

            int before = service.Count;
            // With the endpoint restored, the retry must send the queued file and remove it; the
            // empty callback ignores the outcome.
            Sender.RetryQueued(delegate { });
            Ui.Until(() => Directory.GetFiles(QueueDir).Length == 0);
            Assert.Equal(before + 1, service.Count);
            Assert.Equal("The printer is offline", service.Ticket(service.Count)["problem"]);
        }

        [Fact]
        public void ARefusedRequestIsNotRetried()
        {
            // A filled website field makes the service answer 400 with this message; Post must
            // report it as neither sent nor retryable.
            var r = Sender.Post(new Dictionary<string, object> { { "type", "support" }, { "requestId", "1" }, { "name", "Bot" }, { "website", "http://spam.example" } });
            Assert.False(r.Ok);
            Assert.False(r.Retryable);
            Assert.Equal("The request was refused.", r.Message);
        }

        [Fact]
        public void QueueKeepsTheTwentyNewestFiles()
        {
            EmptyQueue();
            Directory.CreateDirectory(QueueDir);
            // Creates 25 old files ending in 10 to 34; adding one makes 26, so the six oldest (10
            // to 15) go and the first kept file ends in 16.
            for (int i = 10; i < 35; i++) File.WriteAllText(Path.Combine(QueueDir, "200001010000" + i + "-old.json"), "{}");

            Sender.Queue(new Dictionary<string, object> { { "requestId", "new" } });

            var kept = Directory.GetFiles(QueueDir).Select(Path.GetFileName).OrderBy(f => f).ToList();
            Assert.Equal(20, kept.Count);
            Assert.Equal("20000101000016-old.json", kept[0]);
            // The new file sorts after the fixed old prefix, so it is last.
            Assert.EndsWith("-new.json", kept[19]);
        }

        [Fact]
        public void StartsTheDownloadedRemoteSupportTool()
        {
            // The tool writes its log beside itself, so a log in the local data folder proves that
            // the downloaded copy there was started.
            string tool = Path.Combine(Ui.Local, "SelbeDexAssistant.exe"), started = Path.Combine(Ui.Local, "SelbeDexAssistant.log");
            foreach (var f in new[] { tool, started }) if (File.Exists(f)) File.Delete(f);
            using (var form = Ui.Open())
            {
                var status = Ui.Field<Label>(form, "status");
                Ui.Click(form, "remote");
                Ui.Until(() => status.Text.StartsWith("Remote support tool started. "));
                Assert.True(File.Exists(tool));
                Ui.Until(() => File.Exists(started));

                File.Delete(tool);
                // The service answers 404 for this path, which must show an error and leave no
                // tool file behind.
                Environment.SetEnvironmentVariable("SELBEDEX_ASSISTANT_URL", service.Url + "/missing");
                try
                {
                    var shown = Ui.Answer(() => Ui.Click(form, "remote"), "OK");
                    Assert.StartsWith("Couldn't start the remote support tool: ", shown.Single());
                }
                finally { Environment.SetEnvironmentVariable("SELBEDEX_ASSISTANT_URL", service.Url + "/assistant"); }
                Assert.False(File.Exists(tool));
            }
        }
    }
}
