/*
 * Wraps a Crestron CTimer so that Callback runs after a delay, either once or repeatedly. Every
 * creation first disposes any earlier timer. Callback must be set before starting the timer, and
 * the timer reference is guarded by _timerLock.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.Timer
{

	public class AsyncTimer 
	{
		public AsyncTimer ()
		{
			myDebugger = Janus.Debug.Manager.CreatePrinter( this );
		}

		public string DebugSystem
		{
			get { return myDebugger.Name; }
		}

		Janus.Debug.Printer myDebugger;
		CTimer timer;
		TimerCallback _Callback;

		int _StartDelay = 0;
		int _Repeat = 0;

		public int StartDelay
		{
			get { return _StartDelay; }
		}

		public int Repeat
		{
			get { return _Repeat; }
		}

		public TimerCallback Callback
		{
			get { return _Callback; }
			set { _Callback = value; }
		}

		private Object _timerLock = new Object();

		public void Start(int time)
		{
			// Start always makes a one-shot timer; a repeating timer needs CreateTimerWithRepeat.
			Stop ();
			CreateTimer (time);
		}

		public void CreateTimerWithRepeat(int time, int repeat)
		{
			TimerCreation( time, repeat);
		}

		public void CreateTimer(int time)
		{
			TimerCreation( time, 0 );
		}

		public void Stop()
		{
			lock (_timerLock)
			{
				if (null != timer)
				{
					timer.Dispose ();
					timer = null;
				}
			}
		}

		private void TimerCallback(Object state)
		{
			// Clearing Callback after the timer starts makes its next tick stop the timer instead
			// of calling anything.
			if (null != Callback)
				Callback( this );
			else
				Stop ();
		}
		
		private void TimerCreation(int time, int repeat)
		{
			if (null == Callback)
				throw new Exception("Callback is null. Can not start a timer with a null value in Callback.");

			Stop ();	// a timer made before is not left running

			_StartDelay = time;
			_Repeat = repeat;
			// A repeat of 0 selects the one-shot constructor. For example, (10000, 0) fires once
			// after 10 s, while (500, 1000) fires at 0.5 s and then every second.
			if (0 == _Repeat)
			{
				myDebugger.PrintLine("Creating timer with delay of: " + time + "ms");
				lock (_timerLock) timer = new CTimer(TimerCallback, time);
			}
			else
			{
				myDebugger.PrintLine("Creating timer with delay of: " + time + "ms and repeating every " + repeat + "ms");
				lock (_timerLock) timer = new CTimer(TimerCallback, null, time, repeat);
			}
		}
	}
}
