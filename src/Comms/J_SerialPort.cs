/*
 * Connects a serial port that SIMPL drives to the CommsInterface contract. Incoming SIMPL strings
 * are turned into bytes and raised on both DataRX and onReceivedFromNetwork. Outgoing bytes are
 * turned back into a string and passed to the SerialTxDelegate that SIMPL supplies. There is no
 * real link state: IsConnected is always true, and Connect and Disconnect only raise
 * onConnectionStatusChanged with true or false. SerialTxDelegate must be set before SendData,
 * otherwise the data is dropped and a line is logged.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Janus.Comms
{
    /// <summary>
    /// helper class definition
    /// </summary>
    public class J_SerialPort : CommsInterface
    {
		public const string SUBSYSTEM_NAME = "J_SerialPort";

		Janus.Debug.Printer _debug;

		public delegate void J_SerialPortRXEventHandler(J_SerialPort j_Socket, byte[] theData);

		/// <summary>
		/// Backing field for DataRX. Adding and removing handlers is serialised on
		/// J_SerialPortRXEventHandler_Lock, while dataReceived reads the field without taking the
		/// lock.
		/// </summary>
		private event J_SerialPortRXEventHandler _DataRX;

		public event J_SerialPortRXEventHandler DataRX
		{
			add
			{
				lock (J_SerialPortRXEventHandler_Lock)
				{
					_DataRX += value;
				}
			}
			remove
			{
				lock (J_SerialPortRXEventHandler_Lock)
				{
					_DataRX -= value;
				}
			}
		}

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		private Object J_SerialPortRXEventHandler_Lock = new Object();

		private StringParamDelegate _SerialTxDelegate;

		public J_SerialPort()
		{
			_debug = Janus.Debug.Manager.CreatePrinter(this);
		}

		/// <summary>
		/// Delegate to receive serial data in SIMPL and pass it into csharp
		/// </summary>
		/// <param name="msg">The serial message in a SimplSharpString</param>
        public void SimplRxSerialMessage(SimplSharpString msg)
        {
            // Entry point SIMPL calls for every received string; the conversion to bytes happens
            // in dataReceived.
            dataReceived(msg.ToString());
        }

        /// <summary>
        /// Each event gets its own byte array, so a handler that changes its array cannot affect
        /// what the other event's handlers receive.
        /// </summary>
        private void dataReceived(string rx)
        {
            byte[] bytes;
            // each event is read once, so a handler removed meanwhile can't leave it null
            J_SerialPortRXEventHandler dataRX = _DataRX;
            ReceivedFromNetworkEventHandler receivedFromNetwork = onReceivedFromNetwork;
            if (null != dataRX)
            {
                bytes = System.Text.Encoding.Default.GetBytes(rx);
                dataRX(this, bytes);
            }
            if (null != receivedFromNetwork)
            {
				bytes = System.Text.Encoding.Default.GetBytes(rx);
                receivedFromNetwork(bytes);
            }
        }

		/// <summary>
		/// Method to set delegate to function used to send serial data from this class.
		/// </summary>
		public StringParamDelegate SerialTxDelegate
		{
			get { return _SerialTxDelegate; }
			set { _SerialTxDelegate = value; }
		}
		
		/// <summary>
		/// CS Developer sends data with this Method
		/// - Usually contains String to serial port...but not required
		/// </summary>
		/// <param name="msg">CS Spec:  sends dataout to the Serial Port via SIMPLSharp String</param>
		public void SendData(byte[] msg)
		{
			_debug.PrintLine("Serial send: " + msg.Length);
			// The bytes are decoded with the same default encoding that dataReceived uses to
			// encode, so text passes symmetrically in both directions.
			if (null != SerialTxDelegate)
				SerialTxDelegate(System.Text.Encoding.Default.GetString(msg, 0, msg.Length));
			else
				_debug.PrintLine("Please call SetSerialTxDelegate before sending serial message");
		}

        #region CommsInterface implementation

        /// <summary>
        /// A serial line has no connection handshake, so it is always reported as connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Only raises the status event with true; no port is opened here.
        /// </summary>
        public void Connect()
        {
            if (null != onConnectionStatusChanged)
            {
                onConnectionStatusChanged(true);
            }
        }

        public void Disconnect()
        {
            if (null != onConnectionStatusChanged)
            {
                onConnectionStatusChanged(false);
            }
        }
        #endregion
    }
}
