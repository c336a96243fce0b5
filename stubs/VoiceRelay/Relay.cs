// Stand-in for the voice relay server (not the real server): on one loopback port it takes UDP
// datagrams and WebSocket connections, and forwards each packet unchanged to every other client
// whose latest packet named the same interestGroup, never back to its sender.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VoiceRelay
{
    public sealed class Relay : IDisposable
    {
        sealed class Peer
        {
            internal string group;
            internal Func<byte[], Task> send;
        }

        readonly UdpClient udp;
        readonly TcpListener tcp;
        readonly ConcurrentDictionary<object, Peer> peers = new ConcurrentDictionary<object, Peer>();

        public Relay(int port)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            _ = ReceiveUdp();
            _ = AcceptWebSockets();
        }

        public void Dispose()
        {
            udp.Dispose();
            tcp.Stop();
        }

        /// <summary>
        /// Replies go out from the listening socket, since clients drop datagrams from any other
        /// endpoint.
        /// </summary>
        async Task ReceiveUdp()
        {
            while (true)
            {
                UdpReceiveResult datagram;
                try
                {
                    datagram = await udp.ReceiveAsync();
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                IPEndPoint from = datagram.RemoteEndPoint;
                Peer peer = peers.GetOrAdd(from, _ => new Peer { send = packet => udp.SendAsync(packet, packet.Length, from) });
                await Forward(peer, datagram.Buffer);
            }
        }

        async Task AcceptWebSockets()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await tcp.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Serve(client);
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string key = await ReadHandshake(stream);
                if (key == null)
                {
                    return;
                }
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
                using WebSocket socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                var sending = new SemaphoreSlim(1);
                var peer = new Peer
                {
                    send = async packet =>
                    {
                        await sending.WaitAsync();
                        try
                        {
                            await socket.SendAsync(packet, WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                        finally
                        {
                            sending.Release();
                        }
                    }
                };
                peers[socket] = peer;
                try
                {
                    var buffer = new byte[65536];
                    var message = new MemoryStream();
                    while (true)
                    {
                        WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            return;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            await Forward(peer, message.ToArray());
                            message.SetLength(0);
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    peers.TryRemove(socket, out _);
                }
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request and gives its Sec-WebSocket-Key, or null.
        /// </summary>
        static async Task<string> ReadHandshake(NetworkStream stream)
        {
            var request = new StringBuilder();
            var one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0 || request.Length > 16384)
                {
                    return null;
                }
                request.Append((char)one[0]);
            }
            return request.ToString().Split("\r\n")
                .Where(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring(line.IndexOf(':') + 1).Trim())
                .FirstOrDefault();
        }

        async Task Forward(Peer from, byte[] packet)
        {
            try
            {
                using JsonDocument json = JsonDocument.Parse(packet);
                from.group = json.RootElement.GetProperty("interestGroup").GetString();
            }
            catch (Exception)
            {
                return;
            }
            foreach (Peer peer in peers.Values.Where(p => p != from && p.group == from.group))
            {
                try
                {
                    await peer.send(packet);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
