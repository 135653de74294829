/*
 * Exchanges framed commands and replies with a reader over TCP, or over TLS when the port is 5080.
 * Each frame is a two-byte header, a big-endian total length, a command byte, data, an XOR
 * checksum and a 0D 0A trailer. Every public operation first calls EstablishConnection, which
 * reuses or reopens clientStream, then starts an asynchronous write or read and blocks on a
 * ManualResetEvent that the matching callback sets. Callbacks report failures through the shared
 * StateObject, and the waiting method turns them into typed exceptions. Payloads reach the caller
 * through the shared receivedData and receivedDataLength fields and one event per kind, so
 * operations run one at a time. Shutdown drops the link after timeouts and socket failures, and
 * the next command reconnects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32.SafeHandles;


namespace RFID.ReaderComm
{
    /// <summary>
    /// Holds at most one RFIDCommStream at a time; several paths drop it through Shutdown, and the
    /// next EstablishConnection opens a new one.
    /// </summary>
    public class RFIDReaderComm : IDisposable 
    {
		// init to "not connect, disconnect, and clear" timeout values
		private const int DEFAULT_CONNECTION_TIMEOUT = 15000;
		private const int DEFAULT_DISCONNECTION_TIMEOUT = 15000;
		private const int DEFAULT_SEND_TIMEOUT = 5000;
		/// <summary>
		/// Public so callers can restore ReceiveTimeout after changing it; all these defaults are
		/// milliseconds handed to WaitHandle.WaitOne.
		/// </summary>
		public const int DEFAULT_RECEIVE_TIMEOUT = 15000;
        private const int DEFAULT_CLEAR_TIMEOUT = 5000;
        private const int DEFAULT_RECEIVE_BYTE_TIMEOUT = 15000;

		/// <summary>
		/// Equals the -1 that WaitHandle.WaitOne treats as wait without limit, so assigning it to a
		/// timeout property makes that wait unbounded.
		/// </summary>
		public const int INFINITE_TIMEOUT = -1;	// no timeout 

		// Protocol values
		private const int RFID_CONTROLLER_CONNECT_SECURE_PORT = 5080;
		/// <summary>
		/// Native socket error code compared with SocketException.ErrorCode, the Winsock
		/// connection-reset code; it maps to ReaderCommForciblyReset or ReaderSocketForciblyClosed.
		/// </summary>
		private const int REMOTE_HOST_FORCIBLY_CLOSED = 10054;
		/// <summary>
		/// First two bytes of frames for ReaderSubsystem.RFID_Module; FormatOutgoingMessage writes
		/// them and HeaderCallback checks them.
		/// </summary>
		private const byte RfidHeaderByte1 = 0xA5;
		private const byte RfidHeaderByte2 = 0x5A;
		/// <summary>
		/// Header pair sent for every other subsystem, and the pair HeaderCallback expects on
		/// RFID_Controller replies.
		/// </summary>
		private const byte NonRfidHeaderByte1 = 0xB9;
		private const byte NonRfidHeaderByte2 = 0x9B;
		/// <summary>
		/// Last two bytes of every frame (CR LF); ReceiveCallback rejects a complete reply whose
		/// final two bytes differ.
		/// </summary>
		private const byte trailer1 = 0x0D;
		private const byte trailer2 = 0x0A;
		/// <summary>
		/// Response-code values in byte 4 of a reply. ReceiveCallback turns them into no-hardware,
		/// not-implemented and error results before it checks the command id.
		/// </summary>
		private const byte noHwSupport = 0xFC;
		private const byte notImplemented = 0xFD;
		private const byte badCommandByte = 0xFF;
		/// <summary>
		/// For this command id DoSendReceive copies messageData[0] into state.subcommandId, so
		/// messageData must then hold at least one byte.
		/// </summary>
		private const byte RFID_COMMAND_SC_15693 = 0xDC;
    
		// Wait timeout values in millisec
		public int ConnectionTimeout { get; set; }
		public int DisconnectionTimeout { get; set; }
		public int SendTimeout { get; set; }
		/// <summary>
		/// Read by DoSendReceive and DoReceive; ReceiveByteTimeout is used only by DoReceiveByte
		/// and ClearStreamTimeout only by ClearBufferedInput.
		/// </summary>
		public int ReceiveTimeout { get; set; }
		public int ClearStreamTimeout { get; set; }
        public int ReceiveByteTimeout { get; set; }
        /// <summary>
        /// Set by the receive callbacks to the number of payload bytes copied into receivedData.
        /// Reads reset it to 0 first, and DoSendReceive sets it to -1 on failure.
        /// </summary>
        public int receivedDataLength;
        /// <summary>
        /// False while a read or command exchange is using the link; Shutdown sets it back to true,
        /// as does the end of DoSendReceive.
        /// </summary>
        public bool clearedToSend { get; set; }

		#region Dispose()
        /// <summary>
        /// Set only on the disposing path, so the finalizer's Dispose(false) leaves it false and
        /// does no work.
        /// </summary>
        private bool disposed = false;
        // Not owned: on Unix 0 is a real descriptor (stdin, or whatever socket reuses it), which
        // Dispose would otherwise close.
        SafeFileHandle handle = new SafeFileHandle(IntPtr.Zero, false);

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);           
		}

        /// <summary>
        /// Everything released here is managed, so the finalizer path (disposing false) skips it
        /// all.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return; 

            if (disposing) {
                handle.Dispose();

				// callers of this class should Shutdown() before allowing it to go out of scope
				// So we are done already, but just in case we call the connection close
				//
                if (clientStream!= null)
                {
					// Closes the stream directly, without the send half-close and disconnect wait
					// that Shutdown performs.
					clientStream.Close();
                }
                clientStream = null;
                // Free any other managed objects here.
                disposed = true;
            }
        }

        // Use C# destructor syntax for finalization code.
        ~ RFIDReaderComm()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

		#endregion Dispose()
		
		/// <summary>
		/// Holds -1 until the constructor stores the port; EstablishConnection builds its endpoint
		/// from port and ipAddress.
		/// </summary>
		private int port = -1;
		/// <summary>
		/// Trimmed constructor argument; it is also the target host name for TLS authentication.
		/// </summary>
		public string HostName = "";
		private IPAddress ipAddress = null;
		/// <summary>
		/// Current link. ConnectCallback or AuthenticateCallback replace it on a callback thread,
		/// and Shutdown and Dispose set it to null.
		/// </summary>
		private RFIDCommStream clientStream = null;
		/// <summary>
		/// Chooses the socket address family on the plain TCP path; only the two address setters
		/// change it.
		/// </summary>
		private bool useIPv6Socket = false;

		// Thread signal
		private ManualResetEvent connectDone = new ManualResetEvent(false);
		/// <summary>
		/// Each event is Reset before an asynchronous operation starts and Set by that operation's
		/// callback, while the caller blocks in WaitOne with the matching timeout.
		/// </summary>
		private ManualResetEvent sendDone = new ManualResetEvent(false);
		private ManualResetEvent receiveDone = new ManualResetEvent(false);
		private ManualResetEvent clearDone = new ManualResetEvent(false);
		private ManualResetEvent disconnectDone = new ManualResetEvent(false);

		// SynchLock object for locking get and send synchronization
		private object streamAccessLock = new object();

        /// <summary>
        /// Points at the caller's responseBuffer during a read so callbacks copy payload bytes
        /// straight into it; nothing here sizes it, so the caller's array must hold the whole
        /// payload.
        /// </summary>
        public byte[] receivedData = null;

        /// <summary>
        /// IPAddress.Parse throws for text that is not an address; no connection is opened until
        /// the first command.
        /// </summary>
        public RFIDReaderComm(string sIpAddress, ushort iPortNumber)
        {
			HostName = sIpAddress.Trim();
			ipAddress = IPAddress.Parse(sIpAddress);
            port = iPortNumber;
			receivedDataLength = 0;

            // A fresh object has no operation in progress.
            clearedToSend = true;

			//set defaults
    
			ConnectionTimeout = DEFAULT_CONNECTION_TIMEOUT;
			DisconnectionTimeout = DEFAULT_DISCONNECTION_TIMEOUT;
			SendTimeout = DEFAULT_SEND_TIMEOUT;
			ReceiveTimeout = DEFAULT_RECEIVE_TIMEOUT;
            ReceiveByteTimeout = DEFAULT_RECEIVE_BYTE_TIMEOUT;
			ClearStreamTimeout = DEFAULT_CLEAR_TIMEOUT;
        }

		/// <summary>
		/// Only a changed address or port drops the link, and the next command reconnects over
		/// IPv4; passing the same address and port as before leaves an open link alone.
		/// </summary>
		public void SetIPv4CommLink(string sIPv4Address, ushort portNumber)
		{
			IPAddress ipAddr = IPAddress.Parse(sIPv4Address);
			if ( (!ipAddr.Equals(ipAddress)) || (port != portNumber) )
			{
				ipAddress = ipAddr;
				port = portNumber;
				useIPv6Socket = false;
				Shutdown();
			}
		}

		/// <summary>
		/// An empty string changes nothing; any other value switches to an IPv6 socket and drops
		/// the link even when the address is unchanged.
		/// </summary>
		public void SetIPv6Address(string sIPv6Address)
		{
			if (sIPv6Address == "")
				return;
            
			ipAddress = IPAddress.Parse(sIPv6Address);
			useIPv6Socket = true;
			Shutdown();
		}

		// This section provides the client side core functions: connect, send, witing
        // for response, disconnect, ... 

		#region RFID Socket Connection Management

		void EstablishConnection(string context)
        {
			// Runs under streamAccessLock so two callers cannot both open a link, and does nothing
			// while the current stream still reports connected. Any failure, including the
			// timeouts below, drops the link via Shutdown and rethrows.
			try
			{
				// Check connection availability
				//
				lock (streamAccessLock)
				{
					if (clientStream == null || !clientStream.IsConnected ) 
					{
						// Cleare old stream
						if (clientStream != null) 
						{
							// Drops a stream that exists but is no longer connected before its
							// replacement is built.
							Shutdown();
						}

						// Starte new connection
						//
						IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);
						// Create a TCP/IP  socket for communication to server
						Socket newConnectionsocket = null; 
                        // RFID command connnection and CallBack Connection(RFID Controller - 5080 is SSL port)
                        if (port != RFID_CONTROLLER_CONNECT_SECURE_PORT)
						{
                            if (useIPv6Socket)
							{
                                newConnectionsocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
							}
							else
							{
                                newConnectionsocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
							}

							// Connect to the remote server and wait
							//
							connectDone.Reset();
							// ConnectCallback stores the new clientStream and sets connectDone. If
							// it catches an error it only logs it, so this wait runs out and the
							// timeout path throws.
							newConnectionsocket.BeginConnect( remoteEP, new AsyncCallback(ConnectCallback), newConnectionsocket);
							if (!connectDone.WaitOne(ConnectionTimeout)) 
							{
								// Releases the socket whose connect did not finish within
								// ConnectionTimeout.
								newConnectionsocket.Close();
								newConnectionsocket.Dispose();
								newConnectionsocket = null;

								Console.WriteLine(context + "(1a): " + RFID.Properties.Resources.MsgConnectTimeout);
								throw new TimeoutException(RFID.Properties.Resources.MsgConnectTimeout);
							}
						}

                        // RFID Controller - Use secure CallBack connection: port 5080
						else
						{
							// Connects synchronously, so ConnectionTimeout covers only the TLS
							// handshake below, not this TCP connect.
							TcpClient tcpClient = new TcpClient(this.ipAddress.ToString(), port);
							Console.WriteLine("TcpClient created");

							// Create a secure stream
							SslStream sslStream = new SslStream(tcpClient.GetStream(), 
																false, 
																new RemoteCertificateValidationCallback(ValidateServerCertificate));
                            // Wrapping before authentication lets AuthenticateCallback get the SSL
                            // stream through AsyncState and record a failure on the wrapper.
                            RFIDCommStream newStream = new RFIDCommStream(sslStream, tcpClient.Client, true);

							// Authenticate the sslStream as the client
							connectDone.Reset();
                            // TLS 1.2 only, with HostName as the target name; the null collection
                            // means no client certificates are offered.
                            sslStream.BeginAuthenticateAsClient(HostName, null, SslProtocols.Tls12, false, new AsyncCallback(AuthenticateCallback), newStream);

							// AuthenticateCallback sets connectDone on success and on
							// AuthenticationException; any other error is only logged, so this
							// wait runs out.
							if (!connectDone.WaitOne(ConnectionTimeout))
							{
								newStream.Shutdown();
								newStream.Dispose();
								newStream = null;

								Console.WriteLine(context + "(1b): " + RFID.Properties.Resources.MsgConnectTimeout);
								throw new TimeoutException(RFID.Properties.Resources.MsgConnectTimeout);
							}

							// Check if there was a problem with the "Authenticate" call back connection
							if (newStream.exception == ReaderCommExceptionCodes.AuthenticationFailure)
							{
								// Copied out before newStream is released.
								string messageString = newStream.exceptionMessage;
								newStream.Shutdown();
								newStream.Dispose();
								newStream = null;


								Console.WriteLine(context + "(1b): " + messageString);
								throw new System.Security.SecurityException(messageString);
							}
						} // else (if (port != RFID_CONTROLLER_CONNECT_SECURE_PORT) )

                        // Short pause after every new connection before the first write.
                        Thread.Sleep(50);
					}
				} // lock (streamAccessLock)
			} // try
			catch (Exception excp)
			{
				// Drops whatever link exists so the next call starts over; the original exception
				// still propagates.
				Shutdown();

				Console.WriteLine("Connecting: " + excp.ToString());
				throw;
			}
		} // private void EstablishConnection(string context)
		
		// Certificate Validation Callback
		//
		private static bool ValidateServerCertificate(	object sender,
														X509Certificate certificate,
														X509Chain chain,
														SslPolicyErrors sslPolicyErrors)
		{
			// If there are no errors
			if (sslPolicyErrors == SslPolicyErrors.None)
			{
				Console.WriteLine("ValidateServerCertificate called with no policy errors");
				// Returning true from this callback lets SslStream finish the handshake; false
				// would make it fail with AuthenticationException.
				return true;
			}
			else
			{ 
                // Reader certificates are accepted despite policy errors
                //
				Console.WriteLine(string.Format("Certificate error: {0}", sslPolicyErrors));
				// ToString(false) gives the short form of the certificate for the log.
				Console.WriteLine(certificate.ToString(false));
				
				// Also true here, so a certificate with policy errors still completes the
				// handshake once its details are logged.
				return true;
			}
		} // private static bool ValidateServerCertificate(...)

		// ConnectCallback()
        // Callback function to finishe connect, reset Event and set client stream
		void ConnectCallback(IAsyncResult ar) 
		{
			try 
			{
				// AsyncState is the Socket that EstablishConnection passed to BeginConnect.
				Socket handler = (Socket) ar.AsyncState;
				// Throws if the connect failed; the catches below then leave connectDone unset.
				handler.EndConnect(ar);
				// Stored before signalling, so EstablishConnection sees the new stream as soon as
				// its WaitOne returns.
				clientStream = new RFIDCommStream(handler, true);
				connectDone.Set();
			} 
			catch (ObjectDisposedException)
			{
				// This error can be safely ignored.
			}
			catch ( Exception exp)
			{ 
				Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + exp.Message); 
			}
        }

		// Callback function to finish the client authentication and set client stream
		void AuthenticateCallback(IAsyncResult ar)
		{
			RFIDCommStream newStream = (RFIDCommStream)ar.AsyncState;

			try
			{
				// Throws AuthenticationException when the handshake fails; it is recorded on
				// newStream for EstablishConnection to report.
				newStream._RFIDSslStream.EndAuthenticateAsClient(ar);

				clientStream = newStream;
				connectDone.Set();
			}
			catch (ObjectDisposedException)
			{
				// This error can be safely ignored.
			}
			catch (AuthenticationException ex)
			{
				newStream.exception = ReaderCommExceptionCodes.AuthenticationFailure;
				newStream.exceptionMessage = ex.Message;
				connectDone.Set();
			}
			catch (Exception exp)
			{
				Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + exp.Message);
			}
        }		

		#endregion RFID Socket Connection Management
		
		/// <summary>
		/// Does not reconnect; reports false once Shutdown or Dispose has cleared the stream.
		/// </summary>
		public bool isConnected()
		{
			return ((clientStream != null) && (clientStream.IsConnected));
		}
		
		/// <summary>
		/// With no link it only resets clearedToSend. Exceptions are logged and swallowed, so catch
		/// blocks and callbacks can call it without raising a second failure.
		/// </summary>
		public void Shutdown()
		{
			// Close and dispose client stream
			//
			try 
			{
                if ((clientStream != null))
				{
                    if (clientStream.IsConnected)
					{
                        // Half-closes the send side first so the reader sees the end of the stream
                        // before the disconnect.
                        clientStream.GetSocket.Shutdown(SocketShutdown.Send);
						disconnectDone.Reset();
                        clientStream.GetSocket.BeginDisconnect(false, new AsyncCallback(DisconnectCallback), clientStream.GetSocket);
						// The wait's result is ignored: after DisconnectionTimeout the stream is
						// closed anyway.
						disconnectDone.WaitOne(DisconnectionTimeout);
                    }

					// close stream and dispose object
					// 
                    clientStream.Close();
					clientStream.Dispose();
                    // The null is what makes the next EstablishConnection open a new link.
                    clientStream = null;
				}
			}
			catch (Exception exp)
			{
				Console.WriteLine( "Shutdown: " + exp.ToString() );
			}

			// reset cleared to send
			clearedToSend = true;
		}

		void DisconnectCallback(IAsyncResult ar) 
		{
			try 
			{
				// A client socket is created, so disconnect request fits SocketType    
				Socket handler = (Socket) ar.AsyncState;
				// disconnectDone is set only when EndDisconnect succeeds, so a failed disconnect
				// leaves Shutdown waiting the full DisconnectionTimeout.
				handler.EndDisconnect(ar);
				disconnectDone.Set();
			} 
			catch (ObjectDisposedException)
			{
				// This error can be safely ignored.
			}
			catch ( Exception exp)
			{ 
				Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + exp.ToString()); 
			}
		} // private void DisconnectCallback(IAsyncResult ar) 

		/// <summary>
		/// Framed command with data; returns the payload length DoSendReceive copied into
		/// responseBuffer.
		/// </summary>
		public int SendMessage(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId, byte[] messageData, int dataLength) 
        {
 			return DoSendReceive(ref responseBuffer, maxResponseLength, moduleType, messageId, messageData, dataLength);
		}
		
		/// <summary>
		/// Command with no data bytes, so the frame is just the eight fixed bytes.
		/// </summary>
		public int SendMessage(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId)
		{
 			return DoSendReceive(ref responseBuffer, maxResponseLength, moduleType, messageId, null, 0);
		}

       /// <summary>
       /// Returns once the write completes, or throws, without reading any reply. SendRawData
       /// writes messageData unchanged; every other subsystem gets a frame of dataLength + 8 bytes.
       /// </summary>
       public void SendMessageNoReply(ReaderSubsystem moduleType, byte messageId, byte[] messageData = null, int dataLength = 0)
        {
			string context = "";

            if (moduleType == ReaderSubsystem.SendRawData)
                context = "DoSendRaw";
            else
                context = "SendMessageNoReply";

            EstablishConnection(context);

			// no response, just send the message
			StateObject state = new StateObject(clientStream, messageId, moduleType);

			if (moduleType == ReaderSubsystem.SendRawData)
			{
				// Raw path: the first dataLength bytes of messageData go out with no header,
				// checksum or trailer.
				_SendMessage(context, state, dataLength, messageData);
			}
			else
			{
				// formated message
				int messageLength = dataLength + 8;
				byte[] message = new byte[dataLength + 8];
				FormatOutgoingMessage(message, moduleType, messageId, messageData, dataLength);

				_SendMessage(context, state, messageLength, message);
			}
        }


		// _SendMessage()
		// 
		void _SendMessage(string context, StateObject state, int messageLength, byte[] message)
		{
			// Send the message
			//
			sendDone.Reset();

            // Begin sending the data to the remote device.
			try
			{
				// Errors thrown while starting the write are mapped in the catches below; errors
				// during the write are recorded by SendCallback in state and checked after the
				// wait.
				Send(state, message, messageLength);
			}
            catch (SocketException scExcp)
            {
			    int nativeErrorCode = scExcp.ErrorCode; 
			    // A reset connection also drops the link so the next command reconnects; other
			    // socket errors leave it in place.
			    if ( nativeErrorCode == REMOTE_HOST_FORCIBLY_CLOSED)
			    {
				    Shutdown();

				    Console.WriteLine("_SendMessage (0s): Socket forcibly closed." );
				    throw new ReaderCommForciblyReset("_SendMessage: Socket forcibly closed") ;
			    }
			    else
			    {
				    Console.WriteLine("_SendMessage (1s): " + scExcp.Message);
				    throw new ReaderCommException( "_SendMessage (1s): " + scExcp.Message) ;
			    }
            }
			catch (Exception excp)
			{
                throw new Exception( context + "(2s): " + excp.Message);
			}

			// A write that does not finish within SendTimeout drops the link before the timeout is
			// raised.
			if (!sendDone.WaitOne(SendTimeout)) 
			{
				Shutdown();

				Console.WriteLine( context + "(3s): " + RFID.Properties.Resources.MsgSendTimeout );	
				throw new TimeoutException( RFID.Properties.Resources.MsgSendTimeout );	
			}	
            
			// Reply-independent write failures that SendCallback recorded are raised here; a reset
			// keeps its own exception type.
			if (state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
			{
				throw new ReaderCommForciblyReset(state.exceptionMessage) ;
			}
			else if (state.exception != ReaderCommExceptionCodes.OK)
			{
                throw new Exception(context + "(4s): " + state.exceptionMessage);
			}	
		}

		// Send()
        // 
		private void Send(StateObject state, byte[] data, int dataLength) 
		{
			// Begin sending the data to the remote device.
			RFIDCommStream workStream = state.workStream;
			// Writes dataLength bytes from the start of data; SendCallback completes the write and
			// sets sendDone.
			workStream.BeginWrite(data, 0, dataLength, new AsyncCallback(SendCallback), state);
		}

		// SendCallback()
        //
		private void SendCallback(IAsyncResult ar)
		{
			StateObject state = (StateObject) ar.AsyncState;
			try
			{
				// Complete sending the data to the remote device.
				RFIDCommStream workStream = state.workStream;
				// EndWrite rethrows any write error. Every path in this method sets sendDone, so a
				// failed write never makes _SendMessage wait out SendTimeout.
				workStream.EndWrite(ar);
				sendDone.Set();
			}
			catch (SocketException scExcp)
			{
				int nativeErrorCode = scExcp.ErrorCode; 
				if (nativeErrorCode == REMOTE_HOST_FORCIBLY_CLOSED)
				{
                    state.exception = ReaderCommExceptionCodes.ReaderSocketForciblyClosed;
				}
				else
				{
					state.exception = ReaderCommExceptionCodes.SendCallbackException;
				}

                state.exceptionMessage = scExcp.ToString();
				sendDone.Set();
			}
			catch (Exception exp)
			{
				state.exception = ReaderCommExceptionCodes.SendCallbackException; 
				state.exceptionMessage = exp.ToString();
				sendDone.Set();
			}
		}

        /// <summary>
        /// Frames and sends one command, then reads exactly one reply frame into responseBuffer and
        /// returns its payload length. HeaderCallback and ReceiveCallback validate the reply, and
        /// every non-OK result becomes a typed exception after receivedDataLength is set to -1.
        /// </summary>
        private int DoSendReceive(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId, byte[] messageData, int dataLength)
		{
            clearedToSend = false; // allows other threads to know we are using the stream
            EstablishConnection("DoSendReceive"); 

			// Create the state object for both send and receive
			StateObject state = new StateObject(clientStream, messageId, moduleType);
			// messageData[0] is copied into state.subcommandId, so with this id messageData must
			// be non-null and non-empty.
			if (messageId == RFID_COMMAND_SC_15693)
				state.subcommandId = messageData[0]; // capture the subcomamndId

			receivedDataLength = 0;
            // Zeroes the whole caller buffer, so bytes beyond the new payload never show an
            // earlier reply.
            Array.Clear(responseBuffer, 0, responseBuffer.Length);
			// ReceiveCallback writes the payload through this field straight into the caller's
			// array.
			receivedData = responseBuffer;


			// Send the message
			
			int messageLength = dataLength + 8;
			byte[] message = new byte[messageLength];
			FormatOutgoingMessage(message, moduleType, messageId, messageData, dataLength);

			_SendMessage("DoSendReceive", state, messageLength, message);

			// Receive the response
			// Begin receiving the data from the remote device.
			//
			receiveDone.Reset();
			try
			{
                Receive(state);
			}
			catch (Exception excp) 
			{ 
				Console.WriteLine("Receive: " + excp.ToString()); 
				Shutdown();
				throw new ReaderCommException("Receive: " + excp.Message);
			}
            
			if (!receiveDone.WaitOne(ReceiveTimeout)) 
			{
                Shutdown();
                clearedToSend = true;

				Console.WriteLine("DoSendReceive: " + RFID.Properties.Resources.MsgReceiveTimeout );	
				throw new TimeoutException( RFID.Properties.Resources.MsgReceiveTimeout );	
			}

			// Only ReceiveCallbackException and ReaderSocketForciblyClosed drop the link here;
			// header, trailer, size, checksum and response-code errors leave it open.
			if (state.exception != ReaderCommExceptionCodes.OK)
			{
                if (state.exception == ReaderCommExceptionCodes.ReceiveCallbackException)
                {
                    Shutdown();
                    Console.WriteLine("DoSendReceive: ReceiveCallbackException");
                }
                else if (state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
                {
                    Shutdown();
                    Console.WriteLine("DoSendReceive: Socket Forcibly Closed");
                }
                
                clearedToSend = true;
				receivedDataLength = -1;

                if (state.exception == ReaderCommExceptionCodes.ReceivedErrorResponse)
                { 
                    if (state.exceptionData != null)
                    {
                        string response = (string)state.exceptionData;
                        // Exact match against one whole reply frame as text; exceptionData holds
                        // BitConverter.ToString output, uppercase bytes joined by dashes.
                        if (response.ToUpper() == "B9-9B-00-0A-FE-00-20-F4-0D-0A")
                        {
                            // commandId1 is 254 here whenever ReceiveCallback saw 0xFF in byte 4.
                            throw new BadCommandException(state.exceptionMessage, (byte)state.commandId1);
                        }
                        else if (response.ToUpper().Substring(15, 2) == "10")
                        {
                            throw new ReaderInternalTimeoutResponse(state.exceptionMessage.Replace("Error", "Internal Timeout"));  
                        }
                        else
                        {
                            throw new ReaderReceivedErrorResponse(state.exceptionMessage);
                        }
                    }
                    else
                    {
                        throw new ReaderReceivedErrorResponse(state.exceptionMessage);
                    }
                }
                else if(state.exception == ReaderCommExceptionCodes.ReaderSocketForciblyClosed)
                {
					throw new ReaderCommForciblyReset(state.exceptionMessage) ;                    
                }
				else
				{
					Console.WriteLine("ReaderCommException: " + state.exceptionMessage);
					throw new ReaderCommException(state.exceptionMessage) ;
				}
			}	

			clearedToSend = true;
			return receivedDataLength;
		} // private int DoSendReceive(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId, byte[] messageData, int dataLength)


		// Used for receives that are not asynchronous to any sends 
        public int DoReceive(ref byte[] responseBuffer, int maxResponseLength, ReaderSubsystem moduleType, byte messageId, short AltMessageId = -1)
        {
            // Reads one reply frame without sending anything first. AltMessageId, when not -1, is
            // a second command id whose reply is also accepted. Unlike DoSendReceive it leaves
            // responseBuffer uncleared and maps more response kinds to distinct exceptions.
            clearedToSend = false; // allows other threads to know we are using the stream
            EstablishConnection("DoReceive"); 

			StateObject state = new StateObject(clientStream, messageId, moduleType);
			if (AltMessageId != -1)
				state.commandId2 = AltMessageId;
                
			receivedDataLength = 0;
			receivedData = responseBuffer;

			// Receive the response
			// Begin receiving the data from the remote device.
			//
			receiveDone.Reset();
			try
			{
                Receive(state);
			}
			catch (Exception excp) 
			{ 
				throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + " (1): " + excp.Message);
			}
            
			if (!receiveDone.WaitOne(ReceiveTimeout)) 
			{
				Shutdown();     // ends the read left pending, so it takes no later message
				throw new TimeoutException(System.Reflection.MethodBase.GetCurrentMethod().Name + " (2): " + RFID.Properties.Resources.MsgReceiveTimeout );	
			}

			if (state.exception != ReaderCommExceptionCodes.OK)
			{
                switch (state.exception)
                {
                    case ReaderCommExceptionCodes.ReceiveCallbackException:
                        Shutdown();
                        throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + " (3): " + state.exceptionMessage);

                    case ReaderCommExceptionCodes.ReaderSocketForciblyClosed: 
                        Shutdown();
                        throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + " (4): " + state.exceptionMessage);

                    case ReaderCommExceptionCodes.ReceivedErrorResponse:
                        if (state.exceptionData != null)
                        {
                            string response = (string)state.exceptionData;
                            if (response.ToUpper() == "B9-9B-00-0A-FE-00-20-F4-0D-0A")
                            {
                                throw new BadCommandException(state.exceptionMessage, (byte)state.commandId1);
                            }
                            else if (response.ToUpper().Substring(15, 2) == "10")
                            {
                                throw new ReaderInternalTimeoutResponse(state.exceptionMessage.Replace("Error", "Internal Timeout"));                                
                            }
                            else
                            {
                                throw new ReaderReceivedErrorResponse(state.exceptionMessage);
                            }
                        }
                        else
                        {
                            throw new ReaderReceivedErrorResponse(state.exceptionMessage);
                        }

                    case ReaderCommExceptionCodes.ReceivedNoHardwareSupportResponse:
                        // exceptionData holds buffer[5], boxed as a byte by ReceiveCallback, so
                        // this unboxing cast matches; the same holds for the not-implemented case.
                        throw new ReaderReceivedNoHardwareSupportResponse(state.exceptionMessage, (byte)state.exceptionData);

                    case ReaderCommExceptionCodes.ReceivedNotImplementedResponse:
                        throw new ReaderReceivedNotImplementedResponse(state.exceptionMessage, (byte)state.exceptionData);

                    case ReaderCommExceptionCodes.InvalidResponseCode:
                        {
                            // Dumps every byte read so far, header and body, for the log and the
                            // exception.
                            string receivedData = System.BitConverter.ToString(state.buffer, 0, state.responseBytesRead + state.headerBytesRead);
                            Console.WriteLine("Data length: " + (state.responseBytesRead + state.headerBytesRead).ToString());
                            Console.WriteLine("Data: " + receivedData);
                            // Passes the expected code, commandId1 + 1, alongside the code
                            // actually found in byte 4 of the reply.
                            throw new InvalidResponseException(state.exceptionMessage, (byte)(state.commandId1 + 1),
                                state.buffer[4], (state.responseBytesRead + state.headerBytesRead), receivedData);
                        }

                    default:
                        // Covers the results with no case above, such as InvalidHeader,
                        // InvalidTrailer, InvalidResponseSize, IncorrectCRC and SocketClosed, with
                        // command and sub-command ids in hex.
                        throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + string.Format(" (6-{0:X2}-{1:X2}): ", state.commandId1, (byte)state.subcommandId) + state.exceptionMessage);
                }
			}
			// A reply carrying the other subsystem's header has already been validated and copied;
			// it is only logged, and its payload length is still returned.
			if (!state.subsystemMatch)
            {
                Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name + " (7): Response for wrong subystem -- " + System.BitConverter.ToString(state.buffer, 0, state.messageSize));
            }
			return receivedDataLength;
		}

        // Receive()
        //
        private void Receive(StateObject state) 
        {
            // Reads the fixed-size header first; HeaderCallback learns the total length from it
            // and requests the rest.
            RFIDCommStream workStream = state.workStream;
            // First Header
            workStream.BeginRead(state.buffer, 0, StateObject.HeaderSize, new AsyncCallback(HeaderCallback), state);
        }

        private void HeaderCallback(IAsyncResult ar) 
        {
            StateObject state = (StateObject)ar.AsyncState;
            try
            {
                RFIDCommStream workStream = state.workStream;
                // Accumulates, because a read can return fewer bytes than requested.
                state.headerBytesRead += workStream.EndRead(ar);

                // Do full header buffer
                if (state.headerBytesRead == StateObject.HeaderSize)
                {
                    // The expected header depends on the subsystem the read is for. The other
                    // subsystem's pair is accepted but flagged through subsystemMatch, and any
                    // other pair ends the read with InvalidHeader. Other subsystems are not
                    // checked.
                    if (state.module == ReaderSubsystem.RFID_Module)
                    {
                        if (state.buffer[0] == NonRfidHeaderByte1 &&
                            state.buffer[1] == NonRfidHeaderByte2)
                        {
                            state.subsystemMatch = false;
                        }
                        else if (state.buffer[0] != RfidHeaderByte1 ||
                            state.buffer[1] != RfidHeaderByte2)
                        {
                            state.exception = ReaderCommExceptionCodes.InvalidHeader;
                            state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtInvalidHeaderBytes, state.buffer[0], state.buffer[1]);
                            receiveDone.Set();
                            return;
                        }
                    }
                    else if (state.module == ReaderSubsystem.RFID_Controller)
                    {
                        if (state.buffer[0] == RfidHeaderByte1 &&
                            state.buffer[1] == RfidHeaderByte2)
                        {
                            state.subsystemMatch = false;
                        }
                        else if (state.buffer[0] != NonRfidHeaderByte1 ||
                            state.buffer[1] != NonRfidHeaderByte2)
                        {
                            state.exception = ReaderCommExceptionCodes.InvalidHeader;
                            state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtInvalidHeaderBytes, state.buffer[0], state.buffer[1]);
                            receiveDone.Set();
                            return;
                        }

                    }
                    // get the size
                    state.messageSize = state.buffer[2] * 256 + state.buffer[3];
                    // Reads the rest of the frame into the buffer right after the header;
                    // ReceiveCallback continues until messageSize bytes are in.
                    workStream.BeginRead(state.buffer, StateObject.HeaderSize, state.messageSize - StateObject.HeaderSize, new AsyncCallback(ReceiveCallback), state);
                }
                // we got a partial header buffer, so keep trying for more bytes
                else if (state.headerBytesRead > 0 && state.headerBytesRead < StateObject.HeaderSize)
                {
                    // Asks only for the missing header bytes, placed after those already read.
                    int numBytes = StateObject.HeaderSize - state.headerBytesRead;
                    workStream.BeginRead(state.buffer, state.headerBytesRead, numBytes, new AsyncCallback(HeaderCallback), state);
                }
                // something weird happened, report an invalid header
                else
                {
                    // Reached when a read returned no bytes before any header arrived, which
                    // happens when the peer closes the connection.
                    state.exception = ReaderCommExceptionCodes.InvalidHeader;
                    state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtIncorrectHeader, state.headerBytesRead, state.buffer[0], state.buffer[1], state.buffer[2], state.buffer[3]);
                    receiveDone.Set();
                }
            }
            catch (ObjectDisposedException)
            {
                state.exception = ReaderCommExceptionCodes.SocketClosed;
                state.exceptionMessage = RFID.Properties.Resources.MsgConnectionClosed;
                Shutdown();
                receiveDone.Set();
            }
            catch (SocketException scExcp)
            {
                int nativeErrorCode = scExcp.ErrorCode;
                if (nativeErrorCode == REMOTE_HOST_FORCIBLY_CLOSED)
                {
                    state.exception = ReaderCommExceptionCodes.ReaderSocketForciblyClosed;
                }
                else
                {
                    state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                }

                state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtSocketExCode, nativeErrorCode) + Environment.NewLine + scExcp.ToString();

                Shutdown();
                receiveDone.Set();
            }
            catch (Exception excp)
            {
                state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                state.exceptionMessage = excp.ToString();
                receiveDone.Set();
            }

        }

		// ReceiveCallback()
		//
        private void ReceiveCallback(IAsyncResult ar) 
        {
			StateObject state = (StateObject) ar.AsyncState;
   			try
			{
                RFIDCommStream workStream = state.workStream;
				// responseBytesRead counts body bytes only; the indexes below add 4 for the
				// header.
				state.responseBytesRead += workStream.EndRead(ar);

                if (state.responseBytesRead > 0)
                {
                    // DoSendReceive and DoReceive then pass 254 as the command id of
                    // BadCommandException.
                    if (state.buffer[4] == badCommandByte)
                    { // this is an error response, treat both command ids as the error id
                        state.commandId1 = 254;
                        state.commandId2 = 254;
                    }
                }

                // Complete frame check. For example, messageSize 10 means 6 body bytes: payload at
                // indexes 5 and 6, checksum at 7 and trailer at 8 and 9.
                if ( (4 + state.responseBytesRead) == state.messageSize)  // done input
                {
                    if ( (state.buffer[4+state.responseBytesRead - 2] == trailer1) &&
                        (state.buffer[4+state.responseBytesRead - 1] == trailer2))
                    {
                        if (	(state.messageSize-4) !=  state.responseBytesRead )
					    {
						    state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
						    state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtIncorrectMsgSize, state.messageSize, state.responseBytesRead+4);
					    }
					    else
					    {
						    // we have a "No HnHardware support" message
						    if (state.buffer[4] == noHwSupport)
						    {
							    state.exception = ReaderCommExceptionCodes.ReceivedNoHardwareSupportResponse;
							    state.exceptionMessage = String.Format(RFID.Properties.Resources.MsgNoHWSupportResponse, state.buffer[5]);
							    state.exceptionData = state.buffer[5];
						    }
						    // we have a "not implemented" message
						    else if (state.buffer[4] == notImplemented)
						    {
							    state.exception = ReaderCommExceptionCodes.ReceivedNotImplementedResponse;
							    state.exceptionMessage = String.Format(RFID.Properties.Resources.MsgNotImplemented, state.buffer[5]);
							    state.exceptionData = state.buffer[5];
						    }
                            // we have an error
						    else if (state.buffer[4] == badCommandByte || state.buffer[4] == 254)
						    {
							    state.exception = ReaderCommExceptionCodes.ReceivedErrorResponse;
							    state.exceptionMessage = RFID.Properties.Resources.MsgErrorResponse +
									    BitConverter.ToString(state.buffer, 0, state.buffer[3]);
                                // Holds the first buffer[3] bytes as dash-separated hex, the text
                                // DoSendReceive and DoReceive compare against; for frames under
                                // 256 bytes, buffer[3] is the whole frame length.
                                state.exceptionData = BitConverter.ToString(state.buffer, 0, state.buffer[3]);
						    }
						    // if we got the wrong response code
						    else if ( ( state.buffer[4] != state.commandId1 + 1 ) &&
                                ( state.buffer[4] != state.commandId2 + 1 ))
						    {
							    // A reply passes when its code is one more than either expected
							    // command id; for example, command 0x20 expects 0x21.
							    state.exception = ReaderCommExceptionCodes.InvalidResponseCode; 
							    state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtIncorrectResponseId, 
								    state.commandId1+1, state.buffer[4] );
						    }
						    // if we got the wrong CRC
						    else if ( CalculateCheckSum(state.buffer, (state.messageSize - 8)) != state.buffer[4+state.responseBytesRead - 3] ) 
						    {
							    // The checksum spans indexes 2 to messageSize - 4, the span
							    // FormatOutgoingMessage uses, and sits at messageSize - 3.
							    state.exception = ReaderCommExceptionCodes.IncorrectCRC; 
                                state.exceptionMessage = RFID.Properties.Resources.MsgChecksumError + state.responseBytesRead.ToString() + " " +
									    state.buffer[2].ToString() + " " + state.buffer[3].ToString() + " " +
									    CalculateCheckSum(state.buffer, state.messageSize - 8).ToString() + " "  +
                                        state.buffer[4 + state.responseBytesRead - 3].ToString();
						    }
						    // All is as we expected
						    else
						    { 
							    // Copies messageSize - 8 payload bytes that follow the response
							    // code; for example, messageSize 10 copies buffer[5] and
							    // buffer[6].
							    for (int i = 0; i < ( 4+state.responseBytesRead - 8); i++)
							    {
								    receivedData[i] = state.buffer[i + 5];
							    }

							    receivedDataLength = 4+state.responseBytesRead - 8;
							    // if this is a responen to a different subcommand (ie. "failed", show the subcommand)
							    if ( (state.commandId1 != state.commandId2) &&
								    (receivedDataLength == 1) && 
								    (state.buffer[4] == state.commandId2 + 1) )
								    receivedData[0] = 0xAB;  // failed return code, not a subcommand
						    }
						    
					    }
                    }
                    else
                    {
                        state.exception = ReaderCommExceptionCodes.InvalidTrailer;
                        state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtIncorrectTrailer, state.buffer[4 + state.responseBytesRead - 2], state.buffer[4 + state.responseBytesRead - 1]);
                    }
					// Set once per complete frame whatever its result; the waiting method reads
					// state only after this.
					receiveDone.Set();
				}
                // we did not receive enough bytes, so keep reading
				else if ((state.responseBytesRead > 0) && ((4 + state.responseBytesRead) < state.messageSize))
                { 
					// Requests only the missing body bytes, placed after those already read.
					int numBytes = state.messageSize - 4 - state.responseBytesRead;
					workStream.BeginRead(state.buffer, 4+state.responseBytesRead, numBytes, new AsyncCallback(ReceiveCallback), state);
                }
				else
				{
					// Reached when a read returns no bytes before the frame is complete, which
					// happens when the peer closes the connection.
					state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
					state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtIncorrectRcvdByteCount, 
						state.messageSize, state.responseBytesRead+4, BitConverter.ToString(state.buffer, 0, 4+state.responseBytesRead));
					receiveDone.Set();
				}


			}
            catch (SocketException scExcp)
			{
				int nativeErrorCode = scExcp.ErrorCode; 
				if (nativeErrorCode == REMOTE_HOST_FORCIBLY_CLOSED)
				{
					state.exception = ReaderCommExceptionCodes.ReaderSocketForciblyClosed;
				}
				else
				{
					state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
				}

				state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtSocketExCode, nativeErrorCode) + Environment.NewLine + scExcp.ToString();

				Shutdown();
				receiveDone.Set();
			}
			catch (Exception excp)
			{
				state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
				state.exceptionMessage = excp.ToString();
				receiveDone.Set();
			}
		}

        //
        // Raw Send and Receive Functions
        //

        public int DoReceiveByte(ref byte[] responseBuffer, int maxResponseLength)
        {
            // Reads a single raw byte, with no framing or checks, into responseBuffer and returns
            // the count read, waiting up to ReceiveByteTimeout.
            clearedToSend = false; // allows other threads to know we are using the stream
            EstablishConnection("ReceiveByte");

            StateObject state = new StateObject(clientStream, 0, ReaderSubsystem.SendRawData);

            receivedDataLength = 0;
            receivedData = responseBuffer;

            // Receive the response
            // Begin receiving the data from the remote device.
            //
            receiveDone.Reset();
            try
            {
                ReceiveByte(state);
            }
            catch (Exception excp)
            {
                throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + " (1): " + excp.Message);
            }

            if (!receiveDone.WaitOne(ReceiveByteTimeout))
            {
                Shutdown();     // ends the read left pending, so it takes no later byte
                throw new TimeoutException(System.Reflection.MethodBase.GetCurrentMethod().Name + " (2): " + RFID.Properties.Resources.MsgReceiveTimeout);
            }

            if (state.exception != ReaderCommExceptionCodes.OK)
            {
                switch (state.exception)
                {
                    case ReaderCommExceptionCodes.ReceiveCallbackException:
                        Shutdown();
                        throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + " (3): " + state.exceptionMessage);

                    case ReaderCommExceptionCodes.ReaderSocketForciblyClosed:
                        Shutdown();
                        throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + " (4): " + state.exceptionMessage);

                    case ReaderCommExceptionCodes.ReceivedErrorResponse:
                    case ReaderCommExceptionCodes.ReceivedNotImplementedResponse:
                    case ReaderCommExceptionCodes.ReceivedNoHardwareSupportResponse:
                        throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + string.Format(" (5-{0}-{1:X2}): ", state.commandId1, (byte)state.subcommandId) + state.exceptionMessage);

                    default:
                        receivedDataLength = -1;
                        throw new Exception(System.Reflection.MethodBase.GetCurrentMethod().Name + string.Format(" (6-{0}-{1:X2}): ", state.commandId1, (byte)state.subcommandId) + state.exceptionMessage);
                }
            }

            return receivedDataLength;
        }

        private void ReceiveByte(StateObject state)
        {
            RFIDCommStream workStream = state.workStream;
            // Asks for exactly one byte at index 0.
            workStream.BeginRead(state.buffer, 0
                                , 1, new AsyncCallback(ReceiveByteCallback), state);

        }

        private void ReceiveByteCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            try
            {
                RFIDCommStream workStream = state.workStream;
                state.responseBytesRead += workStream.EndRead(ar);

                // Copy the Receive buffer to out responseBuffer and break out
                if (state.responseBytesRead >= state.messageSize)
                {

                    // Copies everything read, which is at most the one byte requested.
                    for (int i = 0; i < state.responseBytesRead; i++)
                    {
                        receivedData[i] = state.buffer[i];
                    }

                    receivedDataLength = state.responseBytesRead;
                    receiveDone.Set();
                }
                // something went wrong, so bail out
                else
                {
                    state.exception = ReaderCommExceptionCodes.InvalidResponseSize;
                    state.exceptionMessage = String.Format(RFID.Properties.Resources.FmtIncorrectRcvdByteCount,
                        state.messageSize, state.responseBytesRead + 4, BitConverter.ToString(state.buffer, 0, 4 + state.responseBytesRead));
                    receiveDone.Set();
                }
            }
            catch (Exception excp)
            {
                state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
                state.exceptionMessage = excp.ToString();
                receiveDone.Set();
            }
        }

		/// <summary>
		/// Gets the IP address of the local end point in the dotted-decimal IPv4 format.
		/// </summary>
		/// <returns>IP address as string in dotted-decimal format</returns>
		public string GetLocalIpAddress() 
		{
            // Needs an open link: clientStream is null before the first command and after
            // Shutdown.
            IPEndPoint ipEndPoint = (IPEndPoint)clientStream.GetSocket.LocalEndPoint; 
			IPAddress localAddress = ipEndPoint.Address;

            return localAddress.ToString();
		}

		
		/// <summary>
		/// Clears the data stream.
		/// </summary>
		public void ClearBufferedInput()
		{
			// Drains whatever the current stream holds without calling EstablishConnection,
			// reading in 32-byte chunks and logging each one.
			StateObject state = new StateObject( clientStream, 0, ReaderSubsystem.RFID_Controller);

			// Receive the response
			// Begin receiving the data from the remote device.
			//
			clearDone.Reset();
			try
			{
				int numBytes = 32;
                clientStream.BeginRead(state.buffer, 0, numBytes, new AsyncCallback(ClearBufferCallback), state);
			}
			catch (Exception excp) 
			{ 
				Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + excp.ToString());
			}

			// The drain ends only when nothing more arrives, and its last read is still pending then:
			// closing the link ends it, so it takes no reply of the next command, which reconnects.
			if (!clearDone.WaitOne(ClearStreamTimeout))
				Shutdown();
		}

		// ClearBufferCallback()
		//
		private void ClearBufferCallback(IAsyncResult ar) 
		{
			StateObject state = (StateObject) ar.AsyncState;
			try
			{
                RFIDCommStream workStream = state.workStream;
				// Assigns rather than adds, because each chunk is logged on its own and the next
				// read starts at index 0 again.
				state.responseBytesRead = workStream.EndRead(ar);

                // A read of 0 bytes means the peer closed. No new read starts and clearDone stays
                // unset, so ClearBufferedInput waits out ClearStreamTimeout and then drops the
                // link.
                if(state.responseBytesRead > 0)
                {
                    Console.WriteLine(BitConverter.ToString(state.buffer, 0, state.responseBytesRead) + Environment.NewLine);

                    int numBytes = 32;
                    workStream.BeginRead(state.buffer, 0, numBytes, new AsyncCallback(ClearBufferCallback), state);
                }
			}
			catch (Exception excp)
			{
				state.exception = ReaderCommExceptionCodes.ReceiveCallbackException;
				state.exceptionMessage = excp.ToString();
				// Only a failed read ends the drain before the timeout.
				clearDone.Set();
			}
		}

		// Format the message for send/receive 
		//
		private static void FormatOutgoingMessage(byte[] message, ReaderSubsystem module, byte messageId, byte[] messageData, int dataLength)
		{
			// message must hold dataLength + 8 bytes. For example, dataLength 300 gives a 308-byte
			// frame with length bytes 0x01 and 0x34.
			int bufferLength = dataLength + 8;

			if (module == ReaderSubsystem.RFID_Module)
			{
				message[0] = RfidHeaderByte1;
				message[1] = RfidHeaderByte2;
			}
			else
			{
				message[0] = NonRfidHeaderByte1;
				message[1] = NonRfidHeaderByte2;
			}
			message[2] = (byte)(bufferLength / 256);
			message[3] = (byte)(bufferLength % 256);
			message[4]  = messageId;
			for (int i = 0; i < dataLength; i++)
				message[i+5] = messageData[i];
			// Written after the length, id and data are in place, because the checksum covers
			// indexes 2 to dataLength + 4.
			message[dataLength + 5] = CalculateCheckSum(message, dataLength);
			message[dataLength + 6] = trailer1;
			message[dataLength + 7] = trailer2;
		}

		private static byte CalculateCheckSum(byte[] content, int dataSize)
		{
			byte result = 0;
			// XORs content[2] through content[dataSize + 4], where dataSize is the payload length.
			// For example, dataSize 0 combines only the two length bytes and the id byte.
			for (int i = 2; i < dataSize + 5; i++)
			{
				result = (byte)(result ^ content[i]);
			}
			return result;
		}
    }
}
