/*
 * Carries a failure to Error handlers; Retry starts as true, so errors are retried unless a
 * handler clears it.
 */
using System;

namespace ObsaDex.KeyValidation.Validation
{
	public class ExceptionEventArgs : EventArgs
	{
		public ExceptionEventArgs (Exception e)
		{
			Exception = e;
			Retry = true;
		}

		public Exception Exception { get; set; }

		public bool Retry { get; set; }
	}
}
