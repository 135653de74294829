/*
 * Flags choose which IMU readings are reported and whether they join the data stream; all start
 * enabled.
 */
namespace RFID.Reader
{
	public class IMUConfig
	{
		public bool
				accelerometerEnabled = true,
				gyroscopeEnabled = true,
				magnetometerEnabled = true,
				thermometerEnabled = true,
				reader_time_enabled = true,
				includeInDataStream = true;

		public ushort refreshRate = 1000;
		public byte version = 0;

		public IMUConfig() { }
	}
}
