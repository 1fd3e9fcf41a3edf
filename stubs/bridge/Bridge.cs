// Stand-in for qingti-proxy.exe, the local bridge that the client starts, which cannot be had here.
// A local HTTP proxy (CONNECT and absolute-URI requests) whose every connection goes through the
// line's SOCKS5 gateway with the account's credentials, the destination name left unresolved.
// Flags, as MainForm passes them:
//   -listen 127.0.0.1:PORT -socks HOST:PORT -user U -pass P -parent-pid N -disable-proxy-on-exit
// It exits when the parent process is gone, first clearing the system proxy (src/SysProxy.cs)
// when -disable-proxy-on-exit is given. It prints nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TalteVik.Client;

namespace TalteVik.Stubs
{
    static class Bridge
    {
        static string _socksHost, _user = "", _pass = "";
        static int _socksPort;

        static void Main(string[] args)
        {
            string listen = "127.0.0.1:10801";
            int parent = 0;
            bool clearProxy = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-listen": listen = args[++i]; break;
                    case "-socks": _socksHost = args[++i]; break;
                    case "-user": _user = args[++i]; break;
                    case "-pass": _pass = args[++i]; break;
                    case "-parent-pid": parent = int.Parse(args[++i]); break;
                    case "-disable-proxy-on-exit": clearProxy = true; break;
                }
            }
            _socksHost = Net.SplitHostPort(_socksHost, out _socksPort);
            int port;
            Net.Serve(new TcpListener(IPAddress.Parse(Net.SplitHostPort(listen, out port)), port), Handle);
            while (parent == 0 || Alive(parent)) Thread.Sleep(500);
            if (clearProxy) SysProxy.Disable();
        }

        static bool Alive(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid)) return !p.HasExited;
            }
            catch (ArgumentException) { return false; }
        }

        static void Handle(TcpClient client)
        {
            Stream s = client.GetStream();
            string[] head = Net.ReadHead(s).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = head[0].Split(' ');
            TcpClient upstream;
            try
            {
                if (request[0] == "CONNECT")
                {
                    int port;
                    upstream = Socks(Net.SplitHostPort(request[1], out port), port);
                    Send(s, "HTTP/1.1 200 Connection established\r\n\r\n");
                }
                else
                {
                    // An absolute URI goes on in origin form, without the proxy's own headers.
                    var uri = new Uri(request[1]);
                    upstream = Socks(uri.Host, uri.Port);
                    string rest = string.Join("\r\n", head.Skip(1).Where(h => !h.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)));
                    Send(upstream.GetStream(), request[0] + " " + uri.PathAndQuery + " " + request[2] + "\r\n" + rest);
                }
            }
            catch (Exception)
            {
                Send(s, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                client.Close();
                return;
            }
            Net.Relay(client, upstream);
        }

        static void Send(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        // SOCKS5 CONNECT with username/password auth; the name is handed to the gateway as it is.
        static TcpClient Socks(string host, int port)
        {
            var c = new TcpClient(_socksHost, _socksPort);
            Stream s = c.GetStream();
            Net.Write(s, 5, 1, 2);
            if (Net.ReadExact(s, 2)[1] != 2) throw new IOException("gateway refused the auth method");
            byte[] user = Encoding.UTF8.GetBytes(_user), pass = Encoding.UTF8.GetBytes(_pass), name = Encoding.ASCII.GetBytes(host);
            Net.Write(s, new byte[] { 1, (byte)user.Length }.Concat(user).Concat(new[] { (byte)pass.Length }).Concat(pass).ToArray());
            if (Net.ReadExact(s, 2)[1] != 0) throw new IOException("gateway refused the credentials");
            Net.Write(s, new byte[] { 5, 1, 0, 3, (byte)name.Length }.Concat(name).Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray());
            byte[] reply = Net.ReadExact(s, 4);
            Net.ReadExact(s, (reply[3] == 4 ? 16 : reply[3] == 3 ? s.ReadByte() : 4) + 2);
            if (reply[1] != 0) throw new IOException("gateway answered " + reply[1]);
            return c;
        }
    }
}
