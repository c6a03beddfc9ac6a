using System;
using System.Timers;
using System.Security.Principal;
using Microsoft.Win32;

using DalneVia.Common;

namespace DalneVia.Timers
{
	/// <summary>
	/// sender identifies the originating timer service, so one handler can serve several services.
	/// </summary>
	public delegate void ServiceErrorHandle(TimerServiceBase sender, Exception ex, string process);
	public delegate bool ServiceWaitHandle(TimerServiceBase sender, int alltime);

	/// <summary>
	/// Runs InternalDo every given number of seconds on a timer thread; a tick that finds the
	/// previous one still running is skipped, so InternalDo never re-enters itself. Exceptions go
	/// to OnException with the service's log process name.
	/// </summary>
	public abstract class TimerServiceBase
	{
		private System.Timers.Timer timer;
		private int running;
		private int tickThreadId;

		public ServiceErrorHandle OnException { get; set; }

		public bool Active { get; private set; }

		public bool DiscoveryEnabled { get; set; }

		protected const string BackupLogName = "bckp";

		protected abstract string LogProcessName { get; }

		protected abstract void InternalDo();

		public void Run(int timerInterval)
		{
			Run(timerInterval, false);
		}

		public virtual void Run(int timerInterval, bool imediatly)
		{
			Stop();
			Active = true;
			timer = new System.Timers.Timer(timerInterval * 1000) { AutoReset = true };
			timer.Elapsed += (s, e) => Tick();
			timer.Start();
			if (imediatly)
				System.Threading.ThreadPool.QueueUserWorkItem(_ => Tick());
		}

		/// <summary>
		/// Stops the timer and waits for a running tick to end, unless called from that tick.
		/// </summary>
		public void Stop()
		{
			Active = false;
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
			while (running != 0 && tickThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
				System.Threading.Thread.Sleep(50);
		}

		private void Tick()
		{
			if (System.Threading.Interlocked.CompareExchange(ref running, 1, 0) != 0)
				return;
			tickThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			try
			{
				if (Active)
					InternalDo();
			}
			catch (Exception ex)
			{
				if (OnException != null)
					OnException(this, ex, LogProcessName);
			}
			finally
			{
				tickThreadId = 0;
				running = 0;
			}
		}
	}
}
