/*
 * Sends queued messages one at a time over a CommsInterface and matches each reply to the message
 * in flight before the next is sent. AddMessage feeds _lstMessages, and SendNextMessage moves its
 * head through SendImmediateMessage into _lstRetry and _currentMessage. Received text builds up in
 * _inputBuffer and is split by the overridable OnHandle* hooks. AsyncTimers drive reply timeouts
 * with retries, the connect timeout, deferred reconnects, the heartbeat, spacing between messages
 * and per-character echo waits. Initialize must run before OpenComms or AddMessage, because every
 * connect and send goes through _comms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Janus.Comms;
using Janus.Debug;
using Janus.Timer;
using Crestron.SimplSharp;

namespace Janus.MessageHandler
{
    public class MessageHandler
    {
        // different connecting states
        public const int NOT_CONNECTED = 0;
        public const int CREATING_CONNECTION = 1;
        public const int CONNECTED = 2;

        // Derived class states must be >= this value, but < OPERATIONAL
        public const int FIRST_DERIVED_CONNECTION_STATE = 3;
        // Operational >= this number
        public const int OPERATIONAL = 32767; // short max

        // visible to derived classes
        protected int CONNECTION_TIMEOUT = 30000; // 30 seconds
        /// <summary>
        /// Replaces a message's Retries of -1; with 0, a reply timeout skips resending and goes
        /// straight to Reconnect.
        /// </summary>
        protected int CONNECTION_RETRY = 0;	// number of times to retry connection if no ack received
        /// <summary>
        /// At 0 or less, neither OnConnected nor HeartbeatReceived creates a ping timer, so no
        /// heartbeat runs.
        /// </summary>
        protected int PING_TIME_PERIOD = 30000;	// 30 seconds time between ping
        /// <summary>
        /// Used only when OnDisconnected reports a reconnectTime of 0 or less after the link drops.
        /// </summary>
        protected int DEFERRED_CONNECT_TIME = 3000; //3 seconds time between connection attempts (unless overridden)
        /// <summary>
        /// When above 0, a fully handled reply starts _delayBetweenMessagesTimer instead of sending
        /// at once. SendNextMessage returns early for as long as that timer field is non-null.
        /// </summary>
        protected int DELAY_BETWEEN_MESSAGES = 0;	// Based on port data sheet. (in ms) 
        /// <summary>
        /// At 0, StartEchoTimer does nothing, so a spaced character is never resent and the next
        /// one waits for incoming data.
        /// </summary>
        protected int ECHO_CHAR_CONNECTION_TIMEOUT = 0; // extra time to wait after sending char in seperate command.
        protected int SPACING_CHAR_CONNECTION_RETRY = 1; // defauilt number of times to resend char in seperate command before giving up. 

        /// <summary>
        /// Arguments arrive as (new, old), which is the reverse of the order SetConnectState reads
        /// them in.
        /// </summary>
        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
        public event ConnectStateChangedEventHandler onConnectStateChanged;

        // locals
        private Timer.AsyncTimer _delayBetweenMessagesTimer = null; // delay betwenn Messages as required by some ports (rs232) 
        /// <summary>
        /// Fires DeferredConnect after the link drops while comms are still open.
        /// </summary>
        private Timer.AsyncTimer _deferredConnectTimer = null;
        /// <summary>
        /// Pending outgoing messages. Entries whose Message was set to null by RemoveTaggedBlocks
        /// stay in the list and are skipped when dequeued. Adds and dequeues take a lock on this
        /// list; _lstRetry takes none.
        /// </summary>
        private List<MessageItem> _lstMessages = new List<MessageItem>();
        /// <summary>
        /// Reply timeout for the message in flight; its firing runs QueueTimeOut.
        /// </summary>
        private Timer.AsyncTimer _queueTimer = null;
        /// <summary>
        /// Messages sent since the last block ended. On a drop they are moved back to the end of
        /// _lstMessages so the whole block is sent again.
        /// </summary>
        private List<MessageItem> _lstRetry = new List<MessageItem>();
        /// <summary>
        /// Null means no reply is awaited. It is set to the first entry of _lstRetry, so inside a
        /// block it stays on the block's first message; that is also the message QueueTimeOut
        /// resends.
        /// </summary>
        private MessageItem _currentMessage = null;
        private Timer.AsyncTimer _pingTimer = null;
        /// <summary>
        /// Limits how long CREATING_CONNECTION may last before Disconnect(true) runs.
        /// </summary>
        private Timer.AsyncTimer _connectingFailedTimer = null;

        private Timer.AsyncTimer _echoTimer; // extra time to wait after sending char in seperate command.
        /// <summary>
        /// Incoming data advances a spaced send only when this and _characterSpacing are both true.
        /// </summary>
        private bool _hasserialecho = false;
        private bool _characterSpacing = false; // is character spacing required by this driver
        /// <summary>
        /// Decoded text gathered across receives until the hooks consume it; Connect resets it to
        /// empty.
        /// </summary>
        private string _inputBuffer;

        /// <summary>
        /// Last character sent in spaced mode; EchoTimeOut sends it again.
        /// </summary>
        char _spacedChar;
        /// <summary>
        /// Text still to send in spaced mode; each step takes one character.
        /// </summary>
        private string _spacedData;
        private int _spacedTimeout = 0;
        private int _spacedRetry = 0;
        private Janus.Debug.Printer _debug;

        private Janus.Comms.CommsInterface _comms = null;
        /// <summary>
        /// Set by OpenComms and cleared by CloseComms. It gates connects from AddMessage and
        /// reconnects after a drop.
        /// </summary>
        private bool _commsOpen = false;
        /// <summary>
        /// Holds NOT_CONNECTED, CREATING_CONNECTION, CONNECTED, a derived value, or OPERATIONAL.
        /// Only OPERATIONAL lets queued messages go out.
        /// </summary>
        private int _connectState = NOT_CONNECTED;
                
        public string DebugSystem
        {
            get { return _debug.Name; }
        }

        protected bool CommsOpen
        {
            get { return _commsOpen; }
        }

        protected int ConnectState
        {
            get { return _connectState; }
        }

        // ctor
        public MessageHandler()
        {
            _debug = Janus.Debug.Manager.CreatePrinter(this);
            _debug.PrintLine("Created message handler");
        }

        /// <summary>
        /// Subscribes to the comms events. Replies and link changes reach this class only through
        /// these two handlers.
        /// </summary>
        public void Initialize(CommsInterface comms)
        {
            _debug.PrintLine("Initialized message handler");

            _comms = comms;
            _comms.onConnectionStatusChanged += OnConnectionStatusChanged;
            _comms.onReceivedFromNetwork += OnReceivedFromNetwork;            
        }

        /// <summary>
        /// Runs the plain Initialize first, then sets the echo and spacing flags that SendToNetwork
        /// and OnReceivedFromNetwork read.
        /// </summary>
        public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing)
        {
            Initialize(comms);

            _hasserialecho = serialecho;  // if port  characters are echoed
            _characterSpacing = characterSpacing; // if characters need to be spaced out

        }

        public void OpenComms() 
        {
            _debug.PrintLine("openComms() " + _connectState);

            // Set before Connect so that a later drop schedules a reconnect. When the state is not
            // NOT_CONNECTED, only the flag changes.
            _commsOpen = true;
            if (_connectState == NOT_CONNECTED)
            {
                Connect();
            }
        }

        public void CloseComms()
        {
            _debug.PrintLine("closing connection");
            if (_commsOpen)
            {
                // Cleared first, so a disconnect notification raised during Disconnect does not
                // schedule a reconnect.
                _commsOpen = false;
                lock (_lstMessages) // get a lock first
                {
                    _lstMessages.Clear();
                }

                // The retry list and current message are emptied before Disconnect. Because
                // _currentMessage is null, Disconnect requeues nothing, and the queue stays empty.
                _lstRetry.Clear();
                _currentMessage = null;
                Disconnect(false);
                // Notifies subscribers again even when Disconnect already moved the state to
                // NOT_CONNECTED.
                SetConnectState(NOT_CONNECTED);
            }
        }

        public void Reconnect()
        {
            if (_commsOpen)
            {
                // Passing false requeues the sent-but-unfinished block when the link was
                // OPERATIONAL. Connect then starts a fresh attempt from NOT_CONNECTED.
                Disconnect(false);
                Connect();
            }
        }

        /// <summary>
        /// Marks entries as removed by nulling their Message instead of taking them out, so the
        /// foreach over the list stays valid. Removal starts at a BLOCKSTART or SINGLE with the tag
        /// and runs through the matching BLOCKEND. Any entry with another tag or a null Message
        /// ends the run. Example queue [A START, A IN, A END, B SINGLE, A SINGLE] for tag A:
        /// entries 1 to 3 are cleared, B resets the flag and is kept, and the last A is cleared.
        /// </summary>
        private void RemoveTaggedBlocks(string tag)
        {
            bool removeFlag = false;
            lock (_lstMessages)
            {
                foreach (MessageItem itm in _lstMessages)
                {
                    if (itm.Message != null && itm.Tag == tag)
                    {
                        // Removal starts only at a block head; an INBLOCK with no start in
                        // front is left alone.
                        removeFlag = removeFlag ? true : (itm.TagBlock == BlockTagsType.BLOCKSTART || itm.TagBlock == BlockTagsType.SINGLE);
                        if (removeFlag)
                        {
                            _debug.PrintLine("Queue:removeTaggedBlocks(), removing: { value=" + itm.Message.ToString() + ", blockState=" + itm.TagBlock.ToString() + " }");
                            itm.Message = null;
                        }
                        // Removal continues after this entry only if it was not the end of a block
                        // or a single message.
                        removeFlag = removeFlag && (itm.TagBlock != BlockTagsType.BLOCKEND && itm.TagBlock != BlockTagsType.SINGLE);
                    }
                    else
                    {
                        // A foreign or already-removed entry ends the current run, so only runs of
                        // same-tag entries are removed.
                        removeFlag = false;
                    }
                }
            }
        }

        /// <summary>
        /// A tagged BLOCKSTART or SINGLE replaces all queued blocks with the same tag, so only the
        /// newest command of that tag waits. Untagged messages and mid-block parts are always
        /// appended.
        /// </summary>
        public void AddMessage(MessageItem msgItm)
        {
            // leaves off lastitem, or removes block (if multiple of the same are in queue)
            if (msgItm.Tag != null && (msgItm.TagBlock == BlockTagsType.BLOCKSTART || msgItm.TagBlock == BlockTagsType.SINGLE))
            {
                _debug.PrintLine("Adding: " + msgItm.Message.ToString() + " and removing all previous with tag: " + msgItm.Tag);
                RemoveTaggedBlocks(msgItm.Tag);
            }

            // ok add to array
            if (msgItm.TagBlock == BlockTagsType.NONE)
            {
                // default to single
                msgItm.TagBlock = BlockTagsType.SINGLE;
            }

            lock (_lstMessages) // get lock first
            {
                _lstMessages.Add(msgItm);
            }

            _debug.PrintLine("Message Added to queue: " + msgItm.Tag);

            _debug.PrintLine("_connectState  " + _connectState + "   _commsOpen " + _commsOpen);

            // When OPERATIONAL but busy, control falls to Connect, which does nothing unless the
            // state is NOT_CONNECTED. The message then waits for the reply handling to call
            // SendNextMessage.
            if (_connectState == OPERATIONAL && _currentMessage == null)
            {
                SendNextMessage();
            }
            else if (_commsOpen) Connect();
        }


        /// <summary>
        /// Runs on every receive before OnHandleInput. A non-null return replaces the whole input
        /// buffer.
        /// </summary>
        protected virtual string OnHandleSpecialCaseInput(string inputBuffer, MessageItem lastSent)
        {
            // null means no more to do
            return null;
        }

        /// <summary>
        /// Return the unconsumed input or null to stop. more means another message is still in the
        /// buffer, async means the reply was not an answer to the last send. By default any input
        /// is taken whole as the answer to the last send.
        /// </summary>
        protected virtual string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            // By default the reply is always treated as final and synchronous.
            more = false;
            async = false;
            if (inputBuffer.Length == 0)
            {
                // Null tells the receive loop to stop.
                return null;
            }
            // Stops the reply timeout. Returning "" marks the buffer as consumed, and the loop's
            // next pass, with an empty buffer, returns null. Example: "OK" gives handled = true,
            // then the buffer is "", and the next message is sent.
            NetworkResponseReceived();
            return "";
        }

        /// <summary>
        /// A null return makes the caller treat retryLastSent as true and keep the buffer.
        /// Otherwise the return replaces the buffer and retryLastSent is used as set.
        /// </summary>
        protected virtual string OnHandleInputOnClose(string inputBuffer, MessageItem lastSent, out bool retryLastSent)
        {
            retryLastSent = false;
            return null;
        }

        /// <summary>
        /// Going OPERATIONAL through SetConnectState sends whatever was queued while connecting. An
        /// override that does not call this stays at CONNECTED, and nothing is sent until
        /// SetConnectState(OPERATIONAL).
        /// </summary>
        protected virtual void OnConnected()
        {
            SetConnectState(OPERATIONAL);
            // setup a ping/heartbeat if set
            if (PING_TIME_PERIOD > 0)
            {
                _pingTimer = new Timer.AsyncTimer();
                _pingTimer.Callback = _onSendHeartbeat;
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }

        /// <summary>
        /// keepDisconnected true stops OnConnectionStatusChanged from scheduling a reconnect.
        /// Disconnect calls this too but ignores both outputs.
        /// </summary>
        protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            keepDisconnected = false;
            reconnectTime = 0;
        }

        /// <summary>
        /// HeartbeatReceived restarts the ping timer, so by default nothing is sent and the timer
        /// re-arms every PING_TIME_PERIOD.
        /// </summary>
        protected virtual void OnSendHeartbeat()
        {
            // currently just assume in good health
            HeartbeatReceived();
        }

        /// <summary>
        /// Also used by QueueTimeOut to resend _currentMessage, so an override handles both first
        /// sends and retries.
        /// </summary>
        protected virtual void OnSendMessageNow(MessageItem msg)
        {
            // default implementation assumes no handshaking required and
            // sends immediately
            SendToNetwork(msg);
        }

        /// <summary>
        /// Bypasses the queue and any pending-reply check. _lstRetry is cleared only after a
        /// finished block or single message. Example: A START gives [A START], then A END gives [A
        /// START, A END], then B SINGLE clears the list and gives [B].
        /// </summary>
        protected void SendImmediateMessage(MessageItem msg)
        {
            // this message hasn't been through the queue

            _debug.PrintLine("Sending: " + msg.Message);

            // remove everything from retry array if the last message sent ended a block
            if (_lstRetry.Count > 0 && (_lstRetry.Last().TagBlock == BlockTagsType.BLOCKEND ||
                                        _lstRetry.Last().TagBlock == BlockTagsType.SINGLE))
            {
                _lstRetry.Clear();
            }
            _lstRetry.Add(msg);
            _currentMessage = _lstRetry.First();
            OnSendMessageNow(msg);
        }

        /// <summary>
        /// Subscribers are notified even when the state does not change.
        /// </summary>
        protected void SetConnectState(int connectState)
        {
            int connectState_prev = _connectState;

            _connectState = connectState;
            // notify subscribers of a state change as well
            if (onConnectStateChanged != null)
            {
                onConnectStateChanged(connectState, connectState_prev);
            }
            // the link has just become operational: send what was queued while it was not
            if (connectState == OPERATIONAL && connectState_prev != OPERATIONAL && _currentMessage == null)
            {
                // Sends only on the change into OPERATIONAL and only when nothing is in flight, so
                // a repeated OPERATIONAL does not start a second send.
                SendNextMessage();
            }
        }

        /// <summary>
        /// Meant to be called when a heartbeat reply arrives. It stops the current ping timer and
        /// arms a new one for the next heartbeat.
        /// </summary>
        protected void HeartbeatReceived()
        {
            _debug.PrintLine("heartbeatReceived");
            if (_pingTimer != null)
            {
                _pingTimer.Stop();
            }

            if (PING_TIME_PERIOD > 0)
            {
                _pingTimer = new Timer.AsyncTimer();
                _pingTimer.Callback = _onSendHeartbeat;
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }

        /// <summary>
        /// A Timeout or Retries of -1 means the class defaults; StartQueueTimer applies them. With
        /// character spacing, only the string branch starts the reply timer, so byte arrays and
        /// HTTPMsg are then sent with none.
        /// </summary>
        protected void SendToNetwork(MessageItem msg)
        {
            if (!msg.InhibitTimer)
            {
                if (!_characterSpacing)
                {
                    StartQueueTimer(msg.Timeout, msg.Retries);
                }
            }

            if (msg.Message.GetType() == typeof(byte[]))
            {
                // Byte arrays go out as they are, with no encoding.
                _comms.SendData((byte[])msg.Message);         
            }
            else if (msg.Message is HTTPMsg)
            {
                // This is for an HTTP client, or any class derived from ExtendedCommsInterface
                var extended = _comms as ExtendedCommsInterface;
                // HTTPMsg messages require _comms to be an ExtendedCommsInterface.
                extended.SendData(msg.Message);
            }
            else // this is a string
            {
                //: if port has character spacing then start timer
                if (!_characterSpacing)
                {
                    var dataAsBytes = Encoding.UTF8.GetBytes(msg.Message.ToString());
                    _comms.SendData(dataAsBytes);
                }
                else
                {
                    // Sends only the first character now, with an echo wait when
                    // ECHO_CHAR_CONNECTION_TIMEOUT is above 0. Example: "AB" sends 'A' and leaves
                    // "B" in _spacedData for SendNextSpacedChar.
                    if (!msg.InhibitTimer) StartQueueTimer(msg.Timeout, msg.Retries);
                    StartEchoTimer();
                    _spacedChar = msg.Message.ToString()[0];
                    var dataAsBytes = Encoding.UTF8.GetBytes(_spacedChar.ToString());
                    _comms.SendData(dataAsBytes);
                    _spacedData = msg.Message.ToString().Substring(1);
                    _spacedTimeout = msg.Timeout;
                    _spacedRetry = msg.Retries;
                }
            }
        }

        /// <summary>
        /// Derived input handlers call this once a reply is recognized, so the retry timeout does
        /// not fire.
        /// </summary>
        protected void NetworkResponseReceived()
        {
            StopQueueTimer();
        }

        // private

        private void Connect()
        {
            // Acts only from NOT_CONNECTED, so repeated calls during an attempt or an open link do
            // nothing.
            _debug.PrintLine("Connect() " + _connectState);
            if (_connectState == NOT_CONNECTED)
            {
                _debug.PrintLine("_connect()");

                _currentMessage = null;
                _inputBuffer = "";
                // The state changes before _comms.Connect. If the connect notification arrives
                // during that call, the timer that is then started finds the state past
                // CREATING_CONNECTION and does nothing.
                SetConnectState(CREATING_CONNECTION);
                _comms.Connect();
                if (CONNECTION_TIMEOUT > 0)
                {
                    if(_connectingFailedTimer != null)
                        _connectingFailedTimer.Stop();
                    
                    _connectingFailedTimer = new AsyncTimer();
                    _connectingFailedTimer.Callback = OnConnectingFailedCallback;
                    _connectingFailedTimer.Start(CONNECTION_TIMEOUT);
                }
            }
        }

        /// <summary>
        /// Disconnecting with true drops the retry list instead of requeueing it, but Disconnect
        /// requeues only from OPERATIONAL anyway.
        /// </summary>
        private void OnConnectingFailedCallback(AsyncTimer timer)
        {
            _debug.PrintLine("Failed to connect after trying to " + CONNECTION_TIMEOUT + "ms.  Disconnecting");
            _connectingFailedTimer = null;
            
            // Check if we're still connecting
            if (_connectState == CREATING_CONNECTION)
                Disconnect(true);
        }

        /// <summary>
        /// Requeued messages go to the end of _lstMessages, behind anything added meanwhile. No
        /// reconnect is scheduled here. _deferredConnectTimer is stopped but stays non-null.
        /// </summary>
        private void Disconnect(bool discardRetryQueue)
        {
            _debug.PrintLine("Disconnect()");

            if (_connectState > NOT_CONNECTED)
            {
                //: if current message still being connected
                if (_connectState == OPERATIONAL && _currentMessage != null)
                {
                    // push retry items back to out queue
                    while (_lstRetry.Count > 0)
                    {
                        MessageItem msg = _lstRetry.First();
                        _lstRetry.RemoveAt(0);
                        // Don't discard the message if we're not being asked to
                        if (!discardRetryQueue)
                        {
                            lock (_lstMessages)
                            {
                                _lstMessages.Add(msg);
                            }
                        }
                    }
                }

                _comms.Disconnect();
                SetConnectState(NOT_CONNECTED);

                bool callStopTimers;
                int reconnectTime;
                OnDisconnected(out callStopTimers, out reconnectTime);

                StopQueueTimer();
                if (_pingTimer != null)
                {
                    _pingTimer.Stop();
                }
                if (_echoTimer != null)
                {
                    _echoTimer.Stop();
                }

                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                }

                if (_delayBetweenMessagesTimer != null)
                {
                    _delayBetweenMessagesTimer.Stop();
                    _delayBetweenMessagesTimer = null;
                }
            }
        }

        /// <summary>
        /// Connected means CONNECTED, then OnConnected, then a pending reconnect is cancelled. A
        /// drop lets the close hook read leftover input, requeues the block in flight if asked, and
        /// schedules a reconnect while comms are open. Example: with reconnectTime 0 and the
        /// default, Connect runs 3000 ms later.
        /// </summary>
        private void OnConnectionStatusChanged(bool connected)
        {
            _debug.PrintLine("OnConnectionStatusChanged(" + connected + ")");

            if (connected)
            {
                SetConnectState(CONNECTED);
                OnConnected();
                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                }
            }
            else
            {
                MessageItem last = _currentMessage;
                bool retryLastSent;
                string inputRemainder = OnHandleInputOnClose(_inputBuffer, last, out retryLastSent);
                if (inputRemainder == null)
                {
                    retryLastSent = true;
                }
                else
                {
                    _inputBuffer = inputRemainder;
                }

                // Requeueing happens only if a reply was pending. With nothing in flight,
                // _lstRetry is left as it is.
                if (_currentMessage != null)
                {
                    _currentMessage = null;

                    if (retryLastSent)
                    {
                        while (_lstRetry.Count > 0)
                        {
                            MessageItem msg = _lstRetry.First();
                            _lstRetry.RemoveAt(0);
                            lock (_lstMessages)
                            {
                                _lstMessages.Add(msg);
                            }
                        }
                    }
                }

                bool callStopTimers;
                int reconnectTime;
                OnDisconnected(out callStopTimers, out reconnectTime);
                // OnDisconnected runs before the state is set to NOT_CONNECTED, so the hook still
                // sees the earlier state.
                SetConnectState(NOT_CONNECTED);

                if (_commsOpen && !callStopTimers)
                {
                    reconnectTime = (reconnectTime > 0 ? reconnectTime : DEFERRED_CONNECT_TIME);
                    if (_deferredConnectTimer != null)
                    {
                        _deferredConnectTimer.Stop();
                    }
                    _deferredConnectTimer = new AsyncTimer();
                    _deferredConnectTimer.Callback = DeferredConnect;
                    _deferredConnectTimer.CreateTimer(reconnectTime);
                }
            }
        }

        /// <summary>
        /// Connect does nothing unless the state is NOT_CONNECTED, for example if CloseComms or
        /// another path already changed it.
        /// </summary>
        private void DeferredConnect(AsyncTimer from)
        {
            _debug.PrintLine("DeferredConnect timeout");
            if (_deferredConnectTimer != null)
            {
                _deferredConnectTimer.Stop();
            }
            Connect();
        }

        /// <summary>
        /// Appends the decoded bytes, then lets the hooks consume the buffer repeatedly. The next
        /// message is released when the input handler throws, or when one parse returned a final,
        /// non-async reply, _currentMessage did not change during parsing, and the last parse did
        /// not ask to wait for more.
        /// </summary>
        private void OnReceivedFromNetwork(byte[] rxData)
        {
            // Captured before any hook runs, so every parse of this receive sees the same
            // last-sent message.
            MessageItem last = _currentMessage;
            _inputBuffer += Encoding.UTF8.GetString(rxData, 0, rxData.Length);
            _debug.PrintLine("OnReceivedFromNetwork inputBuffer = " + _inputBuffer);

            //: If port has instant character reply? then it must be an ack so start next char. else log and wait for timer timeout.
            if (_hasserialecho)
            {
                if (_characterSpacing)
                {
                    // Any incoming data counts as the echo and triggers the next spaced character,
                    // even before the hooks see it.
                    StopEchoTimer();
                    SendNextSpacedChar();
                }
            }
			
            string remainder = OnHandleSpecialCaseInput(_inputBuffer, last);
            if (remainder != null)
            {
                _inputBuffer = remainder;
                _debug.PrintLine("_onReceivedFromNetwork special case, inputBuffer = " + _inputBuffer);
            }

            if (_inputBuffer.Length > 0)
            {
                MessageItem backup = _currentMessage;
                bool moreComing = false;
                bool handled = false;
                bool retryLastSent = true;

                // Seeds the loop with a non-null value so OnHandleInput runs at least once.
                remainder = _inputBuffer; // to force one pass
                while (remainder != null)
                {
                    bool more = false;
                    bool async = false;
                    try
                    {
                        remainder = OnHandleInput(_inputBuffer, last, out more, out async);
                        if (remainder == null)
                        {
                            _debug.PrintLine("_onReceivedFromNetwork nothing more to process (handled = " + handled + ", moreComing = " + moreComing + ")");
                        }
                        else
                        {
                            // there is still something there, more( will loop round again )/moreComing( wait for more comes in )
                            moreComing = more;
                            // Once a reply that is final and synchronous is seen, handled stays
                            // true for the rest of this receive.
                            handled = handled ? handled : (!more && !async);
                            _inputBuffer = remainder;
                            _debug.PrintLine("_onReceivedFromNetwork complete message, inputBuffer = " + _inputBuffer + " handled = " + handled + " more = " + more + " async = " + async);
                        }
                    }
                    catch (Exception e)
                    {
                        _debug.PrintLine("Exception in OnReceivedFromNetwork: " + e);
                        // A throwing handler discards the buffer, and retryLastSent = false forces
                        // the next message out.
                        _inputBuffer = "";
                        remainder = null;
                        retryLastSent = false;
                    }
                }
                // If another send happened while parsing, _currentMessage differs from backup and
                // nothing more is sent here.
                if (!retryLastSent || ((handled && _currentMessage == backup) && moreComing == false))
                {
                    if (DELAY_BETWEEN_MESSAGES > 0)
                    {
                        if (_delayBetweenMessagesTimer != null)
                        {
                            _delayBetweenMessagesTimer.Stop();
                        }
                        _delayBetweenMessagesTimer = new AsyncTimer();
                        _delayBetweenMessagesTimer.Callback = DelayBetweenMessagesTimeOut;
                        _delayBetweenMessagesTimer.CreateTimer(DELAY_BETWEEN_MESSAGES);
                    }
                    else
                    {
                        SendNextMessage();
                    }
                }
            }
        }

        /// <summary>
        /// The ping timer is stopped before the hook, so a new heartbeat is armed only when
        /// HeartbeatReceived runs.
        /// </summary>
        private void _onSendHeartbeat(AsyncTimer firedBy)
        {
            _debug.PrintLine("_onSendHeartbeat() called");
            if (_pingTimer != null)
            {
                _pingTimer.Stop();
            }
            OnSendHeartbeat();
        }

        /// <summary>
        /// Nothing is sent while the delay timer exists. An empty queue clears the in-flight state
        /// and calls SendNextPoll. Otherwise entries are taken from the head until one has a
        /// Message. If only removed entries remained, the recursive call reaches the empty branch.
        /// </summary>
        private void SendNextMessage()
        {
            if (_delayBetweenMessagesTimer != null)
            {
                _debug.PrintLine("SendNextMessage() - delaying between Messages");
                return; // the connection timer has not timed out in time so let it wait till it has
            }

            _debug.PrintLine("SendNextMsg()");

            _debug.PrintLine("Number in QUEUE " + _lstMessages.Count);

            if (_lstMessages.Count == 0)
            {
                _debug.PrintLine("No more messages to send");
                _currentMessage = null;
                _lstRetry.Clear();
                SendNextPoll();
            }
            else
            {
                MessageItem msg = new MessageItem();

                // skip removed messages; if only removed ones were left, call this method again
                lock (_lstMessages)
                {
                    while (msg.Message == null && _lstMessages.Count > 0)
                    {
                        msg = _lstMessages.First();
                        _lstMessages.RemoveAt(0);
                    }
                }
                    
                if (msg.Message == null)
                {
                    SendNextMessage();
                }
                else
                {
                    SendImmediateMessage(msg);
                }
            }
        }

        /// <summary>
        /// Called when the queue runs dry after a reply; by default it does nothing.
        /// </summary>
        protected virtual void SendNextPoll()
        {
        }

        private void DelayBetweenMessagesTimeOut(AsyncTimer firedBy)
        {
            _debug.PrintLine("_delayBetweenMessagesTimeOut()");
            if (_delayBetweenMessagesTimer != null)
            {
                _delayBetweenMessagesTimer.Stop();
                // Nulled so that the SendNextMessage call below is not turned away by its own
                // guard.
                _delayBetweenMessagesTimer = null;
            }
            SendNextMessage();
        }

        /// <summary>
        /// A value of -1 selects CONNECTION_TIMEOUT or CONNECTION_RETRY, and a timeout of 0 or less
        /// becomes 1 ms. The retry count is written to _currentMessage, not to the message being
        /// sent. Example: timeout 0 and retries -2 fire after 1 ms, QueueTimeOut finds -2 &lt; 0,
        /// and the next message goes out without a reconnect.
        /// </summary>
        private void StartQueueTimer(int timeout, int retry)
        {
            timeout = (timeout != -1 ? timeout : CONNECTION_TIMEOUT);
            retry = (retry != -1 ? retry : CONNECTION_RETRY);

            if (timeout > 0) _debug.PrintLine("_startQueueTimer  " + timeout); //all ports have a timeout
            else
            {
                timeout = 1;  // 0 is used forgeneric_display so we can pace dmrouter 
                _debug.PrintLine("_startQueueTimer - to pace ");
            }

            if (_currentMessage != null)
            {
                _currentMessage.Retries = retry;
                _debug.PrintLine("_startQueueTimer retry num = " + retry);
            }

            StopQueueTimer();

            _queueTimer = new AsyncTimer();
            _queueTimer.Callback = QueueTimeOut;
            _queueTimer.CreateTimer(timeout);
        }

        /// <summary>
        /// A positive Retries is decremented and the message resent. Retries of 0 reconnects, and a
        /// negative value moves on to the next message. Example with 2: the first timeout resends
        /// with 1, the second resends with 0, and the third reconnects.
        /// </summary>
        private void QueueTimeOut(AsyncTimer firedBy)
        {
            _debug.PrintLine("_queueTimeOut timer timeout  " + _currentMessage);
            if (_currentMessage != null)
            {
                if (_currentMessage.Retries > 0)
                {
                    _currentMessage.Retries = _currentMessage.Retries - 1;
                    _debug.PrintLine("retry (" + _currentMessage.Retries + ") " + _currentMessage);
                    OnSendMessageNow(_currentMessage);
                }
                else
                {
                    StopQueueTimer();
                    if (_currentMessage.Retries < 0)
                    {
                        // send next message without reconnecting
                        SendNextMessage();
                    }
                    else
                    {
                        // reconnect and try again
                        Reconnect();
                    }
                }
            }
            else
            {
                // A timeout with nothing in flight is handled as a dead link.
                Reconnect();
            }
        }

        // Only one timer
        private void StopQueueTimer()
        {
            _debug.PrintLine("Stopping queue timer");
            if (_queueTimer != null)
            {
                _queueTimer.Stop();
                _queueTimer = null;
            }
        }

        /// <summary>
        /// Replaces any running echo timer, so at most one echo wait is active.
        /// </summary>
        private void StartEchoTimer()
        {
            if (ECHO_CHAR_CONNECTION_TIMEOUT > 0)
            {
                StopEchoTimer();
                _echoTimer = new AsyncTimer();
                _echoTimer.Callback = EchoTimeOut;
                _echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
            }
        }

        // resend current char only? if no response.
        private void EchoTimeOut(AsyncTimer firedBy)
        {
            // Re-arms before resending, so the character repeats every
            // ECHO_CHAR_CONNECTION_TIMEOUT until input stops the timer or Disconnect does.
            StartEchoTimer();
            var dataAsBytes = Encoding.UTF8.GetBytes(_spacedChar.ToString());
            _comms.SendData(dataAsBytes);
        }

        /// <summary>
        /// Stops the timer without clearing the field; StartEchoTimer creates a new timer each
        /// time.
        /// </summary>
        private void StopEchoTimer()
        {
            if (_echoTimer != null)
            {
                _echoTimer.Stop();
            }
        }

        /// <summary>
        /// Called only on input when both echo and spacing are on. No echo wait is armed for the
        /// last character. Example "ABC": 'A' is sent first, 'B' on the next input, 'C' on the one
        /// after, and further input sends nothing.
        /// </summary>
        private void SendNextSpacedChar()
        {
            _debug.PrintLine("_sendNextSpacedChar ");

            if (_spacedData != null && _spacedData.Length > 0)
            {
                _spacedChar = _spacedData[0];
                _spacedData = _spacedData.Substring(1); // string left over.

                // last character? echo not consistent with characters which echo some
                if (_spacedData == "")
                {
                }
                else
                {
                    StartEchoTimer();
                }

                var dataAsBytes = Encoding.UTF8.GetBytes(_spacedChar.ToString());
                _comms.SendData(dataAsBytes);
            }
        }
    }
}
