/*
 * Carries session state for an event, and only CreatedAt is set automatically.
 */
using System;

namespace EventPayloads;

public class SessionEventArgs : EventArgs
{
	public bool IsActive{ get; set; }

	public TimeSpan Duration{ get; set; }

	public DateTime StartedAt{ get; set; }

	public DateTime CreatedAt{ get; set; }

	public SessionEventArgs()
	{
		// Local time, not UTC.
		CreatedAt = DateTime.Now;
	}
}
