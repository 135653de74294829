using Microsoft.Win32;

namespace RFID.Reader
{
    /// <summary>
    /// Reader Hardware Configuration
    /// </summary>
    public class ReaderConfig
    {
        /// <summary>
        /// Number of antennas on this unit
        /// </summary>
        public byte numberOfAntennas;

        /// <summary>
        /// Number of Ethernet Ports - sometimes different readers have more, single Ethernet or #0 is also supported
        /// </summary>
        public byte numberOfEthernetPorts;

        /// <summary>
        /// Counts are bytes, so each lies between 0 and 255.
        /// </summary>
        public byte numberOfGPIs;

        /// <summary>
        /// Nothing here ties this count to numberOfGPIs.
        /// </summary>
        public byte numberOfGPOs;
        /// <summary>
        /// Does the device support external power input (DC Input).
        /// </summary>
        public bool hasDCInput;
    }

}
