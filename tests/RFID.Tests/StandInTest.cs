/*
 * Gives each test a freshly started StandInReader and an RFIDReader connected to its loopback
 * port, plus helpers for polling a condition and finding a free port. Because xunit creates a new
 * instance for each test, the constructor and Dispose bracket every test.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RFID.Reader;
using Xunit;
using ReaderStandIn;

namespace RFID.Tests
{
    /// <summary>
    /// Starts a stand-in reader on a free loopback port and an RFIDReader for it; both are
    /// stopped after the test.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected readonly StandInReader standIn = new StandInReader();
        protected readonly RFIDReader reader;

        protected StandInTest()
        {
            standIn.Start();
            reader = new RFIDReader("127.0.0.1", (ushort)standIn.Port);
        }

        public virtual void Dispose()
        {
            reader.Shutdown();
            standIn.Stop();
        }

        internal static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // The loop polls every 20 ms. The final Assert checks the condition again, so a
            // condition that turns true right at the deadline still passes.
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            Assert.True(condition(), "timed out waiting");
        }

        internal static int FreePort(SocketType type, ProtocolType protocol)
        {
            using (Socket probe = new Socket(AddressFamily.InterNetwork, type, protocol))
            {
                // Binding to port 0 lets the OS pick an unused port. The probe socket closes on
                // return, so the port is only likely to be free, not reserved.
                probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)probe.LocalEndPoint).Port;
            }
        }
    }
}
