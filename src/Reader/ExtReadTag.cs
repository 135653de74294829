/*
 * Adds frequency and phase to a tag read record, built either empty or by copying each field of an
 * existing base record, and declares a handler type that receives such a record with its reader.
 */
namespace RFID.Reader
{
    /// <summary>
    /// Tag read information extended with frequency and phase.
    /// </summary>
    public class ExtTagReadInfo : TagReadInfo
    {
        public int Frequency;
        public int Phase;

        /// <summary>
        /// Create a new instance of the ExtTagReadInfo class.
        /// </summary>
        public ExtTagReadInfo() : base()
        {
            Clear();
        }

        /// <summary>
        /// Frequency and Phase are not set here, so they keep their default of zero.
        /// </summary>
        public ExtTagReadInfo(TagReadInfo _tri)
        {
            this.status = _tri.status;
            this.antennaNumber = _tri.antennaNumber;
            this.sensorStatus = _tri.sensorStatus;
            this.timeStamp = _tri.timeStamp;
            this.Tag = _tri.Tag;
            this.epcLength = _tri.epcLength;
            this.EPC = _tri.EPC;
            this.EPIC = _tri.EPIC;
            this.RSSI = _tri.RSSI;
            this.PC = _tri.PC;
            this.XPC1 = _tri.XPC1;
            this.XPC2 = _tri.XPC2;
            this.TID = _tri.TID;
        }

        /// <summary>
        /// Because this hides the base Clear, a call made through a TagReadInfo reference leaves
        /// Frequency and Phase unchanged.
        /// </summary>
        public new void Clear()
        {
            this.Frequency = 0;
            this.Phase = 0;
            base.Clear();
        }
    }

    public delegate void TagReadHandler3(ExtTagReadInfo tagInfo, RFIDReader reader);
}
