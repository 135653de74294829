/*
 * One IMU sample. Each reading is nullable so an absent value stays null, and readFailure with
 * failureCode records a failed read.
 */
using System;

namespace RFID.Reader
{
	public class IMUData
	{
        public Nullable<decimal> accelerometerX,
                accelerometerY,
                accelerometerZ,
                gyroscopeX,
                gyroscopeY,
                gyroscopeZ,
                magnetometerX,
                magnetometerY,
                magnetometerZ,
				temperature;

		public bool readFailure;

		public ushort failureCode;

		public IMUData() { }
	}
}
