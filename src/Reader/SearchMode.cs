/*
 * Two search modes, where DUAL is 0 and SINGLE is 1.
 */
namespace RFID.Reader
{
    public enum SearchMode
    {
        DUAL = 0,
        SINGLE = 1
    }
}
