/*
 * Default is 0xFF, set apart from the two write methods valued 0 and 1.
 */
namespace RFID.Reader
{
    public enum RFIDWriteMethod
    {
        MultiWrite = 0,
        BlockWrite = 1,
        Default = 0xFF
    }
}
