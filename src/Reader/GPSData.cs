using System;

namespace RFID.Reader
{
	/// <summary>
	/// Composite object containing last: Latitude, Longitude, Height,UTC Time, Degree Per Second, Heading  
	/// </summary>
	public class GPSData
	{
		public decimal latitude, longitude, altitude;
		/// <summary>
		/// GPS time
		/// </summary>
		public DateTime gpsTime;

		public decimal speed, heading;

		public GPSData() { }
	}
}
