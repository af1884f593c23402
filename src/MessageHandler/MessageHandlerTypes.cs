namespace Janus.MessageHandler
{
    /// <summary>
    /// Position of a message relative to a block of tagged messages
    /// </summary>
    public enum BlockTagsType : int
    {
        /// <summary>
        /// SINGLE marks a message outside any block; BLOCKSTART, INBLOCK and BLOCKEND mark its
        /// place within a tagged block.
        /// </summary>
        SINGLE     = 0,
        BLOCKSTART = 1,
        BLOCKEND   = 2,
        INBLOCK    = 3,
        NONE       = 4
    }

    /// <summary>
    /// Called when a message has timed out
    /// </summary>
    public delegate void MessageTimedOutDelegate(MessageItem msg);
}
