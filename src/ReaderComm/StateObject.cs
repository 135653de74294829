/*
 * Holds the state for reading one reader response: the stream, target subsystem, expected command
 * ids, header and response byte counts, a fixed 1000-byte buffer, and an error code with message
 * and data.
 */
namespace RFID.ReaderComm
{
    public class StateObject
    {
        public RFIDCommStream workStream = null;

        public ReaderSubsystem module;

        public int commandId1 = -1;
        public int commandId2 = -1;
        public int subcommandId = -1;

        public bool subsystemMatch = true;

        public int messageSize = -1;
        public int headerBytesRead = 0;
        public const int HeaderSize = 4;

        /// <summary>
        /// BufferSize is a const, so it can be used here before its declaration.
        /// </summary>
        public byte[] buffer = new byte[BufferSize];
        public const int BufferSize = 1000;
        public int responseBytesRead = 0;

        public ReaderCommExceptionCodes exception = ReaderCommExceptionCodes.OK;

        public string exceptionMessage = "";
        public object exceptionData = null;

        public StateObject(RFIDCommStream client, int messageId, ReaderSubsystem module)
        {            
            exception = ReaderCommExceptionCodes.OK;

            workStream = client;

            headerBytesRead = 0;
            responseBytesRead = 0;
            commandId1 = messageId;
            // Both command ids start equal to the message id, while subcommandId is reset to -1.
            commandId2 = messageId;
            subcommandId = -1;

            subsystemMatch = true;

            this.module = module;
        }
    }
}
