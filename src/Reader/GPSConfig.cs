namespace RFID.Reader
{
	/// <summary>
	/// Each flag selects whether that GPS value is reported.
	/// </summary>
	public class GPSConfig
	{
		public bool // We CAN examine which values a GPS reports like latitude just by changing the boolean
location_enabled = true,
elevation_enabled = true,
gps_time_enabled = true,
speed_enabled = true,
heading_enabled = true,
reader_time_enabled = true,
include_in_data_stream = true;

		/// <summary>
		/// Has no unit shown here; 1000 is only the default.
		/// </summary>
		public ushort refresh_rate = 1000;

		public GPSConfig() { }
	}
}
