/*
 * Tests the window's startup, the self-test mode, language switching and closing, including the
 * system proxy the client sets and clears. Most tests drive MainForm in-process. SelfTest instead
 * runs TalteVik.exe with --selftest as a child process and checks its output and exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TalteVik.Client;
using Xunit;

namespace TalteVik.Tests
{
    public class WindowTests : UiTest
    {
        [Fact]
        public void StartShowsWindowWithIconAndTrayAndClearsOnlyADeadLoopbackProxy()
        {
            // A loopback proxy nothing listens on, which startup must clear and log.
            SysProxy.Enable("127.0.0.1:1");
            MainForm f = Open();
            Assert.Equal("", SysProxy.ReadCurrent());
            Assert.Equal(32, f.Icon.Width);
            NotifyIcon tray = Ui.Get<NotifyIcon>(f, "_tray");
            Assert.True(tray.Visible);
            Assert.NotNull(tray.Icon);
            Assert.Contains("Qingti", Ui.All(f).Select(c => c.Text));
            Assert.True(Ui.Get<GroupBox>(f, "_loginBox").Visible);
            Assert.Contains("cleaned stale proxy: 127.0.0.1:1", Ui.Get<TextBox>(f, "_log").Text);

            // A loopback proxy that something still listens on is left alone.
            SysProxy.Enable("127.0.0.1:18280");
            // 18280 is the first server's port, so this proxy answers. It must be kept, and the
            // log holds only the server line.
            f = Open();
            Assert.Equal("127.0.0.1:18280", SysProxy.ReadCurrent());
            Assert.Equal("Server: " + Servers.Url, Ui.Get<TextBox>(f, "_log").Text);
        }

        [Fact]
        public void SelfTestChecksServerAndBridge()
        {
            // A reachable server gives exit code 0, and "2 lines" matches the two --line options
            // of that server. An unreachable one gives 1 and "server FAIL", while the bridge still
            // reports ok.
            Assert.Equal(0, SelfTest(Servers.Url, "server ok", "2 lines", "bridge ok"));
            Assert.Equal(1, SelfTest("http://127.0.0.1:1", "server FAIL", "bridge ok"));
        }

        [Fact]
        public void LanguageSwitchRebuildsEveryTextKeepsTheLineAndIsKeptAcrossRuns()
        {
            MainForm f = Open();
            string name = NewName();
            Fill(f, "desk.register", name, "pw");
            // A line is picked before the switch; afterwards it must still be selected with the
            // same item count.
            Ui.Get<ComboBox>(f, "_lineBox").SelectedIndex = 1;
            Ui.Run(() => Ui.Get<ComboBox>(f, "_langBox").SelectedIndex = 1);
            Assert.Contains("轻梯", Ui.All(f).Select(c => c.Text));
            Assert.StartsWith("已登录", Status(f));
            Assert.Equal("显示窗口", Ui.Get<ContextMenuStrip>(f, "_trayMenu").Items[0].Text);
            ComboBox lines = Ui.Get<ComboBox>(f, "_lineBox");
            Assert.Equal(2, lines.Items.Count);
            Assert.Equal(1, lines.SelectedIndex);
            // A window opened afterwards starts on the chosen language, showing the choice was
            // stored.
            Assert.Equal(1, Ui.Get<ComboBox>(Open(), "_langBox").SelectedIndex);

            // Both packs, signed in and signed out.
            NoRawKeys(f);
            Ui.Click(f, "desk.switchAccount");
            NoRawKeys(f);
            // Index 2 is checked signed out; the status after signing in is asserted in English.
            Ui.Run(() => Ui.Get<ComboBox>(f, "_langBox").SelectedIndex = 2);
            NoRawKeys(f);
            Fill(f, "desk.login", name, "pw");
            NoRawKeys(f);
            Assert.Equal("Signed in · 3 days left", Status(f));
        }

        static void NoRawKeys(MainForm f)
        {
            Assert.DoesNotContain(Ui.All(f), c => c.Text.Contains("desk."));
        }

        [Fact]
        public void ClosingHidesToTheTrayAndTheTrayExitTurnsTheProxyOff()
        {
            MainForm f = Open();
            Fill(f, "desk.register", NewName(), "pw");
            // Closing must hide the window, not dispose it.
            Ui.Run(() => f.Close());
            Assert.False(f.Visible);
            Assert.False(f.IsDisposed);
            ContextMenuStrip menu = Ui.Get<ContextMenuStrip>(f, "_trayMenu");
            Ui.Run(() => menu.Items[0].PerformClick());
            Assert.True(f.Visible);
            // Waits up to 15 s for the private _on flag rather than a fixed delay.
            Ui.Run(() => Ui.Click(f, "desk.connect"), () => Ui.Get<bool>(f, "_on"));
            Assert.Equal("127.0.0.1:10801", SysProxy.ReadCurrent());
            Assert.Equal("", Exit(f));
            Assert.True(f.IsDisposed);

            // A Windows logoff or shutdown is not held back by the tray and turns the proxy off.
            f = Open();
            Ui.Run(() => Ui.Click(f, "desk.connect"), () => Ui.Get<bool>(f, "_on"));
            var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            // Invoked by reflection because a real shutdown cannot be raised here. Cancel must
            // stay false and the proxy must be cleared.
            typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { shutdown });
            Assert.False(shutdown.Cancel);
            Assert.Equal("", SysProxy.ReadCurrent());
            f.Dispose();
        }

        static int SelfTest(string server, params string[] expected)
        {
            // Runs the built client from the test folder, reading its standard output.
            var info = new ProcessStartInfo(Path.Combine(Ui.Dir, "TalteVik.exe"), "--selftest") { UseShellExecute = false, RedirectStandardOutput = true };
            // Set on this child's start info only, unlike the in-process tests, which set it on
            // the test process.
            info.EnvironmentVariables["TALTEVIK_SERVER"] = server;
            using (Process p = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, the usual order to avoid blocking
                // on a full pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                foreach (string e in expected) Assert.Contains(e, output);
                return p.ExitCode;
            }
        }
    }
}
