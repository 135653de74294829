using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RFID.Notifications
{
	/// <summary>
	/// Accepts reader notification TCP connections. The constructor binds and starts listening at
	/// once, so a busy port throws from new.
	/// </summary>
	public class ElreNexListener
	{
		private string _IPAddress;
		private int Port;
		private TcpListener server;
		public event ConnectionEstablishedEventHandler ConnectionEstablished;
		public event ConnectionClosedEventHandler ConnectionClosed;
		public event MessageReceivedEventHandler MessageReceived;
		public event ErrorEventHandler ErrorEvent;


		public bool Listening = false;
		private System.Threading.Thread mCommThread = null;
		private MessageHandler mh = null;

		public ElreNexListener(string _ipAddress, int _port)
		{
			_IPAddress = _ipAddress.Trim();
			Port = _port;
			Console.WriteLine("Setting Up Listener...");

			// An empty or whitespace-only address binds to all interfaces.
			if (_IPAddress == "")
				server = new TcpListener(IPAddress.Any, Port);
			else
				server = new TcpListener(IPAddress.Parse(_IPAddress), Port);

			server.Start();
			Console.WriteLine("Listener Ready.");
		}

		/// <summary>
		/// Blocks the caller until StopListening. Each accepted client gets its own thread, but
		/// only the newest handler and thread are kept.
		/// </summary>
		public void StartListening()
		{
			Listening = true;
			//Listen forever
			while (Listening)
			{
				ArrayList dummyList = new ArrayList();
				dummyList.Add(server.Server);

				//Set SocketList.Count to 0 if a new connection request is not waiting
				//Select() times out after 100 microseconds to avoid exhuasting CPU
				// Select throws once StopListening has closed the socket, which ends the loop.
				try { Socket.Select(dummyList, null, null, 100); }
				catch (ObjectDisposedException) { break; }

				// The flag is checked again because StopListening may have closed the socket while
				// Select was waiting.
				if (Listening && dummyList.Contains(server.Server))
				{
					mh = new MessageHandler(server.AcceptTcpClient(), this);
					RaiseNewConnection("New Connection.", mh.ClientIPAddress);
					mCommThread = new System.Threading.Thread(mh.HandleNotification);
					mCommThread.Start();
				}
			}
			// Only the most recent connection's thread is waited for: StopListening closed its
			// stream, which ends it. Earlier client threads keep running.
			if (mCommThread != null)
			{
				Console.WriteLine("Waiting for comm thread");
				mCommThread.Join();
				mCommThread = null;
				Console.WriteLine("Comm thread ended");
			}
			Console.WriteLine("Stopping server");
			server.Stop();
			Console.WriteLine("Server Stopped");
		}

		public void StartListeningInThread()
		{
			new System.Threading.Thread(StartListening).Start();
		}

		/// <summary>
		/// Closing the listening socket wakes Select. Closing the stream makes the blocked ReadLine
		/// throw, which ends the handler.
		/// </summary>
		public void StopListening()
		{
			Listening = false;
			server.Server.Close();
			if (mh != null) /* Lets server know that client initiated socket close */
			{
				mh.Close();
			}

		}

		public void RaiseNewConnection(string Message, string ClientIPAddress)
		{

			ElreNexListenerEventArgs args = new ElreNexListenerEventArgs { StrData = Message, ClientIPAddress = ClientIPAddress, EventTime = DateTime.Now, ErrorType = 0 };
			ConnectionEstablished?.Invoke(this, args);
		}

		public void RaiseClosedConnection(string Message, string ClientIPAddress)
		{
			ElreNexListenerEventArgs args = new ElreNexListenerEventArgs { StrData = Message, ClientIPAddress = ClientIPAddress, EventTime = DateTime.Now, ErrorType = 0 };
			ConnectionClosed?.Invoke(this, args);
		}

		public void RaiseMessageReceived(string Message, string ClientIPAddress)
		{
			ElreNexListenerEventArgs args = new ElreNexListenerEventArgs { StrData = Message, ClientIPAddress = ClientIPAddress, EventTime = DateTime.Now, ErrorType = 0 };
			MessageReceived?.Invoke(this, args);
		}

		public void RaiseErrorEvent(string Message, string ClientIPAddress)
		{
			ElreNexListenerEventArgs args = new ElreNexListenerEventArgs { StrData = Message, ClientIPAddress = ClientIPAddress, EventTime = DateTime.Now, ErrorType = 1 };
			ErrorEvent?.Invoke(this, args);
		}

	}

	/// <summary>
	/// Reads newline-terminated text from one client and reports each line as a separate message.
	/// </summary>
	internal class MessageHandler
	{
		private System.IO.Stream ClientStream;
		private TcpClient Client;
		private ElreNexListener myListener;

		public string ClientIPAddress { get; }

		public MessageHandler(TcpClient Client, ElreNexListener listener)
		{
			this.Client = Client;
			this.ClientStream = Client.GetStream();
			this.myListener = listener;
			this.ClientIPAddress = ((IPEndPoint)Client.Client.RemoteEndPoint).Address.ToString();
		}

		public void HandleNotification()
		{

			System.IO.StreamWriter sw = new System.IO.StreamWriter(ClientStream);
			System.IO.StreamReader sr = new System.IO.StreamReader(sw.BaseStream);
			string sTemp;
			string sMessage = "";

			try
			{
				while ((sTemp = sr.ReadLine()) != null)
				{
					// The newline is added back because ReadLine strips it.
					sMessage = sMessage + sTemp + "\n";
					myListener.RaiseMessageReceived(sMessage, ClientIPAddress);
					sMessage = "";
				}
			}
			catch //eats exception that will be thrown at Close()
			{
				myListener.RaiseErrorEvent("Socket Error.", ClientIPAddress);
			}
			finally
			{
				// Always raises a final message, which holds whatever is left in sMessage,
				// normally "".
				myListener.RaiseMessageReceived(sMessage, ClientIPAddress);
				myListener.RaiseClosedConnection("Connection Closed.", ClientIPAddress);
				this.Close();
				this.ClientStream.Dispose();
			}
		}

		public void Close()
		{
			ClientStream.Close();
		}

	}
}
