/*
 * Presents either a plain RFIDNetworkStream or an SslStream with its socket behind one read, write
 * and close interface. Which constructor ran decides which stream field is non-null, and each
 * method picks its target by testing those fields. Reads and writes follow the Begin/End
 * asynchronous pattern, so each Begin call's result must go to the matching End call on this same
 * object. Dispose releases whichever stream was set.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;

namespace RFID.ReaderComm
{
    public class RFIDCommStream : IDisposable
    {
        public RFIDNetworkStream _RFIDNetworkStream = null;
        public SslStream _RFIDSslStream = null;
        public Socket _SslSocket = null;

        public ReaderCommExceptionCodes exception = ReaderCommExceptionCodes.OK;
        public string exceptionMessage = "";

        /// <summary>
        /// Plain mode; ownsSocket is handed to RFIDNetworkStream, which exposes the socket through
        /// its own GetSocket.
        /// </summary>
        public RFIDCommStream(Socket socket, bool ownsSocket)
        {
            _RFIDNetworkStream = new RFIDNetworkStream(socket, ownsSocket);
            _RFIDSslStream = null;
            _SslSocket = null;
        }

        /// <summary>
        /// SSL mode; the socket is stored separately because SslStream does not expose it, and
        /// GetSocket and IsConnected need it.
        /// </summary>
        public RFIDCommStream(SslStream stream, Socket sslSocket, bool ownsSocket)
        {
            _RFIDNetworkStream = null;
            _RFIDSslStream = stream;
            _SslSocket = sslSocket;
        }

        /// <summary>
        /// Socket.Connected reflects the state as of the last socket operation, not a live probe of
        /// the peer.
        /// </summary>
        public bool IsConnected { get { return GetSocket.Connected; } }

        public Socket GetSocket { 
            get { 
                if(_RFIDNetworkStream != null)
                    return _RFIDNetworkStream.GetSocket;
                else {
                    return _SslSocket;
                }
            } }


        /// <summary>
        /// In SSL mode there is no separate shutdown step, so the SSL stream is closed outright.
        /// </summary>
        public void Shutdown()
        {
            if(_RFIDNetworkStream != null)
                _RFIDNetworkStream.Shutdown();
            else
                _RFIDSslStream.Close();
        }

        public void Close()
        {
            if(_RFIDSslStream != null)
                _RFIDSslStream.Close();
            else 
                _RFIDNetworkStream.Close();
        }

        /// <summary>
        /// The returned IAsyncResult belongs to the wrapped stream, so EndRead must route to that
        /// same stream; the field tests there match these.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            if (_RFIDSslStream != null)
                return _RFIDSslStream.BeginRead(buffer, offset, size, callback, state);
            else if(_RFIDNetworkStream != null)
                return _RFIDNetworkStream.BeginRead(buffer, offset, size, callback, state);
            else
                throw new Exception("BeginRead called before underlying stream created");
        }

        /// <summary>
        /// Returns the byte count read; zero means the remote side closed the stream.
        /// </summary>
        public int EndRead(IAsyncResult asyncResult)
        {
            if (_RFIDSslStream != null)
                return _RFIDSslStream.EndRead(asyncResult);
            else if (_RFIDNetworkStream != null)
                return _RFIDNetworkStream.EndRead(asyncResult);
            else
                throw new Exception("EndRead called before underlying stream created");
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            if (_RFIDSslStream != null)
                return _RFIDSslStream.BeginWrite(buffer, offset, size, callback, state);
            else if (_RFIDNetworkStream != null)
                return _RFIDNetworkStream.BeginWrite(buffer, offset, size, callback, state);
            else
                throw new Exception("BeginWrite called before underlying stream created");
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            if (_RFIDSslStream != null)
                _RFIDSslStream.EndWrite(asyncResult);
            else if (_RFIDNetworkStream != null)
                _RFIDNetworkStream.EndWrite(asyncResult);
            else
                throw new Exception("EndWrite called before underlying stream created");
        }


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer's Dispose(false) is not needed.
            GC.SuppressFinalize(this);	
        }
        
        /// <summary>
        /// With disposing false (finalizer path) the managed streams are left alone, as they may
        /// already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
    	{
    		if (!this.disposed)
    		{
                if (disposing)
                {
                    // Release the managed resources you added in
                    // this derived class here.
                    if (_RFIDNetworkStream != null)
                    {
                        _RFIDNetworkStream.Dispose();
                        _RFIDNetworkStream = null;
                    }
                    else
                    {
                        // The SSL socket reference is only dropped here, not disposed.
                        _SslSocket = null;
                        _RFIDSslStream.Dispose();
                        _RFIDSslStream = null;
                    }
                }
            }
    
            // Set on either path, so a later Dispose call does nothing.
            disposed = true;
    	}

        bool disposed = false;
        #endregion

        ~RFIDCommStream()
        {
            Dispose(false);
        }

    }
}
