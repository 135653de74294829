namespace RFID.Reader
{
    /// <summary>
    /// Handler is called for each tag access operation allowing the application to judge the per tag access status.
    /// The data stream for the data operation can be set to any application defined context class.
    /// If data stream is set for an operation then the reader will pass the same data stream back in this handler for the operation.
    ///
    /// The handler prototype follows:
    /// void HandlerTagAccessStatus(AccessInfo accessInfo, RFIDReader reader, object obj);
    ///    Return Value:
    ///    				void
    ///
    /// Handler Parameter
    ///    accessInfo: [out] Returns the <see cref="AccessInfo"/> parameter of the <c>PerformAccessOperation</c> method.
    ///  	reader: [out]<see cref="RFIDReader"/> The Reader object that triggers the handler
    ///     object: [out] The device specific context object
    /// </summary>
    public delegate void AccessDataStreamHandler(AccessInfo accessInfo, RFIDReader reader, object obj);
}
