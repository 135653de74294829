/*
 * Event-argument types for the system messages that SysMessageListener decodes. Each constructor
 * passes the raw datagram to the base class, which reads the big-endian uptime from bytes 9-12 and
 * the notification count from bytes 14-17, so the array needs at least 18 bytes. The subclass then
 * sets its defaults, and the listener fills the decoded fields after construction.
 */
namespace RFID.Notifications
{
	public class ElreNexGPIChangedEventArgs : ElreNexListenerEventArgs
	{
		public bool[] gpiState { get; set; }

		public ElreNexGPIChangedEventArgs(string ipAddress, byte[] message) : base(ipAddress, message)
		{
			// Four entries, one per input; the listener sets entry n from bit n of the message's
			// state byte.
			gpiState = new bool[4];
		}
	}

	public class ElreNexAntennaConnectionChangedEventArgs : ElreNexListenerEventArgs
	{
		public bool[] antennaState { get; set; }

		public ElreNexAntennaConnectionChangedEventArgs(string ipAddress, byte[] message) : base(ipAddress, message)
		{
			// Four entries, filled by the listener from one state byte per antenna.
			antennaState = new bool[4];

		}
	}

	public class ElreNexTemperatureReportArgs : ElreNexListenerEventArgs
	{
		public double moduleTemperature { get; set; }

		public ElreNexTemperatureReportArgs(string ipAddress, byte[] message) : base(ipAddress, message)
		{
			moduleTemperature = 0.0;
		}
	}

	public class ElreNexTemperatureEventArgs : ElreNexListenerEventArgs
	{
		public const int OVERTEMP_WARNING = 0;

		public const int OVERTEMP_ALARM = 1;

		public const int HIT_UPPER_TEMP_LIMIT = 2;

		public double moduleTemperature { get; set; }

		/// <summary>
		/// Holds one of the three constants above, set by the listener from the message type.
		/// </summary>
		public int level { get; set; }

		public ElreNexTemperatureEventArgs(string ipAddress, byte[] message) : base(ipAddress, message)
		{
			moduleTemperature = 0.0;
		}
	}

	public class ElreNexAutoSensConnectionEventArgs : ElreNexListenerEventArgs
	{
		public const int AUTOSENS_CONNECTION_UNAVAILABLE = 1;

		public const int AUTOSENS_CONNECTION_DROPPED = 2;

		public const int AUTOSENS_CONNECTION_RESTABLISHED = 3;

		public int connectionEventType;

		public int missedConnectionCount;

		public ElreNexAutoSensConnectionEventArgs(string ipAddress, byte[] message) : base(ipAddress, message)
		{
			connectionEventType = AUTOSENS_CONNECTION_UNAVAILABLE;
			missedConnectionCount = 0;
		}
	}

	public class ElreNexAutoResumeEventArgs : ElreNexListenerEventArgs
	{
		public const int AUTORESUME_REQUESTED = 1;

		public const int AUTORESUME_RESTARTED = 2;

		public const int AUTORESUME_MANUAL_RESTART = 3;

		public int autoResumeEventType;

		public int autoResumeInterval;

		/// <summary>
		/// Both fields keep the int default of 0 until the listener sets them.
		/// </summary>
		public ElreNexAutoResumeEventArgs(string ipAddress, byte[] message) : base(ipAddress, message)
		{
		}
	}

	public class ElreNexOtherEventArgs : ElreNexListenerEventArgs
	{
		public byte[] messageData;

		/// <summary>
		/// The message type, byte 18 of the message.
		/// </summary>
		public byte messageId { get; set; }

		public ElreNexOtherEventArgs(string ipAddress, byte[] message) : base(ipAddress, message)
		{
			messageId = 0;
		}
	}
}
