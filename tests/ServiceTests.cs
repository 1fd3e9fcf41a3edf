/*
 * Exercises invites, broadcast notices and support tickets against the first server. Each test
 * registers a fresh user, clicks buttons and asserts on the message boxes Ui.Run returns as
 * "caption: text".
 */
using System.Linq;
using System.Windows.Forms;
using TalteVik.Client;
using Xunit;

namespace TalteVik.Tests
{
    public class ServiceTests : UiTest
    {
        [Fact]
        public void CreateInviteCopiesTheShareTextAndTheRecordsShowIt()
        {
            MainForm f = Open();
            Fill(f, "desk.register", NewName(), "pw");
            Assert.Equal("Invite records: No invites yet.", Assert.Single(Ui.Run(() => Ui.Click(f, "desk.viewInvites"))));
            // The fifth space-separated word of the message box is taken as the invite code. The
            // clipboard must then hold the share sentence and the link built from that code.
            string code = Assert.Single(Ui.Run(() => Ui.Click(f, "desk.copyShare"))).Split(' ')[4];
            Assert.Equal("Sign up with my invite code " + code + " and we both get 15 days: " + Servers.Url + "/me?invite=" + code, Clipboard.GetText());
            // TrimEnd drops trailing whitespace after the record's "unused" state.
            Assert.Equal("Invite records: " + code + "  unused", Ui.Run(() => Ui.Click(f, "desk.viewInvites")).Single().TrimEnd());
        }

        [Fact]
        public void NoticesAreShownOnceThenMarkedRead()
        {
            MainForm f = Open();
            var shown = Fill(f, "desk.register", NewName(), "pw");
            // The notice appears once, at registration. The later check reports no messages, which
            // shows it was marked read.
            Assert.Equal("New messages: [Notice] " + Servers.Notice, shown.Single().TrimEnd());
            Assert.Equal("1 new message(s)", Ui.Get<Label>(f, "_notice").Text);
            Assert.Equal("Announcements / Support: No messages.", Ui.Run(() => Ui.Click(f, "desk.checkUpdate")).Single());
        }

        [Fact]
        public void SupportRefusesAnEmptyQuestionAndSendsATicket()
        {
            MainForm f = Open();
            Fill(f, "desk.register", NewName(), "pw");
            // The handler first submits the empty box to get the refusal, then fills the dialog's
            // single TextBox and submits again. Both message boxes come back in that order.
            var shown = Ui.Run(() => Ui.Click(f, "desk.contactSupport"), null, dialog =>
            {
                Ui.Click(dialog, "desk.submit");
                Ui.All(dialog).OfType<TextBox>().Single().Text = "The line is slow";
                Ui.Click(dialog, "desk.submit");
            });
            Assert.Equal(2, shown.Count);
            Assert.Equal("Contact support: Please describe your issue first.", shown[0]);
            // The ticket number must be digits, followed by further text after the period.
            Assert.Matches(@"^Contact support: Submitted, ticket #\d+\. ", shown[1]);
        }
    }
}
