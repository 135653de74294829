/*
 * Adds nullable accelerometer, gyroscope and magnetometer axes to SensorInfo, along with a raw IMU
 * text that starts empty and a thermometer reading that starts at 0.0 instead of null.
 */
namespace RFID.Reader
{
    public class IMUInfo:SensorInfo
    {
        public decimal? accelerometerX;
        public decimal? accelerometerY;
        public decimal? accelerometerZ;
        public decimal? gyroscopeX;
        public decimal? gyroscopeY;
        public decimal? gyroscopeZ;
        public decimal? magnetometerX;
        public decimal? magnetometerY;
        public decimal? magnetometerZ;
        public string unparsedIMUData = "";
        public double? thermometer = 0.0;

    }
}
