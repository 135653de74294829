/*
 * Receives reader system messages as UDP datagrams and turns each one into a typed event. The
 * constructor binds the socket. StartListening blocks the caller and reads one datagram per pass:
 * it takes the sender address from payload bytes 4-7 and dispatches on the type in byte 18 to a
 * Raise method. That method builds the matching argument object, decodes the fields after byte 18
 * and invokes the event on the listening thread. StopListening only clears the flag, and the
 * socket is closed once the loop ends.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RFID.Notifications
{
	/// <summary>
	/// Thrown by StartListening when no ReaderRebooted handler is attached.
	/// </summary>
	public class ListenerCallbackNotSet : Exception
	{
		public ListenerCallbackNotSet(string exMessage) : base(exMessage) { }
	}

	/// <summary>
	/// Thrown by StartListening when the listening flag is already set.
	/// </summary>
	public class AlreadyListening : Exception
	{
		public AlreadyListening(string exMessage) : base(exMessage) { }
	}

	/// <summary>
	/// Custom Class for either Checking for these SysMessages or Just Listening for Them. Can be ran in seperate thread.
	/// </summary>
	public class SysMessageListener
	{
		private Socket listenerSocket = null;
		private EndPoint senderRemoteEP;
		/// <summary>
		/// setting to exit the listener
		/// </summary>
		public bool listening { get; private set; }

		public event RebootEventHandler ReaderRebooted;

		public event GPIChangedEventHandler GPIChanged;

		public event AntennaConnectionChangedEventHandler AntennaConnectionChanged;

		public event CurrentTemperatureNoticeHandler TemperatureMessage;

		public event OverTempertureAlertHandler TemperatureAlert;

		public event AutoSensConnectionEventHandler AutoSensConnectionEvent;

		public event AutoResumeEventHandler AutoResumeMessage;

		public event OtherNoticeHandler OtherMessage;

		public SysMessageListener(int _port = 3984)
		{
			listening = false;
			// Binding any local address with address reuse and shared use lets other sockets bind
			// the same port.
			IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, _port);
			listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			/* The empty sender thingy that will get rewritten when real data comes in */
			senderRemoteEP = new IPEndPoint(IPAddress.Any, 0);

			listenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listenerSocket.ExclusiveAddressUse = false;
			listenerSocket.Bind(localEndPoint);
		}

		/// <exception cref="ListenerCallbackNotSet"> Exception Thrown if Capture Callback is not specified. </exception>
		public void StartListening()
		{
			// ReaderRebooted must have a handler before listening starts; the other events may
			// stay empty.
			if (listening == true) { throw new AlreadyListening("Listener is already started"); }
			if (ReaderRebooted == null) { throw new ListenerCallbackNotSet("Listener callback has not be set"); }
			listening = true;
			try
			{
				// StopListening takes effect only after the next datagram returns from
				// ReceiveFrom, since the loop checks the flag between receives.
				while (listening)
				{
					// The buffer is not trimmed to bytesRead, so the decoders read fixed offsets
					// in a 2048-byte array, and the bytes past the datagram are zero.
					byte[] dataBytes = new byte[2048];
					int bytesRead = listenerSocket.ReceiveFrom(dataBytes, ref senderRemoteEP);
					// The sender address is built from payload bytes 4-7 as a dotted quad, not
					// taken from senderRemoteEP.
					String clientIpAddress = String.Format("{0}.{1}.{2}.{3}", dataBytes[4], dataBytes[5], dataBytes[6], dataBytes[7]);
					// Byte 18 holds the message type.
					switch (dataBytes[18])
					{
						case 0x01: { RaiseReaderBooted("Reader Boot Event.", clientIpAddress, dataBytes); break; }
						case 0x10: { RaiseGPIChangedNotice(clientIpAddress, dataBytes); break; }
						case 0x20: { RaiseCurrentTemperatureNotice(clientIpAddress, dataBytes); break; }
						case 0x30: { RaiseAntennaConnectionChangedNotice(clientIpAddress, dataBytes); break; }
						// Types 0xA0-0xA2 share one handler, each passing its own alert-level
						// constant.
						case 0xA0: { RaiseOverTempertureAlert(clientIpAddress, ElreNexTemperatureEventArgs.OVERTEMP_WARNING, dataBytes); break; }
						case 0xA1: { RaiseOverTempertureAlert(clientIpAddress, ElreNexTemperatureEventArgs.OVERTEMP_ALARM, dataBytes); break; }
						case 0xA2: { RaiseOverTempertureAlert(clientIpAddress, ElreNexTemperatureEventArgs.HIT_UPPER_TEMP_LIMIT, dataBytes); break; }
						case 0xA3: { RaiseAutoSensConnectionEvent(clientIpAddress, dataBytes); break; }
						case 0xA8: { RaiseAutoResumeEventNotice(clientIpAddress, dataBytes); break; }
						// Any unlisted type, including 0x00, goes to OtherMessage with the raw
						// bytes.
						default: { RaiseOtherNotice(clientIpAddress, dataBytes); break; }
					}
				}
			}
			catch (SocketException e)
			{
				// Only socket errors are caught here; an exception from a handler propagates out.
				// Either way the finally block closes the socket, so the instance cannot start
				// listening again.
				System.Console.WriteLine(e);
			}
			finally
			{
				listenerSocket.Close();
			}
		}

		public void StopListening()
		{
			listening = false;
		}

		/// <summary>
		/// Boot messages reuse the base argument type, which carries only the uptime and
		/// notification count decoded by its constructor.
		/// </summary>
		private void RaiseReaderBooted(string Message, string ipAddress, byte[] message)
		{
			ElreNexListenerEventArgs args = new ElreNexListenerEventArgs(ipAddress, message);
			args.StrData = Message;
			ReaderRebooted?.Invoke(this, args);
		}

		private void RaiseGPIChangedNotice(string ipAddress, byte[] message)
		{
			ElreNexGPIChangedEventArgs args = new ElreNexGPIChangedEventArgs(ipAddress, message);
			// Bits 0-3 of byte 19 give inputs 0-3; e.g. 0x05 sets entries 0 and 2.
			Int32 gpi = message[19];
			args.StrData = string.Format("GPI Changed: {0}", gpi);
			args.gpiState[0] = ((gpi & 0x1) != 0);
			args.gpiState[1] = ((gpi & 0x2) != 0);
			args.gpiState[2] = ((gpi & 0x4) != 0);
			args.gpiState[3] = ((gpi & 0x8) != 0);
			GPIChanged?.Invoke(this, args);
		}

		private void RaiseAntennaConnectionChangedNotice(string ipAddress, byte[] message)
		{
			ElreNexAntennaConnectionChangedEventArgs args = new ElreNexAntennaConnectionChangedEventArgs(ipAddress, message);
			args.StrData = string.Format("Antenna Connection Change: {0} {1} {2} {3}",
				message[19], message[20], message[21], message[22]);
			// Each of bytes 19-22 maps to one antenna and counts as true only when it equals 1.
			args.antennaState[0] = (message[19] == 1);
			args.antennaState[1] = (message[20] == 1);
			args.antennaState[2] = (message[21] == 1);
			args.antennaState[3] = (message[22] == 1);
			AntennaConnectionChanged?.Invoke(this, args);
		}

		private void RaiseCurrentTemperatureNotice(string ipAddress, byte[] message)
		{
			ElreNexTemperatureReportArgs args = new ElreNexTemperatureReportArgs(ipAddress, message);
			// Big-endian hundredths of a degree: bytes 0x0A, 0x28 give 2600, reported as 26.0.
			args.moduleTemperature = ((message[19] << 8 | message[20])) / 100.0;
			args.StrData = string.Format("Temperature: {0} degC", args.moduleTemperature);
			TemperatureMessage?.Invoke(this, args);
		}

		private void RaiseOverTempertureAlert(string ipAddress, byte alertLevel, byte[] message)
		{
			ElreNexTemperatureEventArgs args = new ElreNexTemperatureEventArgs(ipAddress, message);
			args.level = alertLevel;
			// The alert level comes from the dispatch on the message type, not from the payload.
			switch (alertLevel)
			{
				case ElreNexTemperatureEventArgs.OVERTEMP_WARNING:
					args.moduleTemperature = ((message[19] << 8 | message[20])) / 100.0;
					args.StrData = string.Format("Over-Temperature Warning: {0}", args.moduleTemperature);
					break;
				case ElreNexTemperatureEventArgs.OVERTEMP_ALARM:
					args.moduleTemperature = ((message[19] << 8 | message[20])) / 100.0;
					args.StrData = string.Format("Over-Temperature Alarm: {0}", args.moduleTemperature);
					break;
				case ElreNexTemperatureEventArgs.HIT_UPPER_TEMP_LIMIT:
					// This level carries no reading, so the fixed limit is reported.
					args.moduleTemperature = 85.0;
					args.StrData = "Temperature Limit (85C) hit";
					break;
			}
			TemperatureAlert?.Invoke(this, args);
		}

		private void RaiseAutoSensConnectionEvent(string ipAddress, byte[] message)
		{
			ElreNexAutoSensConnectionEventArgs args = new ElreNexAutoSensConnectionEventArgs(ipAddress, message);
			// Byte 19 is the event kind and bytes 20-21 are a big-endian count; a kind outside 1-3
			// leaves StrData empty but still raises the event.
			args.connectionEventType = message[19];
			args.missedConnectionCount = ((message[20] << 8) | message[21]);

			switch (args.connectionEventType)
			{
				case ElreNexAutoSensConnectionEventArgs.AUTOSENS_CONNECTION_UNAVAILABLE:
					args.StrData = string.Format("Unable to establish connection for AutoSens data delivery. Number of unsuccessful attempts: {0}", args.missedConnectionCount);
					break;
				case ElreNexAutoSensConnectionEventArgs.AUTOSENS_CONNECTION_DROPPED:
					args.StrData = string.Format("AutoSens data delivery interrupted. Number of unsuccessful attempts: {0}", args.missedConnectionCount);
					break;
				case ElreNexAutoSensConnectionEventArgs.AUTOSENS_CONNECTION_RESTABLISHED:
					args.StrData = string.Format("AutoSens data delivery reestablished. Number of unsuccessful attempts: {0}", args.missedConnectionCount);
					break;
			}

			AutoSensConnectionEvent?.Invoke(this, args);

		}

		private void RaiseAutoResumeEventNotice(string ipAddress, byte[] message)
		{
			ElreNexAutoResumeEventArgs args = new ElreNexAutoResumeEventArgs(ipAddress, message);
			args.autoResumeEventType = message[19];
			// Only a requested pause carries an interval, in byte 20; every other kind reports 0.
			args.autoResumeInterval = 0;

			switch (args.autoResumeEventType)
			{
				case ElreNexAutoResumeEventArgs.AUTORESUME_REQUESTED:
					args.autoResumeInterval = message[20];
					args.StrData = string.Format("AutoSens paused. To automatically resume in {0} minutes.", args.autoResumeInterval);
					break;
				case ElreNexAutoResumeEventArgs.AUTORESUME_RESTARTED:
					args.StrData = "AutoSens program automatically restarted.";
					break;
				case ElreNexAutoResumeEventArgs.AUTORESUME_MANUAL_RESTART:
					args.StrData = "AutoSens program manually restarted.";
					break;
				default:
					args.StrData = string.Format("Unknown AutoResume event type: {0}", args.autoResumeEventType);
					break;
			}
			AutoResumeMessage?.Invoke(this, args);
		}

		private void RaiseOtherNotice(string ipAddress, byte[] message)
		{
			ElreNexOtherEventArgs args = new ElreNexOtherEventArgs(ipAddress, message);
			args.messageId = message[18];
			// Byte 2 gives how many leading bytes are shown as hyphen-separated hex.
			args.StrData = string.Format("Other {0}: {1}", message[18], BitConverter.ToString(message, 0, message[2]));
			// messageData copies the whole 2048-byte buffer, including the zero padding past the
			// datagram.
			args.messageData = new byte[message.Length];
			Array.Copy(message, args.messageData, message.Length);
			OtherMessage?.Invoke(this, args);
		}
	}
}
