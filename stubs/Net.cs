// Socket helpers shared by the stand-ins in stubs/ (the account server with its gateway, and the
// bridge). Not part of the client.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace TalteVik.Stubs
{
    static class Net
    {
        // Reads an HTTP head up to the blank line, one byte at a time so that no body byte is taken.
        public static string ReadHead(Stream s)
        {
            var sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0 || sb.Length > 65536) throw new IOException("incomplete HTTP head");
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        public static byte[] ReadExact(Stream s, int count)
        {
            var buf = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(buf, got, count - got)) <= 0) throw new IOException("connection closed");
            return buf;
        }

        // Copies bytes both ways until either side closes, then closes both.
        public static void Relay(TcpClient a, TcpClient b)
        {
            using (a)
            using (b)
            {
                Stream sa = a.GetStream(), sb = b.GetStream();
                Task.WaitAny(sa.CopyToAsync(sb), sb.CopyToAsync(sa));
            }
        }

        // "host:port" into its host and port; the last colon counts.
        public static string SplitHostPort(string hostPort, out int port)
        {
            int colon = hostPort.LastIndexOf(':');
            port = int.Parse(hostPort.Substring(colon + 1));
            return hostPort.Substring(0, colon);
        }

        public static void Write(Stream s, params byte[] bytes)
        {
            s.Write(bytes, 0, bytes.Length);
        }

        // Accepts connections on a background thread, each handled on the thread pool.
        public static void Serve(TcpListener listener, Action<TcpClient> handle)
        {
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    Task.Run(() =>
                    {
                        try { handle(c); }
                        catch (Exception) { c.Close(); }
                    });
                }
            });
        }
    }
}
