using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RFID.Reader;
using RFID.ReaderComm;
using ReaderStandIn;
using Xunit;

namespace RFID.Tests
{
    public class ConnectionTests : StandInTest
    {
        [Fact]
        public void TlsOnPort5080()
        {
            StandInReader secure = new StandInReader("127.0.0.1", 5080);
            secure.Start();
            RFIDReader tls = new RFIDReader("127.0.0.1", 5080);
            try
            {
                // The host name is set before the first command, because that command is what
                // opens the connection.
                tls.TLSHostName = StandInReader.CertificateName;
                string type;
                Assert.Equal(RFIDStatus.OK, tls.SetReaderName("Secure"));
                tls.GetReaderType(out type);
                Assert.Equal("RFID Reader S33111", type);
                // The link stays up between calls, so isConnected is still true after both
                // commands.
                Assert.True(tls.isConnected());
            }
            finally
            {
                tls.Shutdown();
                secure.Stop();
            }
        }

        [Fact]
        public void ConnectionStateAndShutdown()
        {
            string type;
            // No command has run yet, so the reader reports no connection: it connects on its
            // first command, not in its constructor.
            Assert.False(reader.isConnected());
            reader.GetReaderType(out type);
            Assert.True(reader.isConnected());
            // After a completed exchange the reader reports that it is free to send again.
            Assert.True(reader.ClearedToSend());
            Assert.Equal("127.0.0.1", reader.GetLocalIpAddress());

            reader.Shutdown();
            Assert.False(reader.isConnected());
            RFIDReader again = new RFIDReader("127.0.0.1", (ushort)standIn.Port);
            Assert.Equal(RFIDStatus.OK, again.GetReaderType(out type));
            again.Shutdown();
        }

        [Fact]
        public void SetIPv4CommLinkMovesTheNextCommand()
        {
            StandInReader second = new StandInReader();
            second.Start();
            string type;
            reader.GetReaderType(out type);
            Assert.Equal(standIn.Port, standIn.LastCommandPort);

            reader.SetIPv4CommLink("127.0.0.1", (ushort)second.Port);
            Assert.Equal(RFIDStatus.OK, reader.GetReaderType(out type));
            Assert.Equal(second.Port, second.LastCommandPort);
            second.Stop();
        }

        [Fact]
        public void SetIPv6AddressSendsOverIPv6()
        {
            StandInReader v6 = new StandInReader("::1");
            v6.Start();
            RFIDReader overV6 = new RFIDReader("127.0.0.1", (ushort)v6.Port);
            try
            {
                overV6.SetIPv6Address("::1");
                string type;
                Assert.Equal(RFIDStatus.OK, overV6.GetReaderType(out type));
                Assert.Equal("::1", overV6.GetLocalIpAddress());
            }
            finally
            {
                overV6.Shutdown();
                v6.Stop();
            }
        }

        [Fact]
        public void BadCommandFallsBackToTheDeprecatedName()
        {
            standIn.OldFirmware = true;
            string name;
            Assert.Equal(RFIDStatus.OK, reader.SetReaderName("Old firmware"));
            reader.GetReaderName(out name);
            Assert.Equal("Old firmware", name);
        }

        [Fact]
        public void RawSendReceiveByteAndClear()
        {
            // Port 0 lets the system pick a free port, and the chosen port is read back from
            // LocalEndpoint.
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            RFIDReaderComm comm = new RFIDReaderComm("127.0.0.1", (ushort)((IPEndPoint)peer.LocalEndpoint).Port);
            comm.ClearStreamTimeout = 300;
            TextWriter console = Console.Out;
            try
            {
                // Raw data goes out as the payload alone: the first three bytes the peer reads
                // equal the array that was passed in.
                comm.SendMessageNoReply(ReaderSubsystem.SendRawData, 0, new byte[] { 0x01, 0x02, 0x03 }, 3);
                using (TcpClient other = peer.AcceptTcpClient())
                {
                    NetworkStream stream = other.GetStream();
                    byte[] sent = new byte[3];
                    Assert.Equal(3, stream.Read(sent, 0, 3));
                    Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, sent);

                    // The peer sends three bytes but DoReceiveByte takes only one, which leaves
                    // 0x59 and 0x5A for ClearBufferedInput to drain.
                    stream.Write(new byte[] { 0x41, 0x59, 0x5A }, 0, 3);
                    byte[] received = new byte[8];
                    Assert.Equal(1, comm.DoReceiveByte(ref received, received.Length));
                    Assert.Equal(0x41, received[0]);

                    // ClearBufferedInput shows what it drains on the console.
                    StringWriter drained = new StringWriter();
                    // Console output is captured through a synchronized writer and put back right
                    // away; the finally block restores it again in case an assertion fails first.
                    Console.SetOut(TextWriter.Synchronized(drained));
                    comm.ClearBufferedInput();
                    Console.SetOut(console);
                    Assert.Contains("59-5A", drained.ToString());
                }

                // Neither the drain nor a receive that timed out leaves a read behind to take the next reply.
                comm = new RFIDReaderComm("127.0.0.1", (ushort)standIn.Port) { ClearStreamTimeout = 300, ReceiveTimeout = 1000 };
                byte[] reply = new byte[1000];
                // SendMessage returns the reply's byte count, so the lambda decodes exactly that
                // many bytes of the buffer as UTF-8; command 0xA4 to the controller is answered
                // with the reader type.
                Func<string> type = () => Encoding.UTF8.GetString(reply, 0, comm.SendMessage(ref reply, reply.Length, ReaderSubsystem.RFID_Controller, 0xA4));
                Assert.Equal("RFID Reader S33111", type());
                // A drain with nothing pending must not consume the next reply.
                comm.ClearBufferedInput();
                Assert.Equal("RFID Reader S33111", type());
                // DoReceive without a request finds no reply and throws TimeoutException, and
                // clearedToSend is true afterwards, so the timeout does not hold back the next
                // command.
                Assert.Throws<TimeoutException>(() => comm.DoReceive(ref reply, reply.Length, ReaderSubsystem.RFID_Module, 0x82));
                Assert.True(comm.clearedToSend);
                Assert.Equal("RFID Reader S33111", type());
            }
            finally
            {
                Console.SetOut(console);
                comm.Shutdown();
                peer.Stop();
            }
        }

