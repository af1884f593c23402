/*
 * Discovers UPnP devices over SSDP. StartDiscovery opens a UDP socket to SsdpAddress on port 1900.
 * Once the socket reports CONNECTED, an M-SEARCH is sent and then repeated every 10 seconds
 * through AsyncTimer. Each 200 OK reply is scanned for its LOCATION header, the description XML at
 * that URL is fetched with HTTPClient, and the parsed fields are raised as a UpnpDevice through
 * RaiseDiscovery. StopDiscovery disconnects the socket, and the DISCONNECTED status stops the
 * timer and clears DiscoveryOn. The socket, the timer and the HTTP client are shared by all of
 * these calls.
 */
using System;
using Crestron.SimplSharp;
using Janus.Comms;
using Janus.Timer;
using Janus.Xml;

namespace Janus.Discovery
{
	public class UpnpDiscoverer : Discoverer<UpnpDevice> 
	{
		private string _serviceType;
		private bool _discoveryOn = false;
		private UDP udp = new UDP();
		private HTTPClient httpFetch = new HTTPClient();
		private AsyncTimer _PollingTimer = null;

		public UpnpDiscoverer ()
		{
			httpFetch.Initialise (null);
			SsdpAddress = "239.255.255.250";
		}

		/// <summary>
		/// The address StartDiscovery sends the M-SEARCH to.
		/// </summary>
		public string SsdpAddress { get; set; }

		public string PrinterName 
		{
			get { return myDebugger.Name; }
		}

		public override void StartDiscovery ()
		{
			// "ssdp:all" asks every device and service on the network to reply.
			StartDiscovery ("ssdp:all");
		}

		public void StartDiscovery ( string serviceType )
		{
			myDebugger.PrintLine ("Starting discovery");

			// Stored so that every repeated MSearch puts the same value in its ST line.
			_serviceType = serviceType;

			// handlers from an earlier start are taken off first, so each is added once
			udp.DataRX -= new Socket.J_SocketRXEventHandler (DataReceive);
			udp.SocketStatusChange -= new Socket.J_SocketStatusChangeEventHandler (OnConnectionChange);
			udp.DataRX += new Socket.J_SocketRXEventHandler (DataReceive);
			udp.SocketStatusChange += new Socket.J_SocketStatusChangeEventHandler (OnConnectionChange);

			// Discovery continues asynchronously: nothing is sent until OnConnectionChange sees
			// CONNECTED.
			udp.ConnectTo (SsdpAddress, 1900);
		}

		private void OnConnectionChange( Socket socket, Socket.J_SocketStatus status )
		{
			if (Socket.J_SocketStatus.CONNECTED == status) 
			{
				_discoveryOn = true;
				MSearch ();
			} 
			else if (Socket.J_SocketStatus.DISCONNECTED == status) 
			{
				_discoveryOn = false;

				if ( null != _PollingTimer )
				{
					_PollingTimer.Stop ();
					_PollingTimer = null;
				}
			}
		}

		public bool DiscoveryOn 
		{
			get { return _discoveryOn; }
		}

		public override void StopDiscovery ()
		{
			myDebugger.PrintLine ("Stopping discovery");
			udp.Disconnect ();
		}

		private void MSearch()
		{
			myDebugger.PrintLine ("Sending M-SEARCH");
            // MX:3 lets responding devices spread their replies over up to 3 seconds. The blank
            // line ending the string closes the request.
            string msearch = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nST: " + _serviceType + "\r\nMAN:\"ssdp:discover\"\r\nMX:3\r\n\r\n";
            byte[] searchBytes = System.Text.Encoding.ASCII.GetBytes( msearch );
			udp.SendData( searchBytes );

            // Any earlier timer is stopped before a new one is made. Each tick calls MSearch
            // again, which starts a fresh one-shot timer, so the 10-second cycle runs as a chain
            // of single timers.
            if (null != _PollingTimer) _PollingTimer.Stop();

            StartNewPollTimer();
		}

        private void StartNewPollTimer()
        {
            _PollingTimer = new AsyncTimer();
            _PollingTimer.Callback = TimerCalledBack;
            // Every 10 seconds
            _PollingTimer.Start(10 * 1000);
        }

        private void TimerCalledBack(AsyncTimer from)
        {
            MSearch();
        }

        private void DataReceive(Socket socket, byte[] theData)
        {
            string dataString = System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);
            // Only search responses are handled; announcements and other datagrams fall through.
            if (dataString.Contains("HTTP/1.1 200 OK"))
            {
				// The header name is found case-insensitively, and the index is reused on the
				// original string. ASCII decoding yields only single-char characters, so lowering
				// keeps positions aligned. Adding 9 skips the nine characters of "location:".
				int locationIndex = dataString.ToLower().IndexOf("location:");
				myDebugger.PrintLine("DataReceive: " + dataString);
                if (-1 != locationIndex)
                {
                    string urlString = dataString.Substring(locationIndex + 9).TrimStart();
					myDebugger.PrintLine("location: " + urlString);
                    // The URL ends at the first CRLF; if there is none, the rest of the datagram
                    // is taken as the URL.
                    locationIndex = urlString.IndexOf("\r\n");
                    if (-1 != locationIndex)
                        urlString = urlString.Substring(0, locationIndex).Trim();
                    if (urlString.Length > 7)
                    {
                        String ipString = urlString.Substring(7);
                        if (-1 != ipString.IndexOf(":"))
                        {
                            ipString = ipString.Substring(0, ipString.IndexOf(":"));
                            string dataResult = null;
                            try
                            {
								// Any failure leaves dataResult null, so no device is raised for
								// this reply.
								dataResult = httpFetch.GetRequest(urlString, null);
                            }
                            catch
                            {
								myDebugger.PrintLine("Unable to GET uPnP device at location: {0}", urlString);
							}
                            if (null != dataResult)
                            {
								myDebugger.PrintLine("Returning: " + ipString);
                                UpnpDevice device = null;
                                try
                                {
									// Parse throws on malformed XML, which leaves device null so
									// nothing is raised. A missing field does not throw, because
									// GetElement returns an empty Element whose value is null; the
									// device is still raised, with that property null.
									var description = Element.Parse(dataResult);
									var deviceElement = description.GetElement("device");
									device = new UpnpDevice();
									device.DeviceType = deviceElement.GetElement("deviceType").GetValueAsString();
									device.FriendlyName = deviceElement.GetElement("friendlyName").GetValueAsString();
									device.Manufacturer = deviceElement.GetElement("manufacturer").GetValueAsString();
									device.ManufacturerUrl = deviceElement.GetElement("manufacturerURL").GetValueAsString();
									device.ModelDescription = deviceElement.GetElement("modelDescription").GetValueAsString();
									device.ModelName = deviceElement.GetElement("modelName").GetValueAsString();
									device.ModelNumber = deviceElement.GetElement("modelNumber").GetValueAsString();
									device.SerialNumber = deviceElement.GetElement("serialNumber").GetValueAsString();
									device.Udn = deviceElement.GetElement("UDN").GetValueAsString();
									device.Ip = ipString;
									myDebugger.PrintLine ("Found " + device.Manufacturer + " " + device.ModelName);
								}
								catch{}
								if( device != null )
								{
									// Raised once per reply, so a device that answers every
									// 10-second search is reported again each time. Nothing here
									// removes duplicates.
									RaiseDiscovery( device );
								}
                            }
                        }
                    }
                }
            }
        }
	}
}
