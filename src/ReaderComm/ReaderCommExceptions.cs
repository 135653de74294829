/*
 * Defines the exception types for reader communication. Four carry only a message, three also
 * record a command code, and one records the expected and received response codes, the response
 * length and the buffer text. Each derives directly from Exception, so catching
 * ReaderCommException does not catch the others.
 */
using System;

namespace RFID.ReaderComm {
    public class ReaderCommException : Exception {
		public ReaderCommException(string exMessage) : base(exMessage) { }
	}

	public class ReaderReceivedErrorResponse : Exception {
		public ReaderReceivedErrorResponse(string exMessage) : base(exMessage) { }
	}

	public class ReaderInternalTimeoutResponse : Exception {
		public ReaderInternalTimeoutResponse(string exMessage) : base(exMessage) { }
	}

	public class ReaderReceivedNotImplementedResponse : Exception {
		/// <summary>
		/// The private setter means the code passed to the constructor cannot change after
		/// creation.
		/// </summary>
		public byte commandCode { get; private set; }

		public ReaderReceivedNotImplementedResponse(string exMessage, byte commandCode) : base(exMessage) {
			this.commandCode = commandCode;
		}
	}

	public class ReaderReceivedNoHardwareSupportResponse : Exception {
		public byte commandCode { get; private set; }
		public ReaderReceivedNoHardwareSupportResponse(string exMessage, byte commandCode) : base(exMessage) {
			this.commandCode = commandCode;
		}
	}

    public class ReaderCommForciblyReset : Exception {
        public ReaderCommForciblyReset(string exMessage) : base(exMessage) { }
    }

    public class BadCommandException : Exception {
		/// <summary>
		/// Unlike the response exceptions, this is a public mutable field; the default 0 is
		/// replaced by the constructor argument.
		/// </summary>
		public byte commandCode = 0;

		public BadCommandException(string exMessage, byte command) : base(exMessage) {
            commandCode = command;
		}
	}

    public class InvalidResponseException : Exception {
		public byte expectedResponse = 0;
		public byte receivedResponse = 0;
		public int responseLength = 0;
		public string response = "";

		/// <summary>
		/// Both codes are kept so a handler can report the mismatch together with the response
		/// length and text.
		/// </summary>
		public InvalidResponseException(string exMessage, byte expectedResponse,
                                        byte receivedResponse, int responseLength, string receivedBuffer) : base(exMessage) {
            this.expectedResponse = expectedResponse;
            this.receivedResponse = receivedResponse;
            this.responseLength   = responseLength;
            // The received buffer is stored in the public field response, not in the message.
            response              = receivedBuffer;
		}
	}
}
