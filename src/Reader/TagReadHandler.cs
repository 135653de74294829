using RFID.Reader;

namespace RFID.Reader
{
    /// <summary>
    /// Async Tag identification handlers
    /// Handler Parameter
    /// 		tagInfo:    [out]<see cref="TagReadInfo"/>
    /// </summary>
    public delegate void TagReadHandler(TagReadInfo tagInfo);

    /// <summary>
    /// Async Tag identification in ExecuteCommand through Async Identify API
    /// Handler Parameter
    /// 		tagInfo:    [out]<see cref="TagReadInfo"/>
    ///  	reader: [out]<see cref="RFIDReader"/> The Reader object that triggers the handler
    /// </summary>
    public delegate void TagReadHandler2(TagReadInfo tagInfo, RFIDReader reader);
}
