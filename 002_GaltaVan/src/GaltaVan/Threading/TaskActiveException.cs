using System;

namespace GaltaVan.Threading
{
	/// <summary>
	/// Thrown when a task is begun while another one is still active.
	/// </summary>
	public class TaskActiveException : InvalidOperationException
	{
		public TaskActiveException() : base("Another task is already active.")
		{
		}
	}
}
