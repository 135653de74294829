/*
 * Communication result codes where OK is 0 and each failure is 1000 plus a hex index from 0x001 to
 * 0x00F, so failures span 1001 to 1015.
 */
namespace RFID.ReaderComm
{
    public enum ReaderCommExceptionCodes
    {
        OK = 0x000,
        InvalidHeader = 1000 + 0x001,
        InvalidTrailer = 1000 + 0x002,
        IncorrectCRC = 1000 + 0x003,
        InvalidResponseCode = 1000 + 0x004,
        ReceivedErrorResponse = 1000 + 0x005,
        ReceivedNotImplementedResponse = 1000 + 0x006,
        ReceivedNoHardwareSupportResponse = 1000 + 0x007,
        ConnectCallbackException = 1000 + 0x008,
        SocketClosed = 1000 + 0x009,
        /// <summary>
        /// For example, 1000 + 0x00A gives this code the value 1010.
        /// </summary>
        SendCallbackException = 1000 + 0x00A,
        HeaderCallbackException = 1000 + 0x00B,
        ReceiveCallbackException = 1000 + 0x00C,
        ReaderSocketForciblyClosed = 1000 + 0x00D,
        InvalidResponseSize = 1000 + 0x00E,
        AuthenticationFailure = 1000 + 0x00F
    }
}
