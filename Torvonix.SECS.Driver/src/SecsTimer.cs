/*
 * Runs a countdown on a background thread that sleeps `resolution` milliseconds per tick and
 * raises the timeout event when the count reaches `time`. abortTimer and hasReplyTimer only set
 * flags, which the thread checks after each sleep, so a run stops within one tick without raising
 * the event. Fields are shared with the timer thread without locks. The run counter makes a
 * replaced thread exit on its next wake.
 */
using System;
using System.Threading;


namespace Torvonix.SECS.Driver
{
    internal class SecsTimer 
    {
		private enum TimerState
		{
			Init,
			Started,
			Timeout,
			HasReply,
			Abort
		}
		#region p/c
		private int time = 0;
		private int resolution = 0;
		private int count = 0;
		private bool abort = false;
		private bool hasReply = false;
		private TimerState state=TimerState.Init;
		private String name="";
		/// <summary>
		/// Counts the starts, so that a run that resetTimer aborted and a later start replaced
		/// ends at its next wake without touching the new run.
		/// </summary>
		private int run = 0;

		internal void startTimer(String name, int time,int resolution)
		{
			// A live run is not restarted; a second start while running is ignored.
			if(this.state==TimerState.Started && !this.abort)
			{
				return;
			}
			// The aborted run and its reply belong to the run being replaced.
			if(this.state==TimerState.Started)
			{
				this.abort = false;
				this.hasReply = false;
			}
			this.count = 0;
			this.time = time;
			this.resolution = resolution;
			this.name = name;
			// Each thread keeps its own run number and exits as soon as a newer start has changed
			// the counter.
			int thisRun = ++this.run;
			ThreadStart work = delegate { doTimer(thisRun); };
			this.state=TimerState.Started;
			Thread t = new Thread(work);  
			t.IsBackground = true;
			t.Start();
		}

		private void doTimer(int thisRun)
		{
			try
			{
				while (this.count < this.time)
				{
					// With time 3000 and resolution 1000, the thread sleeps three times, count
					// reaches 3000, and the timeout fires after about three seconds.
					Thread.Sleep(resolution);
					if (thisRun != this.run)
					{
						return;
					}
					count+=resolution;
					if (this.abort)
					{
						this.state=TimerState.Abort;
						this.abort = false;
						this.state=TimerState.Init;
						return;
					}
					if (this.hasReply)
					{
						this.state=TimerState.HasReply;
						this.hasReply = false;
						this.state=TimerState.Init;
						return;
					}
				}
				this.state=TimerState.Timeout;
				this.process();
			}
			catch(Exception)
			{
			}
		}

		internal void abortTimer()
		{
			this.abort = true;
		}

		internal void hasReplyTimer()
		{
			this.hasReply = true; 
		}

		internal delegate  void TimeoutHandler();

	    internal event TimeoutHandler timeout;

		internal void addTimeOut(TimeoutHandler timeout)
		{
			this.timeout += timeout;
		}

		/// <summary>
		/// This only requests an abort; state stays Started until the thread wakes. That is why
		/// startTimer handles an aborted Started run separately.
		/// </summary>
		internal void resetTimer()
		{
			if(this.state==TimerState.Started)
			{
				this.abortTimer();
			}
		}

		internal void process()
		{
			if(this.timeout!=null)
			{
				this.timeout();
			}
		}

		#endregion
	}
}
