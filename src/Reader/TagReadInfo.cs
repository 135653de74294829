namespace RFID.Reader
{
    public class TagReadInfo:SensorInfo
    {
        /// <summary>
        /// Values of the type byte (the antenna byte) of a streamed tag record: antennas 0 to 3.
        /// </summary>
        public const int TAG_RESPONSE_TAG = 0;
        public const int TAG_RESPONSE_TAG_ALT = 1;
        public const int TAG_RESPONSE_SENSOR = 2;
        public const int TAG_RESPONSE_EPIC = 3;

        /// <summary>
        /// A fresh read starts with OK status, antenna 0 and empty codes.
        /// </summary>
        public TagReadInfo()//Default Constructor
        {
            // Fields start from the same values Clear sets, so a new object and a cleared one
            // compare alike.
            Clear();
        }

        /// <summary>
        /// This method clears the structure - used to clear a TAG info before the next one is filled in
        /// </summary>
        public void Clear()
        {
            // Clear leaves epcLength and EPIC untouched; reset them yourself when reusing an
            // object across reads.
            status = RFIDStatus.OK;
            antennaNumber = 0;
            // Empty strings rather than null keep string handling of a cleared tag from failing.
            EPC = "";
            TID = "";
            RSSI = 0;
            PC = 0;
            XPC1 = 0;
            XPC2 = 0;
        }

        /// <summary>
        /// EPCLength, in bytes
        /// </summary>
        public byte epcLength;

        /// <summary>
        /// EPC, as a hex string - could be just the PC + EPC code, or if the option this is also supported by the reader - the PC + EPC + CRC
        /// </summary>
        public string EPC;

        /// <summary>
        /// EPICs returned by the Tag. 
        /// </summary>
        public string[] EPIC;

        /// <summary>
        /// RSSI
        /// </summary>
        public double RSSI;

        /// <summary>
        /// PC
        /// </summary>
        public ushort PC;

        /// <summary>
        /// XPC1
        /// </summary>
        public ushort XPC1;

        /// <summary>
        /// XPC2
        /// </summary>
        public ushort XPC2;


        /// <summary>
        /// This is always the burnt-in TID of the tag, so could be used for authentication, even if the tag does not have user memory
        /// </summary>
        public string TID;


    }
}
