/*
 * Calls a handler repeatedly on a System.Timers.Timer. The constructor wires the timer, and Start
 * and Stop toggle it, with m_isRunning making repeated calls do nothing. Dispose stops the timer
 * and releases it.
 */
using System;
using System.Timers;

namespace Torlero.CSharp.Common.Other
{
	public class BaseTimer : IDisposable
	{
		public delegate void TimerHandler();

		public TimerHandler TimeOutHandler;

		private System.Timers.Timer m_timer;

		private bool m_isRunning;

		public BaseTimer(int timeSpan, TimerHandler handler)
		{
			// A zero or negative interval, or a null handler, is rejected before any timer exists.
			if (timeSpan <= 0 || handler == null)
			{
				throw new ArgumentException();
			}
			TimeOutHandler = new TimerHandler(handler);
			m_timer = new System.Timers.Timer();
			m_timer.Interval = timeSpan;
			// AutoReset makes the handler fire every timeSpan milliseconds until stopped, on a
			// thread-pool thread rather than the caller's.
			m_timer.AutoReset = true;
			m_timer.Elapsed += new ElapsedEventHandler(ElapsedHandler);
		}

		public void Start()
		{
			if (m_timer != null && !m_isRunning)
			{
				m_timer.Start();
				m_isRunning = true;
			}
		}

		public void Stop()
		{
			if (m_timer != null && m_isRunning)
			{
				m_timer.Stop();
				m_isRunning = false;
			}
		}

		public bool IsRunning
		{
			get
			{
				return m_isRunning;
			}
		}

		private void ElapsedHandler(object sender, ElapsedEventArgs e)
		{
			try
			{
				TimeOutHandler();
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public void Dispose()
		{
			if (m_timer != null)
			{
				m_timer.Stop();
				m_timer.Dispose();
			}
		}
	}
}
