using System;

namespace RFID.Reader
{
	/// <summary>
	/// Base for sensor results. It defaults to OK and is stamped with local time on creation.
	/// </summary>
	public class SensorInfo
	{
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
