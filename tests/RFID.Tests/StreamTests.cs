/*
 * Exercises RFIDReader's continuous-read paths against the StandInReader: tag and sensor
 * callbacks, timestamps, keepalive and timeout callbacks, polling with ReadNextTag, and the access
 * data stream. Callbacks arrive on the worker thread, so tests collect results in concurrent
 * queues and poll them with WaitFor. Most tests wait for a DONE record after StopContinuousRead
 * before they assert. When a test needs handlers given to the constructor, it builds a second
 * reader, streamer; Dispose shuts that down before the base class stops the shared reader and the
 * StandInReader.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using RFID.Reader;
using ReaderStandIn;
using Xunit;

namespace RFID.Tests
{
    public class StreamTests : StandInTest
    {
        /// <summary>
        /// This stays null unless a test builds its own reader, which is why Dispose checks it.
        /// </summary>
        private RFIDReader streamer = null;

        public override void Dispose()
        {
            if (streamer != null)
                streamer.Shutdown();
            base.Dispose();
        }

        /// <summary>
        /// The continuous-read worker runs until Shutdown; started under xunit's test context it
        /// would count as an async operation that the test waits for, so it starts without one.
        /// </summary>
        private static void WithoutTestContext()
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        private static bool WorkerRuns(RFIDReader reader)
        {
            // Reads the private continuousReadWorker field by reflection. If that field is
            // renamed, this fails at run time rather than at compile time.
            return ((BackgroundWorker)typeof(RFIDReader).GetField("continuousReadWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader)).IsBusy;
        }

        private static string Describe(SimulatedTag tag)
        {
            // Matches the TagReadInfo format so the two can be compared as strings. Rssi is held
            // in tenths, so a value of -555 becomes -55.5, and the EPC bytes become dash-separated
            // hex.
            return string.Format("{0} {1} {2}", BitConverter.ToString(tag.Epc), tag.Rssi / 10.0, tag.Antenna);
        }

        private static string Describe(TagReadInfo tag)
        {
            return string.Format("{0} {1} {2}", tag.EPC, tag.RSSI, tag.antennaNumber);
        }

        [Fact]
        public void TagStreamReachesTheConstructorHandler()
        {
            WithoutTestContext();
            ConcurrentQueue<TagReadInfo> tags = new ConcurrentQueue<TagReadInfo>();
            // The cast selects the TagReadHandler form of the constructor.
            streamer = new RFIDReader("127.0.0.1", (ushort)standIn.Port, (TagReadHandler)(tag => tags.Enqueue(tag)));
            Assert.Equal(RFIDStatus.OK, streamer.StartContinuousRead());
            string[] expected = standIn.Tags.Select(Describe).ToArray();
            WaitFor(() => tags.Count >= 8);
            // Comparing whole arrays against Take(4) only passes when the StandInReader lists
            // exactly four tags and the first four reports follow that order.
            Assert.Equal(expected, tags.Take(4).Select(Describe).ToArray());

            Assert.Equal(RFIDStatus.OK, streamer.StopContinuousRead());
            WaitFor(() => tags.Any(t => t.status == RFIDStatus.DONE));
            // Reports can still arrive between StopContinuousRead and the DONE record. Every
            // non-DONE report must still be one of the known tags.
            Assert.All(tags.Where(t => t.status != RFIDStatus.DONE), t => Assert.Contains(Describe(t), expected));
            // A plain GetReaderType after the stream ends shows the connection still answers
            // ordinary requests once the receive timeout is reset.
            streamer.ResetReceiveTimeout();
            string type;
            Assert.Equal(RFIDStatus.OK, streamer.GetReaderType(out type));
            Assert.Equal("RFID Reader S33111", type);

            // Switching to the sensor callback mid-session keeps the worker for the next session,
            // and Shutdown ends the worker while it waits between sessions.
            ConcurrentQueue<SensorInfo> items = new ConcurrentQueue<SensorInfo>();
            // The count is captured before restarting, so the wait needs at least two reports from
            // the new session.
            int count = tags.Count;
            streamer.StartContinuousRead();
            WaitFor(() => tags.Count > count + 1);
            streamer.SetSensorReadCallback((info, r, obj) => items.Enqueue(info));
            streamer.StopContinuousRead();
            streamer.StartContinuousRead();
            // Tags from the restarted session must land in items, so the callback set while the
            // previous session was running is in force from the next StartContinuousRead.
            WaitFor(() => items.OfType<TagReadInfo>().Any());
            streamer.StopContinuousRead();
            WaitFor(() => items.Any(i => i.status == RFIDStatus.DONE));
            streamer.Shutdown();
            // IsBusy is polled rather than checked once, because the worker may still be finishing
            // when Shutdown returns.
            WaitFor(() => !WorkerRuns(streamer));
        }

        [Fact]
        public void TagStreamWithTimestampsReachesTheReaderHandler()
        {
            WithoutTestContext();
            ConcurrentQueue<TagReadInfo> tags = new ConcurrentQueue<TagReadInfo>();
            RFIDReader from = null;
            reader.SetInventoryOptions(false, true);
            reader.SetTagReadCallback((TagReadHandler2)((tag, r) => { from = r; tags.Enqueue(tag); }));
            // A one-second margin on each side of the window allows for clock differences between
            // the test and the StandInReader's stamps.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            reader.StartContinuousRead();
            WaitFor(() => tags.Count >= 4);
            reader.StopContinuousRead();
            WaitFor(() => tags.Any(t => t.status == RFIDStatus.DONE));
            DateTime after = DateTime.UtcNow.AddSeconds(1);

            // Assert.Same checks that the handler's second argument is the reader that raised the
            // callback.
            Assert.Same(reader, from);
            TagReadInfo[] read = tags.Where(t => t.status == RFIDStatus.OK).ToArray();
            Assert.Equal(BitConverter.ToString(standIn.Tags[0].Epc), read[0].EPC);
            // The stand-in's stamps are whole milliseconds of UTC; a local receive time is not.
            Assert.All(read, t => Assert.InRange(t.timeStamp, before, after));
            // A whole-millisecond time has ticks divisible by TicksPerMillisecond (10,000); for
            // example, 250 ms is 2,500,000 ticks.
            Assert.All(read, t => Assert.Equal(0, t.timeStamp.Ticks % TimeSpan.TicksPerMillisecond));

            // A dropped link gives FAILED records, not empty OK ones.
            reader.StartContinuousRead();
            // Waiting for more OK records than the first session produced makes sure the restarted
            // stream is live before the link is cut.
            WaitFor(() => tags.Count(t => t.status == RFIDStatus.OK) > read.Length);
            standIn.Stop();
            WaitFor(() => tags.Any(t => t.status == RFIDStatus.FAILED));
            Assert.DoesNotContain(tags, t => t.status == RFIDStatus.OK && t.EPC == "");
        }

        [Fact]
        public void SensorStreamDeliversTagsGpsAndImu()
        {
            WithoutTestContext();
            ConcurrentQueue<SensorInfo> items = new ConcurrentQueue<SensorInfo>();
            reader.SetGPSConfiguration(new GPSConfig { include_in_data_stream = true });
            // Both settings go through reader, yet the GPS and IMU items are read by streamer, so
            // the test expects them to hold for that connection as well.
            reader.SetIMUConfiguration(new IMUConfig { includeInDataStream = true });
            streamer = new RFIDReader("127.0.0.1", (ushort)standIn.Port, (info, r, obj) => items.Enqueue(info), null);
            streamer.StartContinuousRead();
            // The GPS and tag assertions below expect those items to have arrived by the time the
            // first IMU item does.
            WaitFor(() => items.OfType<IMUInfo>().Any());
            streamer.StopContinuousRead();
            WaitFor(() => items.Any(i => i.status == RFIDStatus.DONE));

            TagReadInfo tag = items.OfType<TagReadInfo>().First();
            Assert.Equal(Describe(standIn.Tags[0]), Describe(tag));
            GPSInfo gps = items.OfType<GPSInfo>().First();
            Assert.Equal(33.7490M, gps.latitude);
            Assert.Equal(-84.3880M, gps.longitude);
            Assert.Equal(320.5M, gps.elevation);
            Assert.Equal(12.5M, gps.speed);
            Assert.Equal(181.5M, gps.heading);
            Assert.Equal(new DateTime(2026, 12, 14, 5, 17, 53, 250), gps.gpsTime);
            IMUInfo imu = items.OfType<IMUInfo>().First();
            Assert.Equal(0.01M, imu.accelerometerX);
            Assert.Equal(-0.25M, imu.gyroscopeY);
            Assert.Equal(40.25M, imu.magnetometerZ);
            // thermometer is compared as a double, unlike the decimal fields above it.
            Assert.Equal(27.5, imu.thermometer);

            // A dropped link gives FAILED items, not OK ones.
            int before = items.Count;
            streamer.StartContinuousRead();
            // At least three new items must arrive before the link is dropped, so the FAILED item
            // follows a running session.
            WaitFor(() => items.Count > before + 2);
            standIn.Stop();
            WaitFor(() => items.Skip(before).Any(i => i.status == RFIDStatus.FAILED));
            Assert.DoesNotContain(items.Skip(before), i => i is ErrorInfo && i.status == RFIDStatus.OK);
        }

        [Fact]
        public void KeepaliveReachesItsCallback()
        {
            WithoutTestContext();
            int keepalives = 0;
            ConcurrentQueue<SensorInfo> items = new ConcurrentQueue<SensorInfo>();
            reader.SetInventoryFilter(1, 32, 8, new byte[] { 0x00 }, false);    // no tag passes
            reader.SetSensorReadCallback((info, r, obj) => items.Enqueue(info));
            reader.SetTagReadKeepaliveCallback((status, r) => Interlocked.Increment(ref keepalives));
            // By the rule at TimeoutReachesItsCallback, a 200 ms argument gives a receive timeout
            // of 5200 ms, well beyond the default 5000 ms wait for two keepalives.
            reader.StartContinuousRead(200);
            WaitFor(() => keepalives >= 2);
            reader.StopContinuousRead();
            WaitFor(() => items.Any(i => i.status == RFIDStatus.DONE));
            // Since the filter lets no tag pass, the sensor callback must receive no OK item, only
            // the closing DONE.
            Assert.DoesNotContain(items, i => i.status == RFIDStatus.OK);

            // The tag stream sends the same keepalive record to the keepalive callback, not the tag handler.
            keepalives = 0;
            ConcurrentQueue<TagReadInfo> tags = new ConcurrentQueue<TagReadInfo>();
            streamer = new RFIDReader("127.0.0.1", (ushort)standIn.Port, (TagReadHandler)(tag => tags.Enqueue(tag)));
            streamer.SetTagReadKeepaliveCallback((status, r) => Interlocked.Increment(ref keepalives));
            streamer.StartContinuousRead(200);
            WaitFor(() => keepalives >= 2);
            streamer.StopContinuousRead();
            WaitFor(() => tags.Any(t => t.status == RFIDStatus.DONE));
            // All records here must be DONE, so the filter set through reader also has to hold for
            // this second connection.
            Assert.All(tags, t => Assert.Equal(RFIDStatus.DONE, t.status));
        }

        [Fact]
        public void TimeoutReachesItsCallback()
        {
            WithoutTestContext();
            RFIDStatus seen = RFIDStatus.OK;
            // With Silent set, the test expects the StandInReader to send nothing, so only the
            // receive timeout can end the read.
            standIn.Silent = true;
            reader.SetTagReadCallback((TagReadHandler)(tag => { }));
            reader.SetTagReadTimeoutCallback((status, r) => seen = status);
            reader.StartContinuousRead(100);    // the receive timeout becomes 100 + 5000 ms
            // A 10000 ms wait is longer than the 5100 ms receive timeout, which leaves time for
            // the callback to run.
            WaitFor(() => seen == RFIDStatus.TIMEOUT, 10000);
        }

        [Fact]
        public void PollingWithoutCallback()
        {
            // No callback is set, so the reports are picked up by polling with ReadNextTag.
            reader.StartContinuousRead();
            TagReadInfo tag = new TagReadInfo();
            Assert.Equal(RFIDStatus.OK, reader.ReadNextTag(ref tag));
            Assert.Equal(Describe(standIn.Tags[0]), Describe(tag));
            string epc = "";
            double rssi = 0;
            byte antenna = 0;
            // The ref-argument overload reads from the same sequence and so returns the second
            // tag.
            Assert.Equal(RFIDStatus.OK, reader.ReadNextTag(ref epc, ref rssi, ref antenna));
            Assert.Equal(Describe(standIn.Tags[1]), string.Format("{0} {1} {2}", epc, rssi, antenna));

            reader.StopContinuousRead();
            RFIDStatus status = RFIDStatus.OK;
            // Capping the loop at 200 reads makes a stream that never gives DONE fail the
            // assertion instead of looping forever.
            for (int i = 0; i < 200 && status == RFIDStatus.OK; i++)
                status = reader.ReadNextTag(ref tag);
            Assert.Equal(RFIDStatus.DONE, status);
        }

        [Fact]
        public void AccessDataStream()
        {
            // These are the EPCs in the dash-separated hex form that the access stream reports.
            string[] epcs = standIn.Tags.Select(t => BitConverter.ToString(t.Epc)).ToArray();
            ConcurrentQueue<AccessInfo> items = new ConcurrentQueue<AccessInfo>();
            reader.SetAccessDataStreamCallback((info, r, obj) => items.Enqueue(info));
            Assert.Equal(RFIDStatus.OK, reader.ReadAccessDataStream(0, 0, 3, 1, 2));
            WaitFor(() => items.Any(i => i.Status == RFIDStatus.DONE));
            AccessInfo[] got = items.ToArray();
            // Four tag items plus a final item with ErrorCode 0 make up the five.
            Assert.Equal(5, got.Length);
            Assert.Equal(epcs, got.Take(4).Select(i => i.EPC));
            // Each EPC has 12 bytes, which is the length every item must report.
            Assert.All(got.Take(4), i => Assert.Equal(12, i.EPCLength));
            Assert.Equal("10-01-10-02", got[0].TagField);
            Assert.Equal("40-01-40-02", got[3].TagField);
            Assert.Equal(0, got[4].ErrorCode);

            reader.ResetReceiveTimeout();
            // With the callback cleared, items have to be polled with ReadNextAccessStreamItem
            // instead.
            reader.SetAccessDataStreamCallback(null);
            reader.ReadAccessDataStream(1, 0, 2, 3, 1);
            AccessInfo item;
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(RFIDStatus.OK, reader.ReadNextAccessStreamItem(out item));
                Assert.Equal(epcs[i], item.EPC);
                // Item i's field is 7A-1 followed by i; for example, the third item (i = 2) gives
                // 7A-12.
                Assert.Equal(string.Format("7A-1{0}", i), item.TagField);
            }
            Assert.Equal(RFIDStatus.DONE, reader.ReadNextAccessStreamItem(out item));
        }
    }
}
