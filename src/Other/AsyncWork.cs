/*
 * Wraps a BackgroundWorker. The caller supplies the work and completion handlers once, and Start
 * runs the work on a thread-pool thread, with the completion handler invoked afterwards.
 */
using System.ComponentModel;

namespace Torlero.CSharp.Common.Other
{
	public class AsyncWork
	{
		private BackgroundWorker bWorker;

		private DoWorkEventHandler doWorkHandler;

		private RunWorkerCompletedEventHandler runWorkerCompletedHandler;

		public AsyncWork(DoWorkEventHandler bWorker_DoWork, RunWorkerCompletedEventHandler bWorker_RunWorkerCompleted)
		{
			this.bWorker = new BackgroundWorker();

			doWorkHandler = new DoWorkEventHandler(bWorker_DoWork);
			this.bWorker.DoWork += this.doWorkHandler;

			runWorkerCompletedHandler = new RunWorkerCompletedEventHandler(bWorker_RunWorkerCompleted);
			this.bWorker.RunWorkerCompleted += this.runWorkerCompletedHandler;
		}

		public void Start()
		{
			// BackgroundWorker throws InvalidOperationException if the worker is still busy.
			this.bWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Only unsubscribes the handlers. Work already running is not cancelled, and its
		/// completion handler is not called if it was detached first.
		/// </summary>
		public void Stop()
		{
			this.bWorker.DoWork -= this.doWorkHandler;
			this.bWorker.RunWorkerCompleted -= this.runWorkerCompletedHandler;
		}
	}
}
