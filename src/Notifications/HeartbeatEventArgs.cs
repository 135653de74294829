/*
 * Pairs a parsed heartbeat with its receive time; ToString gives its raw text.
 */
using System;

namespace RFID.Notifications
{
	public class HeartbeatEventArgs
	{
		public HeartbeatProperties HeartbeatProperties;
		public DateTime EventTime { get; set; }
		public override string ToString()
		{
			return this.HeartbeatProperties.ToString();
		}
	}
}
