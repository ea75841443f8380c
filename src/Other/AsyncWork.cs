using System.ComponentModel;

namespace Torlero.CSharp.Common.Other
{
	public class AsyncWork
	{
		private BackgroundWorker bWorker;

		private DoWorkEventHandler DWEH;

		private RunWorkerCompletedEventHandler RWCEH;

		public AsyncWork(DoWorkEventHandler bWorker_DoWork, RunWorkerCompletedEventHandler bWorker_RunWorkerCompleted)
		{
			this.bWorker = new BackgroundWorker();

			DWEH = new DoWorkEventHandler(bWorker_DoWork);
			this.bWorker.DoWork += this.DWEH;

			RWCEH = new RunWorkerCompletedEventHandler(bWorker_RunWorkerCompleted);
			this.bWorker.RunWorkerCompleted += this.RWCEH;
		}

		public void Start()
		{
			this.bWorker.RunWorkerAsync();
		}

		public void Stop()
		{
			this.bWorker.DoWork -= this.DWEH;
			this.bWorker.RunWorkerCompleted -= this.RWCEH;
		}
	}
}
