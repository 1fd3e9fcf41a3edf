using System.Linq;
using System.Windows.Forms;
using TalteVik.Client;
using Xunit;

namespace TalteVik.Tests
{
    public class AccountTests : UiTest
    {
        [Fact]
        public void SignUpWithInviteGivesBothSidesDaysAndATakenNameIsRefused()
        {
            MainForm f = Open();
            string inviter = NewName(), invited = NewName();
            Fill(f, "desk.register", inviter, "pw1");
            Assert.Equal("Signed up, 3 days granted", Status(f));
            string code = Ui.Run(() => Ui.Click(f, "desk.createInvite")).Single(m => m.StartsWith("Invite ready")).Split(' ')[4];

            Ui.Click(f, "desk.switchAccount");
            Fill(f, "desk.register", invited, "pw2", code);
            Assert.Equal("Signed up, 15 days granted", Status(f));
            Ui.Click(f, "desk.switchAccount");
            Fill(f, "desk.login", inviter, "pw1");
            Assert.Equal("Signed in · 18 days left", Status(f));
            Assert.Contains("(incl. 15 bonus days)", Ui.Get<Label>(f, "_expiry").Text);

            Ui.Click(f, "desk.switchAccount");
            Fill(f, "desk.register", invited, "other");
            Assert.Equal("Sign-up failed: 这个账号已被注册", Status(f));
            Fill(f, "desk.register", NewName(), "pw3", code);
            Assert.Equal("Sign-up failed: 邀请码无效或已被使用", Status(f));
        }
    
        [Fact]
        public void SignInShowsTheAccountAndAWrongPasswordShowsTheServersMessage()
        {
            MainForm f = Open();
            string name = NewName();
            Fill(f, "desk.register", name, "right");
            Ui.Click(f, "desk.switchAccount");
            Fill(f, "desk.login", name, "wrong");
            Assert.Equal("Sign-in failed: 账号或口令错误", Status(f));
            Fill(f, "desk.login", name, "right");
            Assert.Equal("Signed in · 3 days left", Status(f));
            Assert.Equal(name, Ui.Get<Label>(f, "_acctName").Text);
            Assert.True(Ui.Get<GroupBox>(f, "_accountBox").Visible);
            Ui.AllButtonsUncovered(f);

            // A server that cannot be reached is a failed sign-in, not an error.
            System.Environment.SetEnvironmentVariable("TALTEVIK_SERVER", "http://127.0.0.1:1");
            f = Open();
            Fill(f, "desk.login", name, "right");
            Assert.Equal("Sign-in failed: 连不上服务器", Status(f));
        }

        [Fact]
        public void ResumeUsesTheStoredTokenDropsAnUnknownOneAndShowsExpiry()
        {
            string name = NewName();
            Fill(Open(), "desk.register", name, "pw");
            MainForm f = Open();
            Assert.Equal(name, Ui.Get<Label>(f, "_acctName").Text);
            Assert.Equal("Signed in · 3 days left", Status(f));

            // A server that cannot be reached keeps the token for the next start.
            System.Environment.SetEnvironmentVariable("TALTEVIK_SERVER", "http://127.0.0.1:1");
            Assert.StartsWith("Network error: ", Status(Open()));
            Assert.NotEqual("", Store.LoadToken());

            System.Environment.SetEnvironmentVariable("TALTEVIK_SERVER", Servers.Url);
            Store.SaveToken("unknown-token");
            f = Open();
            Assert.Equal("Your session has ended. Please sign in again.", Status(f));
            Assert.Equal("", Store.LoadToken());

            System.Environment.SetEnvironmentVariable("TALTEVIK_SERVER", Servers.ExpiredUrl);
            Fill(Open(), "desk.register", name, "pw");
            Assert.Equal("Account " + name + " has expired", Status(Open()));
        }

        [Fact]
        public void SignOutForgetsTheSession()
        {
            MainForm f = Open();
            Fill(f, "desk.register", NewName(), "pw");
            Ui.Click(f, "desk.switchAccount");
            Assert.True(Ui.Get<GroupBox>(f, "_loginBox").Visible);
            Assert.Equal("Please sign in", Status(f));
            Assert.Equal("", Store.LoadToken());
            Assert.Equal("", Store.LoadCredentials().Item1);
            Assert.Equal("Please sign up or sign in", Status(Open()));
        }

        [Fact]
        public void LinesAreListedAndTheChoiceIsKeptAcrossRuns()
        {
            MainForm f = Open();
            Fill(f, "desk.register", NewName(), "pw");
            ComboBox lines = Ui.Get<ComboBox>(f, "_lineBox");
            Assert.Equal(new[] { "Line-A", "Line-B" }, lines.Items.Cast<string>());
            Assert.Equal(18643, Ui.Get<int>(f, "_linePort"));
            lines.SelectedIndex = 1;
            f = Open();
            Assert.Equal(1, Ui.Get<ComboBox>(f, "_lineBox").SelectedIndex);
            Assert.Equal(18644, Ui.Get<int>(f, "_linePort"));
        }

        [Fact]
        public void RememberedCredentialsFillTheSignInBoxWhenNoTokenIsStored()
        {
            Store.SaveLast("last-user", "2030-01-01 00:00");
            MainForm f = Open();
            Assert.Equal("last-user", Ui.Get<TextBox>(f, "_user").Text);
            Store.SaveCredentials("remembered", "secret");
            f = Open();
            Assert.Equal("remembered", Ui.Get<TextBox>(f, "_user").Text);
            Assert.Equal("secret", Ui.Get<TextBox>(f, "_pass").Text);
        }
    }
}
