/*
 * Describes a reader over a FromTime–ToTime window that exposes termination codes as strings.
 */
using System;
using System.Collections.Generic;

namespace CybeDex.Classes.RAS
{
	public interface IRasEventLogReader
	{
		IEnumerable<string> TerminationCodes { get; }
		DateTime FromTime { get; set; }
		DateTime ToTime { get; set; }
	}
}
