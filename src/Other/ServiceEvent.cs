/*
 * Shared event hub. Subscribers attach to Action1 on the instance from Instance(), and OnAction
 * starts every subscriber asynchronously.
 */
using System;

namespace Torlero.CSharp.Common.Other
{
	public class ServiceEvent
	{
		public delegate void Action();

		public event Action Action1;

		private static ServiceEvent S_ServiceEvent = new ServiceEvent();

		public ServiceEvent()
		{
		}

		public void OnAction()
		{
			if (this.Action1 != null)
			{
				foreach (Action del in this.Action1.GetInvocationList())
				{
					// Each handler starts separately on the thread pool, so OnAction returns
					// before they finish and they run in no fixed order.
					del.BeginInvoke(null, null);
				}
			}
		}

		public static ServiceEvent Instance()
		{
			return ServiceEvent.S_ServiceEvent;
		}
	}
}
