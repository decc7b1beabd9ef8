// Stand-in for the MySQL 8 server the program's SQL is written for: MariaDB behind this front.
// Usage: MySql8Front <server-host> <server-port> <listen-port>
// It listens on 127.0.0.1:<listen-port> and passes every connection through to the MariaDB server,
// byte for byte in both directions, except: the server's greeting loses its SSL capability bit (the
// front must read the stream), and the client's COM_QUERY / COM_STMT_PREPARE packets (sequence id 0,
// under 16 MB) have their SQL rewritten by SqlRewriter and go on with their new length.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MySql8Front
{
    public static class Program
    {
        const int ClientSsl = 0x0800, ClientCompress = 0x0020;
        const int MaxPayload = 0xFFFFFF;

        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[1], out int serverPort) || !int.TryParse(args[2], out int listenPort))
            {
                Console.Error.WriteLine("usage: MySql8Front <server-host> <server-port> <listen-port>");
                return 2;
            }
            string serverHost = args[0];
            var listener = new TcpListener(IPAddress.Loopback, listenPort);
            listener.Start();
            Console.WriteLine($"MySql8Front: 127.0.0.1:{listenPort} -> {serverHost}:{serverPort}");
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client, serverHost, serverPort));
            }
        }

        static async Task Serve(TcpClient client, string serverHost, int serverPort)
        {
            using var server = new TcpClient();
            using (client)
            {
                try
                {
                    client.NoDelay = true;
                    await server.ConnectAsync(serverHost, serverPort);
                    server.NoDelay = true;
                    NetworkStream c = client.GetStream(), s = server.GetStream();
                    Task up = ClientToServer(c, s), down = ServerToClient(s, c);
                    await Task.WhenAny(up, down);
                }
                catch (Exception) { }
            }
        }

        // The greeting (server's first packet) loses CLIENT_SSL; the rest goes on unchanged.
        static async Task ServerToClient(NetworkStream s, NetworkStream c)
        {
            try
            {
                byte[] header = new byte[4];
                await s.ReadExactlyAsync(header);
                byte[] payload = new byte[header[0] | header[1] << 8 | header[2] << 16];
                await s.ReadExactlyAsync(payload);
                if (payload.Length > 0 && payload[0] == 0x0A)
                {
                    // protocol version, server version (NUL-terminated), thread id (4), auth data part 1 (8), filler (1), capabilities (2)
                    int i = Array.IndexOf(payload, (byte)0, 1) + 1 + 4 + 8 + 1;
                    if (i > 13 && i + 1 < payload.Length)
                        payload[i + 1] &= unchecked((byte)~(ClientSsl >> 8));
                }
                await c.WriteAsync(header);
                await c.WriteAsync(payload);
                await s.CopyToAsync(c);
            }
            catch (Exception) { }
        }

        // Client packets are read one by one; command packets of COM_QUERY (0x03) and COM_STMT_PREPARE (0x16)
        // get their SQL rewritten. Once the client asks for compression the stream goes on unread.
        static async Task ClientToServer(NetworkStream c, NetworkStream s)
        {
            try
            {
                byte[] header = new byte[4];
                bool first = true;
                while (true)
                {
                    await c.ReadExactlyAsync(header);
                    int length = header[0] | header[1] << 8 | header[2] << 16;
                    byte[] payload = new byte[length];
                    await c.ReadExactlyAsync(payload);
                    if (header[3] == 0 && length > 0 && length < MaxPayload && (payload[0] == 0x03 || payload[0] == 0x16))
                    {
                        // Latin-1 maps each byte to one char and back, so every byte outside the rewritten forms stays as it was.
                        string sql = Encoding.Latin1.GetString(payload, 1, length - 1);
                        string rewritten = SqlRewriter.Rewrite(sql);
                        if (rewritten != sql && rewritten.Length + 1 < MaxPayload)
                        {
                            byte[] changed = new byte[rewritten.Length + 1];
                            changed[0] = payload[0];
                            Encoding.Latin1.GetBytes(rewritten, 0, rewritten.Length, changed, 1);
                            payload = changed;
                            header[0] = (byte)payload.Length; header[1] = (byte)(payload.Length >> 8); header[2] = (byte)(payload.Length >> 16);
                        }
                    }
                    await s.WriteAsync(header);
                    await s.WriteAsync(payload);
                    if (first)
                    {
                        first = false;
                        if (header[3] == 1 && payload.Length >= 4 && (payload[0] & ClientCompress) != 0)
                        {
                            await c.CopyToAsync(s);
                            return;
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
