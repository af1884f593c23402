/*
 * Holds one TCP connection to the host and port kept by Initialise. Connect blocks until the
 * connection succeeds or fails and reports either result before returning. On success, a
 * background thread reads chunks of the configured buffer size and raises a copy of each through
 * Raise_RX and onReceivedFromNetwork. _socket is the shared state: it is changed only under
 * _socketLock, read elsewhere as a snapshot, and compared in Close, so that Disconnect and the
 * reader's end between them report DISCONNECTED once.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Janus.Comms
{
    /// <summary>
    /// TCP client link. Connecting reports connected, or not, before it returns; a reader thread
    /// raises the received bytes, and the link closing is reported once.
    /// </summary>
    public class TCPSocketClient : Socket, CommsInterface
    {
        Janus.Debug.Printer myDebugger;
        System.Net.Sockets.Socket _socket;
        string _host;
        int _port;
        int _bufferSize = DEFAULT_BUFFERSIZE;
        private object _socketLock = new object();

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        public TCPSocketClient()
        {
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
        }

        public bool IsConnected
        {
            get { return null != _socket; }
        }

        public int Port
        {
            get { return _port; }
        }

        public string RemoteAddress
        {
            get { return _host; }
        }

        public string LocalAddress
        {
            get
            {
                System.Net.Sockets.Socket socket = _socket;
                // Takes a snapshot because Close can clear _socket between the check and the use.
                return null != socket ? ((System.Net.IPEndPoint)socket.LocalEndPoint).Address.ToString() : "0.0.0.0";
            }
        }

        /// <summary>
        /// Keeps the peer for Connect.
        /// </summary>
        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        public void Connect()
        {
            myDebugger.PrintLine("Connecting to: " + _host + ":" + _port);
            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Only SocketException is handled, so a null host or an out-of-range port throws
                // to the caller with no status reported.
                socket.Connect(_host, _port);
            }
            catch (SocketException e)
            {
                myDebugger.PrintLine("Connect failed: " + e.Message);
                socket.Close();
                ReportStatus(false);
                return;
            }
            // _socket is set before CONNECTED is reported, and the reader starts only after that,
            // so a handler can send at once and no received data comes ahead of the status.
            lock (_socketLock)
            {
                _socket = socket;
            }
            ReportStatus(true);
            Thread reader = new Thread(() => Receive(socket));
            reader.IsBackground = true;
            reader.Start();
        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            Initialise(host, port, bufferSize);
            Connect();
        }

        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            Close(_socket);
        }

        public override void SendData(byte[] theData)
        {
            System.Net.Sockets.Socket socket = _socket;
            if (null == socket)
            {
                myDebugger.PrintLine("Not connected, can't send " + theData.Length + " bytes");
                return;
            }
            try
            {
                socket.Send(theData);
            }
            catch (Exception e)
            {
                // A failed send is only logged: the link stays up, and Raise_TX, which counts
                // bytes handed to the socket, is skipped.
                myDebugger.PrintLine("Send failed: " + e.Message);
                return;
            }
            Raise_TX(this, theData.Length);
        }

        public override void SendDataASync(byte[] theData)
        {
            // Each send runs on a pool thread, so sends queued back to back may go out in any
            // order.
            ThreadPool.QueueUserWorkItem(state => SendData(theData));
        }

        private void Receive(System.Net.Sockets.Socket socket)
        {
            byte[] buffer = new byte[_bufferSize];
            try
            {
                int count;
                // Receive gives 0 when the peer closes. An exception, such as the one raised after
                // Disconnect closes the socket, also ends the loop.
                while ((count = socket.Receive(buffer)) > 0)
                {
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    Raise_RX(this, data);
                    if (null != onReceivedFromNetwork)
                    {
                        onReceivedFromNetwork(data);
                    }
                }
            }
            catch (Exception e)
            {
                myDebugger.PrintLine("Receive ended: " + e.Message);
            }
            Close(socket);
        }

        /// <summary>
        /// Closes the socket if it is still the current one, so each link reports its end once.
        /// </summary>
        private void Close(System.Net.Sockets.Socket socket)
        {
            lock (_socketLock)
            {
                // The identity check makes a repeat Close for the same link, or one from an older
                // link's reader, return without reporting. The lock covers only this swap, so
                // socket.Close and the status handlers run outside it.
                if (null == socket || socket != _socket)
                {
                    return;
                }
                _socket = null;
            }
            myDebugger.PrintLine("Disconnecting from: " + _host + ":" + _port);
            socket.Close();
            ReportStatus(false);
        }

        private void ReportStatus(bool connected)
        {
            Raise_SocketStatusChange(this, connected ? J_SocketStatus.CONNECTED : J_SocketStatus.DISCONNECTED);
            if (null != onConnectionStatusChanged)
            {
                onConnectionStatusChanged(connected);
            }
        }
    }
}
