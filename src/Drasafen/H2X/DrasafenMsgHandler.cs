using System;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes

using Janus.Comms;
using Janus.Debug;
using Janus.MessageHandler;
using System.Text;

namespace Drasafen.H2X
{
	public class DrasafenMsgHandler : MessageHandler
	{
        private Janus.Debug.Printer _debug;

		private AVSwitchCS _parent;

        public string DebugSystem { get { return _debug.Name; } }

		public DrasafenMsgHandler (AVSwitchCS parent) :
			base()
		{
			_debug = Janus.Debug.Manager.CreatePrinter(this);

			_parent = parent;
			PING_TIME_PERIOD = 0;		// Does not ping this equipment.
		}



		/// <summary>
		/// Looks for a complete routing frame: the marker, a port character, a length character and
		/// that many payload characters, where port and length are the ASCII codes of single
		/// characters. With a length character of code 3 the frame is 6 + 3 = 9 characters. On
		/// success the frame is removed from inpBuf and reported to the parent.
		/// </summary>
		protected bool RS232Listen(ref string inpBuf)
		{
			bool pass = false;

			_debug.PrintLine ("RS232Listen [" + inpBuf + "]");
			// look for \u0005UUW in buffer.
			if (inpBuf.Contains ("\u0005UUW") && inpBuf.Length > 6) {
				// we've found a start of a serial message from the switcher.
				int buffStart = inpBuf.IndexOf ("\u0005UUW", StringComparison.Ordinal);
				int buffLen = inpBuf.Length - buffStart;
				string newBuf = inpBuf.Substring (buffStart, buffLen);	// make a new buffer from the start if the \u0005UUW
				_debug.PrintLine ("RS232Listen newBuf[" + newBuf + "]");

				if (newBuf.Length >= 6)			// need to count message length manually.
				{
					int port = StringCharToInt (newBuf.Substring (4, 1));
					if (port != -1) {
						int len = StringCharToInt (newBuf.Substring (5, 1));
						if (len != -1) {
							_debug.PrintLine ("port=" + port.ToString());
							_debug.PrintLine ("length=" + len.ToString ());
							_debug.PrintLine ("buflen=" + newBuf.Length.ToString ());

							int fullSerLen = 6 + len;
							if (newBuf.Length >= fullSerLen) {
								// we have a complete message
								// processes and remove from inpBuf

								string msg = newBuf.Substring (6, len);
								_debug.PrintLine ("complete message=" + msg);

								// find the start of the message in the inpBuffer
								int strPos = inpBuf.IndexOf ("\u0005UUW", StringComparison.Ordinal);

								// Only the frame's characters are removed; text before and after
								// it stays in the buffer.
								inpBuf = inpBuf.Remove (strPos, 6 + len);	// what came before the message stays

								_parent.OnSerialRoutingReceived (port, msg);
								pass = true;
							}
						}
					}
				}
			}
			return pass;
		}


		// converts an ASCII string to int

		private int StringCharToInt(string inpString)
		{
			// Returns the ASCII code of the first character, so the result lies between 0 and 127;
			// characters outside ASCII are read as 63.
			int charCode = -1;
			byte[] ba = Encoding.ASCII.GetBytes (inpString);
			charCode = ba [0];
			return charCode;
		}

