/*
 * Status codes where FAILED is -1 and every other outcome is 0 or above.
 */
namespace RFID.Reader
{
    public enum RFIDStatus
    {
        FAILED = -1,
        OK = 0,
        DONE = 1,
        KEEPALIVE = 2,
        TIMEOUT = 3
    }
}
