/*
 * Names three subsystems, with SendRawData as value 0.
 */
namespace RFID.ReaderComm
{
    public enum ReaderSubsystem
    {
        SendRawData = 0,
        RFID_Controller = 1,
        RFID_Module = 2
    }
}
