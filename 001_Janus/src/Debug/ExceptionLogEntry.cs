/*
 * Pairs an exception with the local time it was captured at and formats both as "time: exception"
 * for a log.
 */
using System;

namespace Janus.Debug
{
	public struct ExceptionLogEntry
	{
		private DateTime Ts;
		private Exception Ex;

		public ExceptionLogEntry(Exception ex)
		{
			this.Ex = ex;
			this.Ts = DateTime.Now;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}", this.Ts, this.Ex);
		}

	}
}
