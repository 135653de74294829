/*
 * Wraps a Socket as a NetworkStream, exposing its connected flag, the socket itself, and a two-way
 * shutdown.
 */
using System.Net.Sockets;

namespace RFID.ReaderComm
{
    public class RFIDNetworkStream : NetworkStream
    {
        public RFIDNetworkStream(Socket socket, bool ownsSocket)	
            : base(socket, ownsSocket) {
            
        }

        public bool IsConnected {
            get {
                return Socket.Connected;
            }
        }

        public Socket GetSocket {
            get {
                return Socket;
            }
        }

        public void Shutdown() {
            // Disables sending and receiving without closing the socket.
            Socket.Shutdown(SocketShutdown.Both);
        }
    }
}
