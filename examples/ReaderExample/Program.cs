// The library's short example: one RFIDReader for the reader at <address> <port>.
using System;
using System.Threading;
using RFID.Reader;

namespace ReaderExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            // With no arguments the example uses the local machine at port 5050; a second argument
            // that is not a whole number from 0 to 65535 makes ushort.Parse throw.
            ushort port = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)5050;
            // The callback runs only for tags streamed during continuous read, not for the single
            // ReadTag below.
            RFIDReader reader = new RFIDReader(address, port, tag =>
                Console.WriteLine("Streamed: {0} EPC {1} RSSI {2} antenna {3}", tag.status, tag.EPC, tag.RSSI, tag.antennaNumber));

            string readerType, firmware = "", name;
            reader.GetReaderType(out readerType);
            reader.GetModuleFirmwareId(ref firmware);
            Console.WriteLine("Reader type: {0}, module firmware: {1}", readerType, firmware);

            reader.SetReaderName("Example reader");
            reader.GetReaderName(out name);
            Console.WriteLine("Reader name: {0}", name);

            // ref arguments must be assigned before the call, so these start empty or zero and
            // ReadTag overwrites them.
            string epc = "";
            double rssi = 0;
            byte antenna = 0;
            reader.ReadTag(ref epc, ref rssi, ref antenna);
            Console.WriteLine("Read tag: EPC {0} RSSI {1} antenna {2}", epc, rssi, antenna);

            reader.StartContinuousRead();
            Thread.Sleep(2000);
            reader.StopContinuousRead();
            Thread.Sleep(500);
            reader.Shutdown();
        }
    }
}
