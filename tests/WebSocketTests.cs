/*
 * Drives the WebSocket client against a raw TCP server end on loopback. That server end writes the
 * upgrade answer and frame bytes by hand and unmasks what the client sends. Link connects the
 * client, captures its handshake request and answers it. It also records the client's status, data
 * and pong events as strings for the tests to wait on. The tests cover the handshake, text frames
 * both ways, extended lengths, fragments, ping and pong, and a close or refused upgrade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Janus.Comms;
using Xunit;

namespace Janus.Tests
{
    public class WebSocketTests
    {
        /// <summary>
        /// A WebSocket client joined to a server end on 127.0.0.1 that answers its upgrade as told.
        /// </summary>
        private class Link : IDisposable
        {
            public readonly WebSocket Client = new WebSocket();
            public readonly List<string> Events = new List<string>();
            public readonly string Request;
            /// <summary>
            /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            /// when connecting.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly NetworkStream _server;

            public const string Upgraded = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n";

            public Link(string upgradeAnswer = Upgraded)
            {
                _listener.Start();
                // Handlers may run off the test thread, so every record goes through Add, which
                // locks Events.
                Client.SocketStatusChange += (socket, status) => Add(status.ToString());
                Client.DataRX += (socket, data) => Add("RX " + Encoding.ASCII.GetString(data));
                Client.OnPong += socket => Add("PONG");
                // The listener is already running, so the connection waits in its backlog until
                // AcceptTcpClient takes it.
                Client.ConnectTo("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port, "/events");
                _server = _listener.AcceptTcpClient().GetStream();
                StringBuilder request = new StringBuilder();
                // Reads one byte at a time up to the blank line that ends the headers, so no byte
                // after the request is consumed.
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    request.Append((char)_server.ReadByte());
                }
                Request = request.ToString();
                Send(Encoding.Latin1.GetBytes(upgradeAnswer));
            }

            public List<string> Seen
            {
                // Returns a copy taken under the lock, so callers can search it while events keep
                // arriving.
                get { lock (Events) return Events.ToList(); }
            }

            public bool WaitFor(string seen)
            {
                return SpinWait.SpinUntil(() => Seen.Contains(seen), 5000);
            }

            public void Send(params byte[] bytes)
            {
                _server.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// A frame from the client as its first byte and its payload, unmasked.
            /// </summary>
            public (byte First, string Payload) ReadFrame()
            {
                byte[] head = Read(2);
                // The low seven bits hold the length, and 126 means a 16-bit big-endian length
                // follows; for example 0x01 0x2C gives 300.
                int length = head[1] & 0x7F;
                if (length == 126)
                {
                    byte[] extended = Read(2);
                    length = extended[0] << 8 | extended[1];
                }
                // Frames from the client must have the mask bit set.
                Assert.Equal(0x80, head[1] & 0x80);
                byte[] mask = Read(4);
                // Each payload byte is XORed with mask byte i % 4.
                byte[] payload = Read(length).Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray();
                return (head[0], Encoding.ASCII.GetString(payload));
            }

            private byte[] Read(int count)
            {
                byte[] bytes = new byte[count];
                for (int read = 0; read < count;)
                {
                    int got = _server.Read(bytes, read, count - read);
                    // A Read that returns 0 means the client ended the stream.
                    Assert.True(got > 0, "the client closed the link");
                    read += got;
                }
                return bytes;
            }

            private void Add(string seen)
            {
                lock (Events) Events.Add(seen);
            }

            public void Dispose()
            {
                _server.Close();
                _listener.Stop();
            }
        }

        /// <summary>
        /// Builds a masked frame with the given first byte and a fixed key. The length goes in the
        /// 7-bit field, so the text must stay under 126 bytes; for example "keep" gives a second
        /// byte of 0x84.
        /// </summary>
        private static byte[] Masked(byte first, string text)
        {
            byte[] mask = { 0x12, 0x34, 0x56, 0x78 };
            return new byte[] { first, (byte)(0x80 | text.Length) }.Concat(mask)
                .Concat(Encoding.ASCII.GetBytes(text).Select((b, i) => (byte)(b ^ mask[i % 4]))).ToArray();
        }

        [Fact]
        public void ClientUpgradesAndExchangesTextFrames()
        {
            using (Link link = new Link())
            {
                Assert.StartsWith("GET /events HTTP/1.1\r\n", link.Request);
                Assert.Contains("Upgrade: websocket\r\n", link.Request);
                Assert.Contains("Connection: Upgrade\r\n", link.Request);
                Assert.Contains("Sec-WebSocket-Version: 13\r\n", link.Request);
                // The key is 16 bytes in base64: 24 characters, the last two of them padding.
                Assert.Matches("Sec-WebSocket-Key: [A-Za-z0-9+/]{22}==\r\n", link.Request);
                Assert.True(link.WaitFor("CONNECTED"));

                byte[] command = Encoding.ASCII.GetBytes("volume 30");
                link.Client.SendData(command);
                // 0x81 is FIN plus the text opcode.
                Assert.Equal((0x81, "volume 30"), link.ReadFrame());
                link.Client.SendData(command);
                Assert.Equal((0x81, "volume 30"), link.ReadFrame());
                // Two identical frames and an unchanged buffer show that sending masks a copy, not
                // the caller's bytes.
                Assert.Equal("volume 30", Encoding.ASCII.GetString(command));

                // An unmasked 5-byte text frame from the server.
                link.Send(new byte[] { 0x81, 5 }.Concat(Encoding.ASCII.GetBytes("short")).ToArray());
                Assert.True(link.WaitFor("RX short"));
            }
        }

        [Fact]
        public void FrameSentWithTheUpgradeAnswerIsReceived()
        {
            // The frame follows the 101 answer in the same write, so the client must keep the
            // bytes it read past the headers.
            using (Link link = new Link(Link.Upgraded + "\u0081\u0005hello"))
            {
                Assert.True(link.WaitFor("RX hello"));
                Assert.Equal(new[] { "CONNECTED", "RX hello" }, link.Seen);
            }
        }

        [Fact]
        public void LongFramesAndFragmentedMessagesArriveWhole()
        {
            using (Link link = new Link())
            {
                Assert.True(link.WaitFor("CONNECTED"));
                string longText = new string('x', 300);
                // A second byte of 126 announces a 16-bit length, and 0x012C is 300.
                link.Send(new byte[] { 0x81, 126, 0x01, 0x2C }.Concat(Encoding.ASCII.GetBytes(longText)).ToArray());
                Assert.True(link.WaitFor("RX " + longText));

                // 0x01 is text without FIN, 0x00 is a continuation and 0x80 is the final
                // continuation; the client joins them into one message.
                link.Send(Masked(0x01, "Hello "));
                link.Send(Masked(0x00, "fragmented "));
                link.Send(Masked(0x80, "world"));
                Assert.True(link.WaitFor("RX Hello fragmented world"));
            }
        }

        [Fact]
        public void PingsArePongedBothWays()
        {
            using (Link link = new Link())
            {
                Assert.True(link.WaitFor("CONNECTED"));
                link.Send(Masked(0x89, "keep"));
                // A ping (0x89) must be answered by a pong (0x8A) that echoes its payload.
                Assert.Equal((0x8A, "keep"), link.ReadFrame());

                link.Client.SendPing();
                Assert.Equal((0x89, "PING"), link.ReadFrame());
                // An empty pong, which raises OnPong.
                link.Send(0x8A, 0x00);
                Assert.True(link.WaitFor("PONG"));
            }
        }

        [Fact]
        public void CloseFrameOrRefusedUpgradeEndsDisconnected()
        {
            using (Link link = new Link())
            {
                Assert.True(link.WaitFor("CONNECTED"));
                // 0x88 is a close frame with no payload.
                link.Send(0x88, 0x00);
                Assert.True(link.WaitFor("DISCONNECTED"));
                Assert.False(link.Client.IsConnected);
            }
            // A non-101 answer must end disconnected without ever reporting CONNECTED.
            using (Link link = new Link("HTTP/1.1 400 Bad Request\r\n\r\n"))
            {
                Assert.True(link.WaitFor("DISCONNECTED"));
                Assert.DoesNotContain("CONNECTED", link.Seen);
            }
        }
    }
}
