/*
 * Progress-change event arguments with a typed ProfilerProgress accessor.
 */
using System;
using GaltaVan.Threading;

namespace Profiling
{
	public partial class ProfilerProgressEventArgs : System.ComponentModel.ProgressChangedEventArgs
	{
		public ProfilerProgress Progress
		{
			get
			{
				return this.S;
			}
		}
	}
}
