/*
 * Declares three module type values, numbered 0 to 2.
 */
namespace RFID.Reader
{
    public enum MODULE_TYPE
    {
        MTYPE_01 = 0,
        MTYPE_02 = 1,
        MTYPE_03 = 2
    }
}
