using System;

namespace Tvsu.Sdk.Event
{
	/// <summary>
	/// Progress of a task together with its current process event.
	/// </summary>
	public class TaskEvent
	{
		private ProcessEvent oEvent;
		/// <summary>
		/// Task-level progress, kept apart from the Progress carried by the process event; setting
		/// one does not change the other.
		/// </summary>
		private int taskProgress;
		public TaskEvent()
		{
		}

        public ProcessEvent Event
		{
			get{return oEvent;}
			set{oEvent=value;}
		}
		public int Progress
		{
			get{return taskProgress;}
			set{taskProgress=value;}
		}
	}
}
