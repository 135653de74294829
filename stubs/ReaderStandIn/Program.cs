// Stand-in for the RFID reader device (not the device's firmware): listens on the given address
// and port and answers RFIDReader's protocol from its own state until Ctrl+C.
using System;
using System.Threading;

namespace ReaderStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 5050;
            StandInReader reader = new StandInReader(address, port);
            reader.Start();
            Console.WriteLine("Stand-in reader listening on {0} port {1}; Ctrl+C stops it.", address, reader.Port);

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            reader.Stop();
        }
    }
}
