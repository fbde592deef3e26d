/*
 * Drives the support window through its admin-request tab and checks both what reaches the local
 * support service and what the window shows. Each test opens its own form, fills text boxes by
 * private field name and presses buttons through reflection, then pumps the UI until the
 * confirmation appears. The sent request is read back from the service's folder by its number. A
 * refused form must leave that folder's file count unchanged.
 */
using System.Windows.Forms;
using Xunit;

namespace SelbeDex.Tests
{
    [Collection("app")]
    public class AdminTests
    {
        readonly Service service;

        /// <summary>
        /// xUnit hands in the one service shared by every class in the "app" collection, so request
        /// counts carry over between tests and each test compares against its own starting count.
        /// </summary>
        public AdminTests(Service service) { this.service = service; }

        static void Fill(SupportForm form, string program, string reason)
        {
            Ui.Field<TextBox>(form, "name").Text = "Ada Teacher";
            Ui.Field<TextBox>(form, "program").Text = program;
            Ui.Field<TextBox>(form, "reason").Text = reason;
        }

        [Fact]
        public void SendsAnAdminRequestFromItsTab()
        {
            using (var form = Ui.Open())
            {
                Ui.Click(form, "tabAdmin");
                Assert.True(Ui.Field<Panel>(form, "adminPanel").Visible);
                Assert.False(Ui.Field<Panel>(form, "helpPanel").Visible);

                Fill(form, "GeoGebra", "Needed for the maths lesson");
                Ui.Field<ComboBox>(form, "urgencyA").SelectedIndex = 3;
                Ui.Click(form, "sendAdmin");
                Ui.Until(() => Ui.Field<Label>(form, "doneTitle").Text == "Admin request sent");
                Assert.Contains("Nothing has been changed on your computer", Ui.Field<Label>(form, "doneText").Text);

                // The service numbers files upward from 1 in a fresh folder, so the count is also
                // the newest number: after three requests, 3.json holds this one.
                var ticket = service.Ticket(service.Count);
                Assert.Equal("admin", ticket["type"]);
                Assert.Equal("GeoGebra", ticket["program"]);
                Assert.Equal("Needed for the maths lesson", ticket["reason"]);
                Assert.Equal("urgent", ticket["urgency"]);

                Ui.Click(form, "doneClose");
                form.Show();
                Assert.True(Ui.Field<Button>(form, "tabHelp").Visible);
                Assert.True(Ui.Field<Button>(form, "tabAdmin").Visible);
            }
        }

        [Fact]
        public void AnAdminRequestNeedsAProgramAndAReason()
        {
            using (var form = Ui.Open())
            {
                Ui.Click(form, "tabAdmin");
                int before = service.Count;
                // Two cases: an empty program, and a reason of only two letters; both must show
                // the same message and send nothing.
                foreach (var missing in new[] { new[] { "", "Needed for the lesson" }, new[] { "GeoGebra", "ab" } })
                {
                    Fill(form, missing[0], missing[1]);
                    Assert.Equal(new[] { "Please tell us which program or task, and why." }, Ui.Answer(() => Ui.Click(form, "sendAdmin"), "OK"));
                }
                Assert.Equal(before, service.Count);
            }
        }
    }
}