		/// <summary>
		/// Consumes at most one acknowledgement, one routing frame and one line per call and
		/// returns the remaining text, or null when none of these matched.
		/// </summary>
		protected override String OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
		{
			more = false;
			async = false;
			bool pass = false;

			if (inputBuffer == null  ||  inputBuffer.Length == 0)
			{
				return (null);
			}

			_debug.PrintLine ("OnHandleInput inputBuffer " + inputBuffer);

			// find out if we've received a serial RS232 move message
			// if we ask to do a serial move then we'll get a "\u0005UUW....." back
			if (lastSent == null)
			{
				_debug.PrintLine ("OnHandleInput NO Last message");
				// With no message outstanding, the input is flagged as unsolicited through async.
				async = true;
			}
			else 
			{
				_debug.PrintLine ("OnHandleInput lastSent " + lastSent.Message.ToString());
				_debug.PrintLine ("OnHandleInput lastSent " + lastSent.Tag.ToString());

                bool serialAck = false;
                int lastOutPort = -1;
				_debug.PrintLine ("OnHandleInput CHECKING");

				string lastTag = lastSent.Tag.ToString ();
				if (lastTag.Contains ("SerialRouting")) {
					_debug.PrintLine ("OnHandleInput last is serial ");
					// The outstanding message is read as a byte array whose fifth byte is the
					// output port.
					lastOutPort = LastMessagePort (lastSent.Message);
					serialAck = CurrentMessageSerialAck (inputBuffer, lastOutPort);
                    if (serialAck) {
                        _debug.PrintLine("OnHandleInput serial ACK ");
						pass = true;
						NetworkResponseReceived();  // reset timeout
						int thisMsg=inputBuffer.IndexOf ("\u0005UUW", StringComparison.Ordinal);
						// The acknowledgement is seven characters: the marker, the port, one more
						// character and the zero value; only those are removed, starting at the
						// first marker.
						inputBuffer = inputBuffer.Remove (thisMsg, 7);	// what came before the ack stays
					}
				} else {
					_debug.PrintLine ("OnHandleInput last is NOT serial ");
				}
			}

           
            _debug.PrintLine ("Serial start "+inputBuffer.Length.ToString());
            bool serialMove = RS232Listen(ref inputBuffer);
			if (serialMove) {
				pass = true;
			}
			_debug.PrintLine("Serial end"+inputBuffer.Length.ToString());
		    var newLineIndex = inputBuffer.IndexOf("\r\n");
			// When a marker appears before the first CR LF, the line break is treated as part of a
			// routing frame and no line is taken.
			if (newLineIndex > inputBuffer.IndexOf ("\u0005UUW", StringComparison.Ordinal) && inputBuffer.IndexOf ("\u0005UUW", StringComparison.Ordinal) > -1) {
				_debug.PrintLine ("<cr><lf> in serial msg");
				newLineIndex = -1;
			}
			_debug.PrintLine ("pos " + newLineIndex.ToString ());
            _debug.PrintLine("match "+pass.ToString());
			
			if (newLineIndex != -1 && !pass)
            {
				pass = true;
				NetworkResponseReceived();			// reset timeout
                var msg = inputBuffer.Substring(0, newLineIndex + 2);
				// A line of three characters or fewer, such as a bare CR LF, is consumed but not
				// passed to the parent.
				if (msg.Length > 3) {
					_parent.OnCompleteMessageReceived (msg);
				}
                inputBuffer = inputBuffer.Substring(newLineIndex + 2);
            }

			if (!pass) {
				inputBuffer = null;
			}

			return inputBuffer;
        }

		private int LastMessagePort(object lastMessage)
		{
			int outPort = -1;
			// Throws InvalidCastException if Message is not a byte array.
			byte[] ba = (byte[])lastMessage;

			outPort = ba [4];

			return outPort;
		}

		/// <summary>
		/// An ack needs at least seven characters from the marker on; the fifth must match the port
		/// of the message just sent, and the seventh must have code zero.
		/// </summary>
		bool CurrentMessageSerialAck(string curMessage, int lastPort)
        {
           
			bool ack = false;
			int outPort=-1;
			int serVal=-1;
			// serial ack looks like this "\u0005UUW\u0005\u0000" this means back at 0
			// read from the start of the ack, once all of it has come
			int start = curMessage.IndexOf ("\u0005UUW", StringComparison.Ordinal);
			if(start > -1 && curMessage.Length > start + 6)
			{
				
				outPort = StringCharToInt (curMessage.Substring (start + 4, 1)); // should = lastPort

				if (outPort == lastPort) {
					serVal = StringCharToInt (curMessage.Substring (start + 6, 1));
					if (serVal == 0) {
						ack = true;
					}
				}
			}

			return ack;
			
        }

	}
}
