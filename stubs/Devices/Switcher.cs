// Stand-in for the matrix switcher (a device, not rebuilt): listens on 127.0.0.1:PORT and answers
// each line with CR LF, "SET X a b" with "X a b" (its feedback form) and any other line with
// itself; a routing packet (05 55 55 57, port, baud, parity, length, text) gets the ack
// 05 55 55 57, port, 01, 00. It prints what it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public class Switcher
    {
        private static readonly byte[] RoutingHeader = { 0x05, 0x55, 0x55, 0x57 };

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>
        /// Port 0 takes a free port; Port then tells which.
        /// </summary>
        public Switcher(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            Console.WriteLine("switcher: listening on 127.0.0.1:" + Port);
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops listening and closes every link, as a switcher that goes away.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[1024];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(count));
                    byte[] answer;
                    while ((answer = Answer(buffer)) != null)
                    {
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            client.Close();
        }

        /// <summary>
        /// Takes one whole routing packet or line off the buffer and gives its answer, or null when
        /// none is whole yet.
        /// </summary>
        private static byte[] Answer(List<byte> buffer)
        {
            if (buffer.Count >= 4 && buffer.Take(4).SequenceEqual(RoutingHeader))
            {
                if (buffer.Count < 8 || buffer.Count < 8 + buffer[7])
                {
                    return null;
                }
                byte port = buffer[4];
                string text = Encoding.ASCII.GetString(buffer.Skip(8).Take(buffer[7]).ToArray());
                Console.WriteLine("switcher: RS232 port " + port + " baud " + buffer[5] + " parity " + buffer[6] + ": " + text.TrimEnd('\r', '\n'));
                buffer.RemoveRange(0, 8 + buffer[7]);
                return new byte[] { 0x05, 0x55, 0x55, 0x57, port, 0x01, 0x00 };
            }

            int end = buffer.IndexOf((byte)'\n');
            if (end == -1)
            {
                return null;
            }
            string line = Encoding.ASCII.GetString(buffer.Take(end).ToArray()).TrimEnd('\r');
            buffer.RemoveRange(0, end + 1);
            if (line.Length == 0)
            {
                return new byte[0];
            }
            Console.WriteLine("switcher: received " + line);
            string reply = line.StartsWith("SET ") ? line.Substring(4) : line;
            return Encoding.ASCII.GetBytes(reply + "\r\n");
        }
    }
}
