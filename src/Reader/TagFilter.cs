using System;

namespace RFID.Reader
{
    /// <summary>
    /// Filter for tag write operations.
    /// </summary>
    public class TagFilter
    {
        /// <summary>
        /// Tag memory bank
        ///	Valid values
        /// 0 - Reserved
        /// 1 - EPC
        /// 2 - TID
        /// 3 - User data
        /// </summary>
        public byte memoryBankId;
        /// <summary>
        /// Offset from the start of the Tag memory bank in bits.
        /// </summary>
        public UInt16 offsetFromStartOfMemoryBankInBits;
        /// <summary>
        /// Length of the Tag filter in bits.
        /// </summary>
        public UInt16 lengthOfFilterInBits;
        /// <summary>
        /// data bits.
        /// </summary>
        public byte[] dataBits;
    }
}
