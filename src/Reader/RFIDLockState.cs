/*
 * Lock actions take power-of-two values 1, 2, 4 and 8, while NoChange is 0.
 */
namespace RFID.Reader
{
    public enum RFIDLockState
    {
        NoChange = 0,
        Lock = 1,
        Unlock = 2,
        PermaLock = 4,
        PermaUnlock = 8
    }
}
