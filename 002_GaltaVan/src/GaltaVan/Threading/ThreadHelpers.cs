/*
 * Declares a parameterless cancel callback delegate and a two-choice concurrency behaviour enum.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace GaltaVan.Threading
{
	public delegate void CancelCallback();

	public enum ConcurrencyBehaviour {
		ThrowException,
		WaitForFinished
	}
}
