using System;
using RFID.Reader;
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
    }
}
