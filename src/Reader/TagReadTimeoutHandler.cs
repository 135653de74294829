namespace RFID.Reader
{
     /// <summary>
    /// Async Tag identification handlers
    /// Handler Parameter
    /// 		status:     [out]<see cref="RFIDStatus"/>
    /// 		reader:     [out]<see cref="RFIDReader"/> The Reader object that triggers the handler 
    /// </summary>
    public delegate void TagReadTimeoutHandler(RFIDStatus status, RFIDReader reader);
}
