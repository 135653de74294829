using System;

namespace RFID.Notifications
{
	/// <summary>
	/// Instance of ElreNexListenerEventArgs is passed for all real time notification events.
	/// Additionally, it is passed to the Message function for the ElreNexListner's. 
	/// Currently, not custom event handlers are created since all tcp/ip messages currently implemented can be translated to a string.
	/// </summary>

	public class ElreNexListenerEventArgs : EventArgs
	{
		/// <summary>
		/// IP address of sender
		/// </summary>
		public string ClientIPAddress { get; set; }
		/// <summary>
		/// The time at which the event happened
		/// </summary>
		public DateTime EventTime { get; set; }
		/// <summary>
		/// Type of error sent Error Messages.
		/// </summary>
		public int ErrorType { get; set; }
		/// <summary>
		/// String that derives of ASCII into UTF8 of received messages, unprocessed.
		/// </summary>
		public string StrData { get; set; }

		/// <summary>
		/// Both values are read big-endian from the fixed offsets of a system message.
		/// </summary>
		public uint uptime { get; private set; }

		public uint notificationCount { get; private set; }

		public ElreNexListenerEventArgs()
		{
			ClientIPAddress = "";
			EventTime = DateTime.Now;
			ErrorType = 0;
			StrData = "";
		}

		public ElreNexListenerEventArgs(string ipAddress) : this()
		{
			this.ClientIPAddress = ipAddress;
		}

		public ElreNexListenerEventArgs(string ipAddress, byte[] message) : this()
		{
			this.ClientIPAddress = ipAddress;
			ExtractMessageDetails(message);
		}

		public void ExtractMessageDetails(byte[] message)
		{
			// Bytes 9..12 become the uptime, e.g. 00 00 01 00 gives 256. The message needs at
			// least 18 bytes.
			uptime = (uint)(message[9] << 24) | (uint)(message[10] << 16) | (uint)(message[11] << 8) | (uint)(message[12]);
			notificationCount = (uint)(message[14] << 24) | (uint)(message[15] << 16) | (uint)(message[16] << 8) | (uint)(message[17]);
		}
	}
}
