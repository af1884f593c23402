using System.Collections.Generic;
using Janus.MessageHandler;

namespace Janus.Tests
{
    /// <summary>
    /// A driver's queue as a test makes it: each reply is one line, kept when handled.
    /// </summary>
    internal class LineHandler : Janus.MessageHandler.MessageHandler
    {
        private readonly List<string> _replies = new List<string>();

        public LineHandler()
        {
            PING_TIME_PERIOD = 0;
        }

        public List<string> Replies
        {
            get { lock (_replies) return new List<string>(_replies); }
        }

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
}
