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


		public volatile bool Listening = false;   // cleared by StopListening from another thread
		private System.Threading.Thread mCommThread = null;
		private MessageHandler mh = null;
		internal ArrayList handlers = ArrayList.Synchronized(new ArrayList());   // open connections, for StopListening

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
		/// Blocks the caller until StopListening. Each accepted client gets its own thread; every
		/// open handler is kept until its connection ends, but only the newest thread is joined.
		/// </summary>
		public void StartListening()
		{
			Listening = true;
			//Listen forever
			while (Listening)
			{
				ArrayList socketList = new ArrayList();
				socketList.Add(server.Server);

				//Set SocketList.Count to 0 if a new connection request is not waiting
				//Select() times out after 100 microseconds to avoid exhuasting CPU
				// Select throws once StopListening has closed the socket, which ends the loop.
				try { Socket.Select(socketList, null, null, 100); }
				catch (ObjectDisposedException) { break; }

				// The flag is checked again because StopListening may have closed the socket while
				// Select was waiting.
				if (Listening && socketList.Contains(server.Server))
				{
					mh = new MessageHandler(server.AcceptTcpClient(), this);
					handlers.Add(mh);
					RaiseNewConnection("New Connection.", mh.ClientIPAddress);
					mCommThread = new System.Threading.Thread(mh.HandleNotification);
					mCommThread.Start();
				}
			}
			// Only the most recent connection's thread is waited for: StopListening closed every
			// handler's stream, which ends each thread.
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
		/// Closing the listening socket wakes Select. Closing each open stream makes its blocked
		/// ReadLine throw, which ends that handler.
		/// </summary>
		public void StopListening()
		{
			Listening = false;
			server.Server.Close();
			foreach (MessageHandler open in handlers.ToArray()) /* Lets server know that client initiated socket close */
			{
				open.Close();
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

			string sTemp;
			string sMessage = "";

			try
			{
				// Inside the try: StopListening may have closed the stream before this thread ran.
				System.IO.StreamWriter sw = new System.IO.StreamWriter(ClientStream);
				System.IO.StreamReader sr = new System.IO.StreamReader(sw.BaseStream);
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
				// Raises a final message only when something is left in sMessage.
				if (sMessage != "")
					myListener.RaiseMessageReceived(sMessage, ClientIPAddress);
				myListener.handlers.Remove(this);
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
