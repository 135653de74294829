/*
 * Holds the result of one tag access. The constructor starts it as OK, with a zero error code and
 * length and empty EPC and field strings.
 */
namespace RFID.Reader
{
    public class AccessInfo
    {
        public RFIDStatus Status;
        public ushort ErrorCode;
        public ushort EPCLength;
        public string EPC;
        public string TagField;

        public AccessInfo()
        {
            Status = RFIDStatus.OK;
            ErrorCode = 0;
            EPCLength = 0;
            EPC = "";
            TagField = "";
        }
    }
}
