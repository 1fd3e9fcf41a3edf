using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using TalteVik.Client;
using Xunit;

namespace TalteVik.Tests
{
    public class ConnectTests : UiTest
    {
        const string Endpoint = "127.0.0.1:10801";

        MainForm SignedIn()
        {
            MainForm f = Open();
            Fill(f, "desk.register", NewName(), "pw");
            return f;
        }

        static void Connect(MainForm f)
        {
            Ui.Run(() => Ui.Click(f, "desk.connect"), () => Ui.Get<Label>(f, "_connState").Text.Contains("Exit IP"));
        }

        [Fact]
        public void ConnectTurnsTheProxyOnThroughTheChosenLineAndDisconnectTurnsItOff()
        {
            MainForm f = SignedIn();
            Connect(f);
            Assert.Equal("Connected · Exit IP: 127.0.0.1", Ui.Get<Label>(f, "_connState").Text);
            Assert.Equal(Endpoint, SysProxy.ReadCurrent());
            var web = new WebClient { Proxy = new WebProxy("http://" + Endpoint) };
            Assert.Equal("127.0.0.1", web.DownloadString("http://ip-api.com/line?fields=query"));
            Process bridge = Ui.Get<Process>(f, "_bridge");
            Assert.Contains("-socks 127.0.0.1:18643 ", bridge.StartInfo.Arguments);
            // The client disposes its own handle on disconnect, so the wait below uses another.
            bridge = Process.GetProcessById(bridge.Id);

            Ui.Run(() => Ui.Click(f, "desk.disconnect"));
            Assert.Equal("", SysProxy.ReadCurrent());
            Assert.True(bridge.WaitForExit(3000));

            Ui.Get<ComboBox>(f, "_lineBox").SelectedIndex = 1;
            Connect(f);
            Assert.Contains("-socks 127.0.0.1:18644 ", Ui.Get<Process>(f, "_bridge").StartInfo.Arguments);
            // A language switch keeps the connection and shows it.
            Ui.Run(() => Ui.Get<ComboBox>(f, "_langBox").SelectedIndex = 1);
            Assert.Equal("已连接 · 系统代理已开启", Ui.Get<Label>(f, "_connState").Text);
            Assert.Equal("", Exit(f));
        }

        [Fact]
        public void ConnectRefusesAnExpiredAccountAndAMissingBridge()
        {
            System.Environment.SetEnvironmentVariable("TALTEVIK_SERVER", Servers.ExpiredUrl);
            MainForm f = SignedIn();
            Assert.Equal("Cannot connect: Your account has expired. Please renew to connect.\n\nYou can click Connect again later.",
                Assert.Single(Ui.Run(() => Ui.Click(f, "desk.connect"))));

            System.Environment.SetEnvironmentVariable("TALTEVIK_SERVER", Servers.Url);
            f = SignedIn();
            string bridge = Path.Combine(Ui.Dir, "qingti-proxy.exe");
            File.Move(bridge, bridge + ".away");
            try
            {
                Assert.StartsWith("Cannot connect: qingti-proxy.exe not found.", Assert.Single(Ui.Run(() => Ui.Click(f, "desk.connect"))));
            }
            finally { File.Move(bridge + ".away", bridge); }
            Assert.Equal("", SysProxy.ReadCurrent());
        }

        [Fact]
        public void WhileConnectedAChangedProxyIsPutBackAndADeadBridgeDisconnects()
        {
            MainForm f = SignedIn();
            Connect(f);
            SysProxy.Enable("127.0.0.1:3128");
            Ui.Run(() => { }, () => SysProxy.ReadCurrent() == Endpoint);
            Assert.Equal(Endpoint, SysProxy.ReadCurrent());

            Ui.Run(() => Ui.Get<Process>(f, "_bridge").Kill(), () => !Ui.Get<bool>(f, "_on"));
            Assert.Equal("", SysProxy.ReadCurrent());
            Assert.Equal("Proxy process exited", Ui.Get<Label>(f, "_connState").Text);
        }
    }
}