        [Fact]
        public void FaultyRepliesRaiseTheirExceptions()
        {
            // Each reply is a full frame from 0xB9 0x9B to 0x0D 0x0A, with byte 3 equal to the
            // frame length (0x0A for the ten-byte frames, 0x09 for the nine-byte ones). The
            // assertions below consume the replies in this order, one per send.
            byte[][] replies = {
                new byte[] { 0xB9, 0x9B, 0x00, 0x0A, 0xFE, 0x00, 0x20, 0xF4, 0x0D, 0x0A },  // bad command
                new byte[] { 0xB9, 0x9B, 0x00, 0x0A, 0xFF, 0x10, 0x00, 0x00, 0x0D, 0x0A },  // internal timeout
                new byte[] { 0xB9, 0x9B, 0x00, 0x0A, 0xFF, 0x05, 0x00, 0x00, 0x0D, 0x0A },  // other error
                new byte[] { 0xB9, 0x9B, 0x00, 0x09, 0xA1, 0x01, 0x00, 0x0D, 0x0A },        // checksum should be A9
                new byte[] { 0xB9, 0x9B, 0x00, 0x09, 0x11, 0x01, 0x19, 0x0D, 0x0A },        // reply to another id
                new byte[] { 0xB9, 0x9B, 0x00, 0x09, 0xA1, 0x01, 0xA9, 0x0D, 0x0B },        // bad trailer
                new byte[] { 0xB9, 0x9B, 0x00, 0x09, 0xA1, 0x01, 0xA9, 0x0D, 0x0A }         // good
            };
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // The peer reads each request frame before it answers, so every reply follows its own
            // request, including the requests sent after a failure.
            Task.Run(() => {
                using (TcpClient other = peer.AcceptTcpClient())
                {
                    Connection link = new Connection(other, other.GetStream(), 0);
                    foreach (byte[] reply in replies)
                    {
                        link.ReadFrame();
                        link.SendRaw(reply);
                    }
                }
            });
            RFIDReaderComm comm = new RFIDReaderComm("127.0.0.1", (ushort)((IPEndPoint)peer.LocalEndpoint).Port);
            byte[] buffer = new byte[1000];
            Func<object> send = () => comm.SendMessage(ref buffer, buffer.Length, ReaderSubsystem.RFID_Controller, 0xA0);
            try
            {
                // The bad-command exception carries the code that was sent, 0xA0.
                Assert.Equal(0xA0, Assert.Throws<BadCommandException>(send).commandCode);
                Assert.Contains("Internal Timeout", Assert.Throws<ReaderInternalTimeoutResponse>(send).Message);
                Assert.Throws<ReaderReceivedErrorResponse>(send);
                // The checksum, reply-id and trailer faults all surface as the general
                // ReaderCommException.
                Assert.Throws<ReaderCommException>(send);
                Assert.Throws<ReaderCommException>(send);
                Assert.Throws<ReaderCommException>(send);
                // The good frame's single data byte 0x01 lands in buffer[0] and SendMessage
                // returns its count, 1. This also shows that the six faulty replies left the link
                // usable.
                Assert.Equal(1, (int)send());
                Assert.Equal(1, buffer[0]);
            }
            finally
            {
                comm.Shutdown();
                peer.Stop();
            }
        }
    }
}
