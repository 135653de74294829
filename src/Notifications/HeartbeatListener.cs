/*
 * Receives heartbeat datagrams on a UDP port on a background thread, parses each into
 * HeartbeatProperties and passes it to heartbeatEvent. Start sets the active flag and launches
 * Listen, which binds the socket and loops until Stop clears the flag; handlers run on that
 * listener thread.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace RFID.Notifications
{
	public class HeartbeatListener
	{
		ushort mHeartbeatPort = 3988;
		volatile bool mListenerActive = false;
		System.Threading.Thread mHeartbeatThread = null;
		/// <summary>
		/// A public delegate field rather than an event, so callers assign or combine handlers
		/// directly; it is invoked on the listener thread.
		/// </summary>
		public HeartbeatEventHandler heartbeatEvent = null;

		public HeartbeatListener(ushort listenerPort = 3988)
		{
			mHeartbeatPort = listenerPort;
		}

		public void Start()
		{
			//Set up the thread object.
			mListenerActive = true;     // before the thread starts, so an early Stop is not overwritten
			mHeartbeatThread = new System.Threading.Thread(Listen);
			mHeartbeatThread.Start();
		}

		void Listen()
		{
			IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, mHeartbeatPort);
			Socket listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			EndPoint senderRemoteEP = new IPEndPoint(IPAddress.Any, 0);

			// Address reuse together with shared use lets other sockets bind the same heartbeat
			// port.
			listenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listenerSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
			listenerSocket.ExclusiveAddressUse = false;
			listenerSocket.Bind(localEndPoint);

			while (mListenerActive)
			{
				try
				{
					SocketFlags socketFlags = SocketFlags.None;
					IPPacketInformation packetInformation;
					// A fresh zero-filled buffer on each pass means the bytes past the datagram
					// are zero, which HeartbeatProperties uses to find the end of the text.
					byte[] dataBytes = new byte[2048];
					int bytesRead = listenerSocket.ReceiveMessageFrom(dataBytes, 0, 2048, ref socketFlags, ref senderRemoteEP, out packetInformation);
					if (bytesRead > 0)
						RaiseNewHeartbeat(new HeartbeatProperties(dataBytes));
				}//try
				catch (Exception e)
				{
					// Receive and parse failures are only printed; the loop keeps running.
					Console.WriteLine(e.Message);
				}
			}//while
			listenerSocket.Close();
		}//Listen

		/// <summary>
		/// Only clears the flag; the receive loop closes the socket once it wakes.
		/// </summary>
		public void Stop() { mListenerActive = false; }

		/// <summary>
		/// Usage: myListener.RaiseNewHeartbeat(heartbeatProperties);
		/// </summary>
		public void RaiseNewHeartbeat(HeartbeatProperties heartbeatProperties)
		{

			HeartbeatEventArgs args = new HeartbeatEventArgs { HeartbeatProperties = heartbeatProperties, EventTime = DateTime.Now };
			heartbeatEvent?.Invoke(this, args);
		}//RaiseNewHeartbeat
	}

}
