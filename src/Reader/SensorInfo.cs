using System;

namespace RFID.Reader
{
	/// <summary>
	/// Base for sensor results. It defaults to OK and is stamped with local time on creation.
	/// </summary>
	public class SensorInfo
	{
		/// <summary>
		/// Type byte of GPS and IMU records in the stream; below 0x80 and not the 0x7F keepalive.
		/// </summary>
		public const int SENSOR_TYPE_GPS = 0x10;
		public const int SENSOR_TYPE_IMU = 0x20;

		public RFIDStatus status;

		public byte antennaNumber;

		public byte sensorStatus;

		public DateTime timeStamp;

		public SensorInfo()
		{
			status = RFIDStatus.OK;
			Tag = null;
			timeStamp = System.DateTime.Now;
		}

		public object Tag { get; set; }
	}
}
