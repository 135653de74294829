/*
 * Checks the three notification listeners against real sockets on local ports: ElreNexListener
 * reads TCP text lines, SysMessageListener reads UDP binary messages and HeartbeatListener reads
 * UDP XML. Events are queued from the listener threads into concurrent collections, and the test
 * thread waits for the expected count before it asserts. After a UDP listener is told to stop it
 * still blocks in its receive, so those tests send one more datagram to let the loop end.
 * SysMessage builds the binary layout that the system-message assertions decode.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RFID.Notifications;
using RFID.Reader;
using Xunit;
using static RFID.Tests.StandInTest;

namespace RFID.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// A system message as the listener reads it: sender address in bytes 4..7, uptime 9..12,
        /// count 14..17, type 18 and the values from 19.
        /// </summary>
        private static byte[] SysMessage(byte type, params byte[] values)
        {
            // Multi-byte fields are big-endian. For example, uptime bytes 0,0,1,0 read as 0x100 =
            // 256 and count bytes 0,0,0,7 read as 7, which is what the assertions expect.
            byte[] message = new byte[32];
            message[2] = (byte)message.Length;
            new byte[] { 10, 1, 2, 3 }.CopyTo(message, 4);
            new byte[] { 0, 0, 1, 0 }.CopyTo(message, 9);
            new byte[] { 0, 0, 0, 7 }.CopyTo(message, 14);
            message[18] = type;
            // Values longer than 13 bytes would run past the 32-byte array from index 19 and
            // throw.
            values.CopyTo(message, 19);
            return message;
        }

        [Fact]
        public void ElreNexListenerReportsConnectionLinesAndClose()
        {
            int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            ConcurrentQueue<string> events = new ConcurrentQueue<string>();
            ElreNexListener listener = new ElreNexListener("127.0.0.1", port);
            listener.ConnectionEstablished += (s, e) => events.Enqueue("open " + e.ClientIPAddress);
            // Events with empty StrData are dropped, so only connection lines are queued, and each
            // line keeps its trailing newline.
            listener.MessageReceived += (s, e) => { if (e.StrData != "") events.Enqueue(e.ClientIPAddress + " " + e.StrData); };
            listener.ConnectionClosed += (s, e) => events.Enqueue("closed " + e.ClientIPAddress);
            listener.StartListeningInThread();
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    StreamWriter writer = new StreamWriter(client.GetStream());
                    writer.Write("Antenna 1 connected\nGPI 2 high\n");
                    writer.Flush();
                    // Waiting for the open event and both lines before disposing the client makes
                    // sure the lines are read before the close is reported.
                    WaitFor(() => events.Count >= 3);
                }
                WaitFor(() => events.Count >= 4);
                Assert.Equal(new[] { "open 127.0.0.1", "127.0.0.1 Antenna 1 connected\n", "127.0.0.1 GPI 2 high\n", "closed 127.0.0.1" }, events);

                // StopListening closes every open connection, not only the newest.
                using (TcpClient first = new TcpClient("127.0.0.1", port))
                using (TcpClient second = new TcpClient("127.0.0.1", port))
                {
                    // The open count includes the first client's connection, so three means both
                    // new clients are connected.
                    WaitFor(() => events.Count(e => e.StartsWith("open")) == 3);
                    listener.StopListening();
                    WaitFor(() => events.Count(e => e.StartsWith("closed")) == 3);
                }
            }
            finally
            {
                // StopListening runs again here, so it must tolerate a listener that is already
                // stopped.
                listener.StopListening();
            }
            Assert.False(listener.Listening);
            // Once the listener has stopped, the port refuses new connections.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void SysMessageListenerRaisesEachMessageType()
        {
            // StartListening with no event handlers attached throws ListenerCallbackNotSet.
            Assert.Throws<ListenerCallbackNotSet>(() => new SysMessageListener(FreePort(SocketType.Dgram, ProtocolType.Udp)).StartListening());

            int port = FreePort(SocketType.Dgram, ProtocolType.Udp);
            SysMessageListener listener = new SysMessageListener(port);
            ConcurrentQueue<ElreNexListenerEventArgs> seen = new ConcurrentQueue<ElreNexListenerEventArgs>();
            listener.ReaderRebooted += (s, e) => seen.Enqueue(e);
            listener.GPIChanged += (s, e) => seen.Enqueue(e);
            listener.AntennaConnectionChanged += (s, e) => seen.Enqueue(e);
            listener.TemperatureMessage += (s, e) => seen.Enqueue(e);
            listener.TemperatureAlert += (s, e) => seen.Enqueue(e);
            listener.AutoSensConnectionEvent += (s, e) => seen.Enqueue(e);
            listener.AutoResumeMessage += (s, e) => seen.Enqueue(e);
            listener.OtherMessage += (s, e) => seen.Enqueue(e);
            // StartListening blocks, so it runs on a background thread that cannot keep the test
            // process alive.
            Thread thread = new Thread(listener.StartListening) { IsBackground = true };
            thread.Start();

            // There is one message per type. GPI 0x05 expects the first and third inputs set, low
            // bit first, and antenna bytes 1,0,1,1 give one flag per antenna. Temperature 0x0A28 =
            // 2600 is expected as 26.0, and alerts 0x1C84 = 7300 and 0x1F40 = 8000 as 73.0 and
            // 80.0. 0xA2 carries no value yet reports 85.0, and 0x55 goes to OtherMessage.
            byte[][] messages = {
                SysMessage(0x01), SysMessage(0x10, 0x05), SysMessage(0x30, 1, 0, 1, 1), SysMessage(0x20, 0x0A, 0x28),
                SysMessage(0xA0, 0x1C, 0x84), SysMessage(0xA1, 0x1F, 0x40), SysMessage(0xA2),
                SysMessage(0xA3, 2, 0x00, 0x05), SysMessage(0xA8, 1, 15), SysMessage(0x55, 0x99)
            };
            using (UdpClient sender = new UdpClient())
            {
                foreach (byte[] message in messages)
                    sender.Send(message, message.Length, "127.0.0.1", port);
                WaitFor(() => seen.Count == messages.Length);
                // A second StartListening while the thread is still listening throws
                // AlreadyListening.
                Assert.Throws<AlreadyListening>(() => listener.StartListening());

                ElreNexListenerEventArgs[] e = seen.ToArray();
                Assert.All(e, a => Assert.Equal("10.1.2.3", a.ClientIPAddress));
                Assert.Equal(256u, e[0].uptime);
                Assert.Equal(7u, e[0].notificationCount);
                Assert.Equal("Reader Boot Event.", e[0].StrData);
                Assert.Equal(new[] { true, false, true, false }, ((ElreNexGPIChangedEventArgs)e[1]).gpiState);
                Assert.Equal(new[] { true, false, true, true }, ((ElreNexAntennaConnectionChangedEventArgs)e[2]).antennaState);
                Assert.Equal(26.0, ((ElreNexTemperatureReportArgs)e[3]).moduleTemperature);
                ElreNexTemperatureEventArgs[] alerts = e.Skip(4).Take(3).Cast<ElreNexTemperatureEventArgs>().ToArray();
                Assert.Equal(new[] { ElreNexTemperatureEventArgs.OVERTEMP_WARNING, ElreNexTemperatureEventArgs.OVERTEMP_ALARM, ElreNexTemperatureEventArgs.HIT_UPPER_TEMP_LIMIT }, alerts.Select(a => a.level));
                Assert.Equal(new[] { 73.0, 80.0, 85.0 }, alerts.Select(a => a.moduleTemperature));
                ElreNexAutoSensConnectionEventArgs autoSens = (ElreNexAutoSensConnectionEventArgs)e[7];
                Assert.Equal(ElreNexAutoSensConnectionEventArgs.AUTOSENS_CONNECTION_DROPPED, autoSens.connectionEventType);
                Assert.Equal(5, autoSens.missedConnectionCount);
                ElreNexAutoResumeEventArgs autoResume = (ElreNexAutoResumeEventArgs)e[8];
                Assert.Equal(ElreNexAutoResumeEventArgs.AUTORESUME_REQUESTED, autoResume.autoResumeEventType);
                Assert.Equal(15, autoResume.autoResumeInterval);
                ElreNexOtherEventArgs other = (ElreNexOtherEventArgs)e[9];
                Assert.Equal(0x55, other.messageId);
                // messageData is the whole message, so the first value byte is at index 19.
                Assert.Equal(0x99, other.messageData[19]);

                listener.StopListening();
                // After StopListening the thread is still blocked in its receive; one more
                // datagram lets it see the stop and exit within the join timeout.
                Assert.True(thread.IsAlive);
                sender.Send(messages[0], messages[0].Length, "127.0.0.1", port);
                Assert.True(thread.Join(5000));
            }
        }

        [Fact]
        public void HeartbeatListenerRaisesHeartbeatProperties()
        {
            int port = FreePort(SocketType.Dgram, ProtocolType.Udp);
            HeartbeatProperties received = null;
            HeartbeatListener listener = new HeartbeatListener((ushort)port);
            listener.heartbeatEvent = (s, e) => received = e.HeartbeatProperties;
            listener.Start();
            byte[] heartbeat = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><heartbeat><ReaderName>Dock 3</ReaderName>"
                + "<ReaderType>RFID Reader X1</ReaderType><ReaderVersion>B2.0.1</ReaderVersion></heartbeat>");
            using (UdpClient sender = new UdpClient())
            {
                // The listener binds on its own thread, so send until a heartbeat gets through.
                DateTime end = DateTime.UtcNow.AddSeconds(5);
                while (received == null && DateTime.UtcNow < end)
                {
                    sender.Send(heartbeat, heartbeat.Length, "127.0.0.1", port);
                    Thread.Sleep(50);
                }
                listener.Stop();
                sender.Send(heartbeat, heartbeat.Length, "127.0.0.1", port);    // lets the listen loop end
            }
            Assert.NotNull(received);
            // FindItem returns the text of a named element and an empty string for an element the
            // heartbeat lacks.
            Assert.Equal("Dock 3", received.FindItem("ReaderName"));
            Assert.Equal("", received.FindItem("SerialNumber"));
            // The module type and the model name both come from ReaderType "RFID Reader X1", and
            // the model name is the part after "RFID Reader ".
            Assert.Equal(MODULE_TYPE.MTYPE_02, received.GetModuleType());
            Assert.Equal("X1", received.GetModelName());
        }
    }
}
