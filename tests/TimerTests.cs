/*
 * Exercises AsyncTimer through its Callback. A one-shot Start fires exactly once, a repeating
 * timer keeps firing until Stop, and Start with no Callback throws. Counts use Interlocked because
 * the callback runs off the test thread.
 */
using System;
using System.Threading;
using Janus.Timer;
using Xunit;

namespace Janus.Tests
{
    public class TimerTests
    {
        [Fact]
        public void OneShotTimerFiresOnce()
        {
            int fired = 0;
            AsyncTimer timer = new AsyncTimer();
            timer.Callback = from => Interlocked.Increment(ref fired);

            timer.Start(20);
            Assert.True(SpinWait.SpinUntil(() => fired == 1, 2000));
            // Waits well past the 20 ms delay so that a second, wrong firing would be counted.
            Thread.Sleep(200);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void RepeatingTimerFiresAgainUntilStopped()
        {
            int fired = 0;
            AsyncTimer timer = new AsyncTimer();
            timer.Callback = from => Interlocked.Increment(ref fired);

            // The timer is set up twice, and one Stop must still silence every firing.
            timer.CreateTimerWithRepeat(10, 10);
            timer.CreateTimerWithRepeat(10, 10);
            Assert.True(SpinWait.SpinUntil(() => fired >= 3, 2000));
            timer.Stop();
            Thread.Sleep(50);
            int afterStop = fired;
            Thread.Sleep(200);
            Assert.Equal(afterStop, fired);
        }

        [Fact]
        public void StartingWithNoCallbackThrows()
        {
            // Assert.Throws matches the exact type, so a subclass of Exception would fail here.
            Assert.Throws<Exception>(() => new AsyncTimer().Start(10));
        }
    }
}
