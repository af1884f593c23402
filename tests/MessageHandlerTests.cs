/*
 * Tests the message queue base class through LineHandler and FakeLink. LineHandler treats each
 * newline-ended reply as one answer; FakeLink is an in-memory link. The handler sends one message
 * at a time through the link's SendData. The test pushes replies with Reply, and OnHandleInput
 * decides when the message in flight is answered. FakeLink raises its events synchronously on the
 * caller's thread, so many sends and state changes can be asserted right after a call. Timeouts,
 * delays and deferred reconnects take time and are waited for with SpinUntil or Sleep.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
    /// <summary>
    /// A driver's queue as a test makes it: each reply is one line, kept when handled.
    /// </summary>
    internal class LineHandler : Janus.MessageHandler.MessageHandler
    {
        /// <summary>
        /// Answers handled so far. They are read through Replies as a copy because the handler may
        /// add to the list from another thread.
        /// </summary>
        private readonly List<string> _replies = new List<string>();
        /// <summary>
        /// Every new state the handler reports, in order. One test compares the whole sequence
        /// across a drop and reconnect.
        /// </summary>
        public readonly List<int> States = new List<int>();

        public LineHandler(int deferredConnectTime = 3000, int delayBetweenMessages = 0, int echoTimeout = 0)
        {
            // The base class's timing settings are assigned here, before Initialize. Each test
            // passes the values it needs; the defaults are a 3000 ms deferred connect, no gap
            // between messages and no echo timeout.
            ECHO_CHAR_CONNECTION_TIMEOUT = echoTimeout;
            PING_TIME_PERIOD = 0;
            DEFERRED_CONNECT_TIME = deferredConnectTime;
            DELAY_BETWEEN_MESSAGES = delayBetweenMessages;
            onConnectStateChanged += (newState, oldState) => { lock (States) States.Add(newState); };
        }

        public List<string> Replies
        {
            get { lock (_replies) return new List<string>(_replies); }
        }

        /// <summary>
        /// Returns null while no full line has arrived, which keeps the partial text buffered. For
        /// example, 'done ' followed by 'A\n' yields one reply, 'done A'. Once a newline is
        /// present, NetworkResponseReceived is called, the text before the newline is stored, and
        /// the text after it is returned as the remaining buffer.
        /// </summary>
        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            int end = inputBuffer.IndexOf('\n');
            if (end == -1)
            {
                return null;
            }
            NetworkResponseReceived();
            lock (_replies) _replies.Add(inputBuffer.Substring(0, end));
            return inputBuffer.Substring(end + 1);
        }
    }

    /// <summary>
    /// A link that connects at once, keeps what is sent, and gives replies and drops when told.
    /// </summary>
    internal class FakeLink : CommsInterface
    {
        private readonly List<string> _sent = new List<string>();
        /// <summary>
        /// Incremented atomically because reconnects may come from another thread. Tests compare it
        /// with 1 to tell whether the handler connected again.
        /// </summary>
        public int Connects;

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        public bool IsConnected
        {
            get { return true; }
        }

        public List<string> Sent
        {
            get { lock (_sent) return new List<string>(_sent); }
        }

        public void Connect()
        {
            Interlocked.Increment(ref Connects);
            // The status event is raised before Connect returns, so the handler sees the link up
            // at once.
            onConnectionStatusChanged(true);
        }

        public void Disconnect()
        {
            onConnectionStatusChanged(false);
        }

        public void SendData(byte[] data)
        {
            lock (_sent) _sent.Add(Encoding.UTF8.GetString(data));
        }

        public void Reply(string text)
        {
            // Delivers the text as UTF-8 bytes on the caller's thread, as if they had arrived from
            // the network.
            onReceivedFromNetwork(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Reports the link as down without the handler asking for it, as a lost connection would.
        /// </summary>
        public void Drop()
        {
            onConnectionStatusChanged(false);
        }
    }

    public class MessageHandlerTests
    {
        /// <summary>
        /// Initialize must come before OpenComms. The echo tests set both extra Initialize flags;
        /// with them set, messages go out one character at a time.
        /// </summary>
        private static FakeLink Open(LineHandler handler, bool spacedWithEcho = false)
        {
            FakeLink link = new FakeLink();
            handler.Initialize(link, spacedWithEcho, spacedWithEcho);
            handler.OpenComms();
            return link;
        }

        [Fact]
        public void OneMessageIsInFlightUntilItsReplyIsHandled()
        {
            LineHandler handler = new LineHandler();
            FakeLink link = Open(handler);

            handler.AddMessage(new MessageItem("A\n"));
            handler.AddMessage(new MessageItem("B\n"));
            // B waits because A is still unanswered.
            Assert.Equal(new[] { "A\n" }, link.Sent);

            // A partial line is not an answer, so B stays queued.
            link.Reply("done ");
            Assert.Equal(new[] { "A\n" }, link.Sent);
            link.Reply("A\n");
            Assert.Equal(new[] { "done A" }, handler.Replies);
            Assert.Equal(new[] { "A\n", "B\n" }, link.Sent);
        }

        [Fact]
        public void PlainHandlerTakesAnyReplyAsTheAnswer()
        {
            // The base class without an override takes any reply as the answer.
            MessageHandler.MessageHandler handler = new MessageHandler.MessageHandler();
            List<int> states = new List<int>();
            handler.onConnectStateChanged += (newState, oldState) => { lock (states) states.Add(newState); };
            FakeLink link = new FakeLink();
            handler.Initialize(link);
            handler.OpenComms();

            handler.AddMessage(new MessageItem("A\n", 100, 0));
            handler.AddMessage(new MessageItem("B\n", 100, 0));
            // The reply comes from a pool thread and must complete within three seconds. After it,
            // B has been sent.
            Assert.True(Task.Run(() => link.Reply("ok")).Wait(3000));
            Assert.Equal(new[] { "A\n", "B\n" }, link.Sent);
            link.Reply("ok");
            // Waits past the 100 ms given to each message. Since both messages were answered,
            // NOT_CONNECTED must never be reported.
            Thread.Sleep(300);
            lock (states) Assert.DoesNotContain(MessageHandler.MessageHandler.NOT_CONNECTED, states);
        }

        [Fact]
        public void DelayBetweenMessagesHoldsTheNextMessage()
        {
            LineHandler handler = new LineHandler(delayBetweenMessages: 300);
            FakeLink link = Open(handler);

            handler.AddMessage(new MessageItem("A\n"));
            handler.AddMessage(new MessageItem("B\n"));
            // A is answered at once, but B goes out only after the 300 ms delay. Right after the
            // reply, just one send has happened.
            link.Reply("ok\n");
            Assert.Single(link.Sent);
            Assert.True(SpinWait.SpinUntil(() => link.Sent.Count == 2, 3000));
        }

        [Fact]
        public void ReconnectInsideTheDelayLetsTheQueueMoveOn()
        {
            LineHandler handler = new LineHandler(delayBetweenMessages: 300);
            FakeLink link = Open(handler);

            handler.AddMessage(new MessageItem("A\n"));
            handler.AddMessage(new MessageItem("B\n"));
            link.Reply("ok\n");
            // Reconnecting during the delay sends B before the call returns.
            handler.Reconnect();
            Assert.Equal(new[] { "A\n", "B\n" }, link.Sent);
        }

        [Fact]
        public void MessageQueuedWhileTheLinkIsDownGoesOutWhenItConnects()
        {
            LineHandler handler = new LineHandler();
            FakeLink link = Open(handler);
            // After a drop, adding a message makes the handler connect again and send at once.
            // Connects goes from 1 to 2, and A is sent before AddMessage returns.
            link.Drop();

            handler.AddMessage(new MessageItem("A\n"));
            Assert.Equal(2, link.Connects);
            Assert.Equal(new[] { "A\n" }, link.Sent);
        }

        [Fact]
        public void AfterABlockATimeoutResendsTheUnansweredMessage()
        {
            LineHandler handler = new LineHandler();
            FakeLink link = Open(handler);
            handler.AddMessage(new MessageItem("start\n", "S", BlockTagsType.BLOCKSTART, -1));
            handler.AddMessage(new MessageItem("end\n", "S", BlockTagsType.BLOCKEND, -1));
            // The two block messages are answered. The late message never is, so once its 50 ms
            // run out it is sent a second time.
            handler.AddMessage(new MessageItem("late\n", 50, 1));
            link.Reply("ok\n");
            link.Reply("ok\n");

            Assert.True(SpinWait.SpinUntil(() => link.Sent.Count == 4, 3000));
            Assert.Equal(new[] { "start\n", "end\n", "late\n", "late\n" }, link.Sent);
        }

        [Fact]
        public void SpacedSendingDeliversEveryCharacterOnItsEcho()
        {
            LineHandler handler = new LineHandler();
            FakeLink link = Open(handler, true);

            handler.AddMessage(new MessageItem("ABC\n"));
            // Each echo is the character just sent, and it lets the next character go. The bound
            // stops early if fewer characters were sent, so a missing send fails the final assert
            // instead of indexing past the list.
            for (int i = 0; i < 4 && i < link.Sent.Count; i++)
            {
                link.Reply(link.Sent[i]);
            }
            Assert.Equal(new[] { "A", "B", "C", "\n" }, link.Sent);
            // The echoes arrive one character at a time, and together they make the single line
            // 'ABC'.
            Assert.Equal(new[] { "ABC" }, handler.Replies);
        }

        [Fact]
        public void UnechoedCharacterIsResent()
        {
            LineHandler handler = new LineHandler(echoTimeout: 50);
            FakeLink link = Open(handler, true);

            handler.AddMessage(new MessageItem("AB\n"));
            // With a 50 ms echo timeout and no echo, the first character is sent again. CloseComms
            // stops any further sends before the first two are checked.
            Assert.True(SpinWait.SpinUntil(() => link.Sent.Count >= 2, 3000));
            handler.CloseComms();
            Assert.Equal(new[] { "A", "A" }, link.Sent.Take(2));
        }

        [Fact]
        public void NewerTaggedMessageBlanksQueuedBlocksOfItsTag()
        {
            LineHandler handler = new LineHandler();
            FakeLink link = Open(handler);

            // first goes out at once and stays in flight, so every later message waits in the
            // queue.
            handler.AddMessage(new MessageItem("first\n"));
            handler.AddMessage(new MessageItem("vol 10\n", "VOL"));
            handler.AddMessage(new MessageItem("scene 1 start\n", "SCENE", BlockTagsType.BLOCKSTART, -1));
            handler.AddMessage(new MessageItem("scene 1 more\n", "SCENE", BlockTagsType.INBLOCK, -1));
            handler.AddMessage(new MessageItem("scene 1 end\n", "SCENE", BlockTagsType.BLOCKEND, -1));
            handler.AddMessage(new MessageItem("mute\n", "MUTE"));
            // The newer VOL message removes the queued vol 10, and SCENE block 2 removes all of
            // queued block 1. mute keeps its place, which gives the five sends checked below.
            handler.AddMessage(new MessageItem("vol 20\n", "VOL", BlockTagsType.SINGLE, -1));
            handler.AddMessage(new MessageItem("scene 2 start\n", "SCENE", BlockTagsType.BLOCKSTART, -1));
            handler.AddMessage(new MessageItem("scene 2 end\n", "SCENE", BlockTagsType.BLOCKEND, -1));
            for (int i = 0; i < 5; i++)
            {
                link.Reply("ok\n");
            }

            Assert.Equal(new[] { "first\n", "mute\n", "vol 20\n", "scene 2 start\n", "scene 2 end\n" }, link.Sent);
        }

        [Fact]
        public void UnansweredMessageIsResentThenTheLinkReconnects()
        {
            LineHandler handler = new LineHandler();
            FakeLink link = Open(handler);

            // With no reply, A goes out four times in all and the handler connects once more.
            handler.AddMessage(new MessageItem("A\n", 50, 2));
            Assert.True(SpinWait.SpinUntil(() => link.Sent.Count == 4, 3000));
            Assert.Equal(2, link.Connects);
            handler.CloseComms();
        }

        [Fact]
        public void UnansweredMessageWithRetriesBelowZeroLetsTheQueueMoveOn()
        {
            LineHandler handler = new LineHandler();
            FakeLink link = Open(handler);

            // With a negative retry count, A is given up after its timeout without reconnecting,
            // and B follows.
            handler.AddMessage(new MessageItem("A\n", 50, -2));
            handler.AddMessage(new MessageItem("B\n"));
            Assert.True(SpinWait.SpinUntil(() => link.Sent.Count == 2, 3000));
            Assert.Equal(new[] { "A\n", "B\n" }, link.Sent);
            Assert.Equal(1, link.Connects);
        }

        [Fact]
        public void DroppedLinkRequeuesTheBlockInFlightAndReconnects()
        {
            // A 100 ms deferred connect lets the reconnect after the drop happen within the test.
            LineHandler handler = new LineHandler(deferredConnectTime: 100);
            FakeLink link = Open(handler);
            handler.AddMessage(new MessageItem("start\n", "S", BlockTagsType.BLOCKSTART, -1));
            handler.AddMessage(new MessageItem("end\n", "S", BlockTagsType.BLOCKEND, -1));
            // start is answered, so end is in flight when the link drops.
            link.Reply("ok\n");

            // The drop does not reconnect straight away. After the deferred connect the whole
            // block is sent again from start, and the states run through the full cycle twice.
            link.Drop();
            Assert.Equal(1, link.Connects);
            Assert.True(SpinWait.SpinUntil(() => link.Sent.Count == 3, 3000));
            Assert.Equal(new[] { MessageHandler.MessageHandler.CREATING_CONNECTION, MessageHandler.MessageHandler.CONNECTED, MessageHandler.MessageHandler.OPERATIONAL,
                MessageHandler.MessageHandler.NOT_CONNECTED, MessageHandler.MessageHandler.CREATING_CONNECTION,
                MessageHandler.MessageHandler.CONNECTED, MessageHandler.MessageHandler.OPERATIONAL }, handler.States);

            // Answering the resent start lets end follow, so the block appears twice in all.
            link.Reply("ok\n");
            Assert.Equal(new[] { "start\n", "end\n", "start\n", "end\n" }, link.Sent);
        }

        [Fact]
        public void ClosedCommsNeitherResendNorReconnect()
        {
            LineHandler handler = new LineHandler(deferredConnectTime: 50);
            FakeLink link = Open(handler);
            handler.AddMessage(new MessageItem("A\n", 50, 2));
            handler.AddMessage(new MessageItem("B\n"));

            // Once comms are closed, neither A's retries, nor the queued B, nor a deferred
            // reconnect after the drop may happen within 300 ms. That is well past both 50 ms
            // settings.
            handler.CloseComms();
            link.Drop();
            Thread.Sleep(300);

            Assert.Equal(new[] { "A\n" }, link.Sent);
            Assert.Equal(1, link.Connects);
        }
    }
}
