using System;

namespace RFID.Reader
{
    /// <summary>
    /// SJC parameters.
    /// </summary>
    public class SJC_Parameters
    {
		/// <summary>
		/// True if SJC enabled.
		/// </summary>
		public bool SJC_Enabled = true;
		/// <summary>
		/// The coarse scan size.
		/// </summary>
		public int CoarseScanSize = 4;
		/// <summary>
		/// The coarse scan step.
		/// </summary>
		public int CoarseScanStep = 3;
		/// <summary>
		/// The number of fine scans.
		/// </summary>
		public int FineScanCount = 3;
		/// <summary>
		/// True when RSSI reporting is enabled.
		/// </summary>
		public bool RSSI_ReportingEnabled = false;
		/// <summary>
		/// Packed format.
		/// </summary>
		public byte[] rawResponse;
		
		/// <summary>
		/// Constructor.
		/// </summary>
        public SJC_Parameters()
        {
            rawResponse = GetPackedContents();
        }
		
		/// <summary>
		/// Constructor that initializes itself with a <c>commandResponse</c>.
		/// </summary>
        public SJC_Parameters(byte[] commandResponse)
        {
            rawResponse = new byte[commandResponse.Length];
            Array.Copy(commandResponse, rawResponse, commandResponse.Length);

            // Fields are read from bytes 7 to 9, so a response shorter than 10 bytes throws
            // IndexOutOfRangeException. Each field is a 4-bit nibble or a single bit; for example,
            // byte 7 = 0x41 gives enabled = true and CoarseScanSize = 4.
            SJC_Enabled = ((commandResponse[7] & 0x01) != 0);
            CoarseScanSize = ((commandResponse[7] >> 4) & 0x0F);
            CoarseScanStep = (commandResponse[8] & 0x0F);
            FineScanCount = ((commandResponse[8] >> 4) & 0x0F);
            RSSI_ReportingEnabled = ((commandResponse[9] & 0x01) != 0);
        }

        /// <summary>
        /// Convert this <see cref="SJC_Parameters"/> object into a hex string.
        /// </summary>
        public override string ToString()
        {
            // This rebuilds rawResponse from the current fields, replacing any bytes copied in by
            // the response constructor.
            rawResponse = GetPackedContents();
            return BitConverter.ToString(rawResponse);
        }

        /// <summary>
        /// Convert this <see cref="SJC_Parameters"/> object into a packed byte[].
        /// </summary>
        protected internal byte[] GetPackedContents()
        {
            // Byte 3 is always left zero.
            var sjcbits = new byte[4];
            sjcbits[0] = (byte)(SJC_Enabled ? 1 : 0);
            // Only the low 4 bits of CoarseScanSize survive, so values above 15 wrap. With the
            // defaults (size 4, enabled), byte 0 is 0x41.
            sjcbits[0] |= (byte)((CoarseScanSize << 4) & 0xF0);

            // FineScanCount goes in the high nibble and CoarseScanStep in the low nibble. The
            // defaults 3 and 3 give 0x33, matching the layout of response byte 8.
            sjcbits[1] = (byte)(((FineScanCount << 4) & 0xF0)
                          | (CoarseScanStep & 0x0F));

            sjcbits[2] = (byte)(RSSI_ReportingEnabled ? 1 : 0);
            return sjcbits;
        }
    }
}
