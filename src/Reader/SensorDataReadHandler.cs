/*
 * Callback signature taking sensor info, the raising reader and a context object.
 */
namespace RFID.Reader
{
    public delegate void SensorDataReadHandler(SensorInfo sensorInfo, RFIDReader reader, object obj);
}
