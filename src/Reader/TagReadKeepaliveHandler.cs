namespace RFID.Reader
{
    /// <summary>
    /// Async Tag identification in ExecuteCommand through Async Identify API
    /// Handler Parameter
    /// 		status:     [out]<see cref="RFIDStatus"/>
    /// 		reader:     [out]<see cref="RFIDReader"/> The Reader object that triggers the handler
    /// </summary>
    public delegate void TagReadKeepaliveHandler(RFIDStatus status, RFIDReader reader);
}
