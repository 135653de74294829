/*
 * ErrorInfo marks a failed sensor result with its message; GPSInfo holds a GPS reading, with its
 * decimals at zero and gpsTime null until set.
 */
using System;

namespace RFID.Reader
{
	public class ErrorInfo : SensorInfo
	{
		public string errorText;

		public ErrorInfo(string _message)
		{
			status = RFIDStatus.FAILED;
			errorText = _message;
		}
	}

	public class GPSInfo : SensorInfo
	{
		public string unparsedGpsData = "";

		public decimal latitude = 0.0M, longitude = 0.0M, elevation = 0.0M, speed = 0.0M, heading = 0.0M;

		public Nullable<DateTime> gpsTime = null;

		public GPSInfo() { }
	}
}
