namespace RFID.Reader
{
    public class ExpressoModeParameters
    {
       

        /// <summary>
        /// Time in second that the Phase 1 will take (in seconds).
        /// </summary>
        public ushort phase1Time;

        /// <summary>
        /// Q Equivalent starting value that will be used when Phase2 is entered.
        /// </summary>
        public byte phase2StartQ;


        /// <summary>
        /// Both values are stored as given, with no range check.
        /// </summary>
        public ExpressoModeParameters(ushort p1Time, byte p2StartQ)
        {
            phase1Time = p1Time;
            phase2StartQ = p2StartQ;
        }
    }
}
