namespace Janus.Timer
{
    /// <summary>
    /// Called when an <see cref="AsyncTimer"/> fires
    /// </summary>
    public delegate void TimerCallback(AsyncTimer firedBy);
}
