/*
 * Sends datagrams from a socket bound to a free IPv4 port on all local addresses to one remote end
 * point, and raises every datagram received on that socket through Raise_RX from a background
 * thread. CONNECTED is reported as soon as the socket is bound, since nothing is exchanged to set
 * up the link. Disconnect closes the socket and reports DISCONNECTED even when none was open.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Janus.Comms
{
    /// <summary>
    /// Datagram link from a free local port to one host and port; every datagram that comes back
    /// raises DataRX.
    /// </summary>
    public class UDP : Socket
    {
        Janus.Debug.Printer myDebugger;
        System.Net.Sockets.Socket _socket;
        IPEndPoint _remote;

        public UDP()
        {
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            myDebugger.PrintLine("Connect to: " + host + ":" + port);
            // IPAddress.Parse takes only a literal address, so a host name throws FormatException.
            _remote = new IPEndPoint(IPAddress.Parse(host), port);
            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            _socket = socket;
            Thread reader = new Thread(() => Receive(socket, bufferSize));
            reader.IsBackground = true;
            reader.Start();
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }

        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            System.Net.Sockets.Socket socket = _socket;
            _socket = null;
            if (null != socket)
            {
                socket.Close();
            }
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }

        public override void SendData(byte[] theData)
        {
            _socket.SendTo(theData, _remote);
            Raise_TX(this, theData.Length);
        }

        public override void SendDataASync(byte[] theData)
        {
            ThreadPool.QueueUserWorkItem(state => SendData(theData));
        }

        private void Receive(System.Net.Sockets.Socket socket, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            try
            {
                while (true)
                {
                    // Datagrams are taken from any sender; the sender's end point is never checked
                    // against _remote.
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int count = socket.ReceiveFrom(buffer, ref from);
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    Raise_RX(this, data);
                }
            }
            catch (Exception e)
            {
                // The loop ends only through an exception, such as the one ReceiveFrom throws once
                // Disconnect closes the socket.
                myDebugger.PrintLine("Receive ended: " + e.Message);
            }
        }
    }
}
