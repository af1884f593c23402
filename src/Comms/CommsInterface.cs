using System;
using Crestron.SimplSharp; 

namespace Janus.Comms
{
	/// <summary>
	/// Raised with the new connection state whenever a link connects or drops.
	/// </summary>
	public delegate void ConnectionStatusChangedEventHandler (bool isConnected);
	public delegate void ReceivedFromNetworkEventHandler (byte[] data);

    ///<summary>Delegate for SIMPL+ callback</summary> 
    public delegate void StringParamDelegate(SimplSharpString str);

    /// <summary>
    /// Interface for all communication devices
    /// </summary>
	public interface CommsInterface
	{
		void Connect ();
		void Disconnect ();
		bool IsConnected{ get; }
		void SendData (byte[] data);
		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
	}

    /// <summary>
    /// Interface to be used by Server interface handler that requires sending data to other interfaces with the same connection and parse.
    /// </summary>
    public interface ExtendedCommsInterface : CommsInterface
    {
        /// <summary>
        /// Overload for sending structured messages rather than raw bytes.
        /// </summary>
        void SendData(object msg);
    }

    /// <summary>
    /// Interface to be used by client interface devices that requires returning custom parse response considering they already has a
    /// connection.
    /// </summary>
	public interface IServerRequestHandler
	{
		void HandleResponse (string response);
	}
}
