/*
 * Event data for session timing: an expiry flag, duration, start time and end time, each read and
 * written through paired get/set methods. The constructor stamps the end time with the current
 * local time. The other values keep their defaults (false, zero, DateTime.MinValue) until set.
 */
using System;

namespace SessionEvents
{
	public class SessionTimingEventArgs : EventArgs
	{
		private bool isExpired;

		private TimeSpan duration;

		private DateTime startTime;

		private DateTime endTime;

		public bool IsExpired()
		{
			return this.isExpired;
		}

		public void SetIsExpired(bool value)
		{
			this.isExpired = value;
		}

		public TimeSpan Duration()
		{
			return this.duration;
		}

		public void SetDuration(TimeSpan value)
		{
			this.duration = value;
		}

		public DateTime StartTime()
		{
			return this.startTime;
		}

		public void SetStartTime(DateTime value)
		{
			this.startTime = value;
		}

		public DateTime EndTime()
		{
			return this.endTime;
		}

		public void SetEndTime(DateTime value)
		{
			this.endTime = value;
		}

		public SessionTimingEventArgs()
		{
			this.endTime = DateTime.Now;
		}
	}
}
