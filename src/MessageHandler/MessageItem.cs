/*
 * Carries one outgoing message with its tag, timeout, retry count, tag-blocking mode, timeout
 * callback and a map from expected response text to a handler. Every public constructor except the
 * parameterless one chains into the private constructor, filling omitted values with -1 for
 * timeout and retries, null for the tag and response map, and BlockTagsType.NONE.
 */
using System;                           				// For Basic SIMPL# Classes
using System.Collections.Generic;

using Janus.Debug;

namespace Janus.MessageHandler
{
	public class MessageItem
	{
        public string DebugSystem { get { return _debug.Name; } }
        private Janus.Debug.Printer _debug;
        
		public object Message { get; set; }
		public string Tag { get; set;}


		/// <summary>
		/// With the parameterless constructor Timeout stays 0, unlike the -1 the other constructors
		/// use.
		/// </summary>
		public int Timeout { get; set;}


		public MessageTimedOutDelegate OnTimeout;	// Method to call if the timeout occurs.

		public int Retries = -1;

		/// <summary>
		/// InhibitTimer and OnTimeout are never set by any constructor; callers assign them
		/// directly.
		/// </summary>
		public bool InhibitTimer = false;
		
		public BlockTagsType TagBlock { get; set; }


		/// <summary>
		/// A message item with a function to be triggered by a certain response.
		/// </summary>
        public Dictionary<string, System.Action<string>> ResponseExpectedWithFunction { get; set; }
       
        public MessageItem()
		{
            _debug = Janus.Debug.Manager.CreatePrinter(this);
		}

		//private constructor

		private MessageItem(object message, string tag, BlockTagsType tagBlock, int timeout, Dictionary<string, System.Action<string>> responseExpectedWithFunction, int retries)
		{
            _debug = Janus.Debug.Manager.CreatePrinter(this);

			Message = message;
			Tag = tag;
			TagBlock = tagBlock;
			ResponseExpectedWithFunction = responseExpectedWithFunction;
			Retries = retries;
			Timeout = timeout;
			
		}
		
		public MessageItem(object message) :
		this(message, null, BlockTagsType.NONE, -1, null, -1)
		{ }
		
		public MessageItem(object message, int timeout) :
		this(message, null, BlockTagsType.NONE, timeout, null, -1)
		{ }

		public MessageItem(object message, int timeout, int retries) :
		this(message, null, BlockTagsType.NONE, timeout, null, retries)
		{ }
		
		public MessageItem(object message, string tag) :
		this(message, tag, BlockTagsType.NONE, -1, null, -1)
		{ }

		public MessageItem(object message, string tag, int timeout) :
		this(message, tag, BlockTagsType.NONE, timeout, null, -1)
		{ }
		
		public MessageItem(object message, string tag, int timeout, int retries) :
		this(message, tag, BlockTagsType.NONE, timeout, null, retries)
		{ }

		public MessageItem(object message, string tag, BlockTagsType Position, int timeout) :
		this(message, tag, Position, timeout, null, -1)
		{ }

		public MessageItem(object message, string tag, BlockTagsType Position, int timeout, int retries) :
		this(message, tag, Position, timeout, null, retries)
		{ }

		public MessageItem(object message, string tag, BlockTagsType Position, int timeout,  Dictionary<string, System.Action<string>> ResponceExpectedWithFunction) :
		this(message, tag, Position, timeout, ResponceExpectedWithFunction, -1)
		{ }
		
		public MessageItem(object message, Dictionary<string, System.Action<string>> ResponceExpectedWithFunction) :
		this(message, null, BlockTagsType.NONE, -1, ResponceExpectedWithFunction, -1)
		{ }
	}
}
