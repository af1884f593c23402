/*
 * Defines the contract for a connection-oriented byte transport. Derived classes implement
 * connecting, disconnecting and sending, and report back through the protected Raise_ methods.
 * Those methods fire status, received-data and sent-count events. Each event has its own lock
 * object, which guards subscription changes and every raise, so handlers are never added or
 * removed while a raise of that event is running.
 */
namespace Janus.Comms
{
    public abstract class Socket
    {
        #region signal defs

        public enum J_SocketStatus
        {
            DISCONNECTED,
            CONNECTING,
            CONNECTED
        }

        public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);

        /// <summary>
        /// Guards both the SocketStatusChange accessors and Raise_SocketStatusChange, so all of
        /// them serialize on this one object.
        /// </summary>
        private object J_SocketStatusChangeEventHandler_Lock = new object();
        private event J_SocketStatusChangeEventHandler _SocketStatusChange;

        public event J_SocketStatusChangeEventHandler SocketStatusChange
        {
            add { lock (J_SocketStatusChangeEventHandler_Lock) { _SocketStatusChange += value; } }
            remove { lock (J_SocketStatusChangeEventHandler_Lock) { _SocketStatusChange -= value; } }
        }

        /// <summary>
        /// Handlers run while the lock is held, so a handler subscribing or unsubscribing from
        /// another thread waits until every handler of this raise has returned.
        /// </summary>
        protected void Raise_SocketStatusChange(Socket j_Socket, J_SocketStatus status)
        {
            lock (J_SocketStatusChangeEventHandler_Lock)
            {
                if (null != _SocketStatusChange) _SocketStatusChange(j_Socket, status);
            }
        }

        public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] theData);


        private object J_SocketRXEventHandler_Lock = new object();
        private event J_SocketRXEventHandler _DataRX;

        public event J_SocketRXEventHandler DataRX
        {
            add { lock (J_SocketRXEventHandler_Lock) { _DataRX += value; } }
            remove { lock (J_SocketRXEventHandler_Lock) { _DataRX -= value; } }
        }

        /// <summary>
        /// Received bytes are handed to handlers as the same array reference the derived class
        /// passed in.
        /// </summary>
        protected void Raise_RX(Socket j_Socket, byte[] theData)
        {
            lock (J_SocketRXEventHandler_Lock)
            {
                if (null != _DataRX) _DataRX(j_Socket, theData);
            }
        }

        public delegate void J_SocketTXEventHandler(Socket j_Socket, int numOfBytes);

        private object J_SocketTXEventHandler_Lock = new object();
        private event J_SocketTXEventHandler _DataTX;

        public event J_SocketTXEventHandler DataTX
        {
            add { lock (J_SocketTXEventHandler_Lock) { _DataTX += value; } }
            remove { lock (J_SocketTXEventHandler_Lock) { _DataTX -= value; } }
        }

        /// <summary>
        /// numOfBytes is forwarded unchanged; whether it counts requested or actually written bytes
        /// is up to the derived class.
        /// </summary>
        protected void Raise_TX(Socket j_Socket, int numOfBytes)
        {
            lock (J_SocketTXEventHandler_Lock)
            {
                if (null != _DataTX) _DataTX(j_Socket, numOfBytes);
            }
        }

        #endregion

        public const int DEFAULT_BUFFERSIZE = 32000;

        public abstract void ConnectTo(string host, int port, int bufferSize);
        public abstract void ConnectTo(string host, int port);
        public abstract void Disconnect();
        public abstract void SendData(byte[] theData);
        public abstract void SendDataASync(byte[] theData);
    }
}
