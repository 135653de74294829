using System;
using System.Linq;
using System.Net.Sockets;
using RFID.Reader;
using Xunit;

namespace RFID.Tests
{
    public class ReaderSettingsTests : StandInTest
    {
        [Fact]
        public void ModuleIdentity()
        {
            string hw = "", fw = "", id = "";
            // Each identity call fills a string passed by ref and returns a status.
            Assert.Equal(RFIDStatus.OK, reader.GetModuleHardwareId(ref hw));
            Assert.Equal(RFIDStatus.OK, reader.GetModuleFirmwareId(ref fw));
            Assert.Equal(RFIDStatus.OK, reader.GetModuleReaderId(ref id));
            Assert.Equal("V2.1.0", hw);
            Assert.Equal("V3.4.17", fw);
            // 0x8A0B0C0D is 2315979789, above Int32.MaxValue, so a signed read would give a
            // negative number.
            Assert.Equal("2315979789", id);     // 8A 0B 0C 0D, unsigned
        }

        [Fact]
        public void ControllerIdentity()
        {
            string hw = "", fw = "", build, serial = "", type, mode;
            ReaderConfig config;
            UInt16 port = 0, port2;
            int major, minor;
            reader.GetHardwareId(ref hw);
            reader.GetFirmwareId(ref fw);
            // These calls fill out parameters, while the id calls use ref, and their statuses are
            // not checked here.
            reader.GetFirmwareBuild(out build);
            reader.GetSerialNumber(ref serial);
            reader.GetReaderType(out type);
            reader.GetOperatingMode(out mode);
            Assert.Equal("V1.0.2", hw);
            Assert.Equal("V2.5.3", fw);
            Assert.Equal("2026.12.01-standin", build);
            Assert.Equal("SN00012345", serial);
            Assert.Equal("RFID Reader S33111", type);
            Assert.Equal("Normal", mode);

            Assert.Equal(RFIDStatus.OK, reader.GetReaderConfiguration(out config));
            Assert.Equal(4, config.numberOfAntennas);
            Assert.Equal(1, config.numberOfEthernetPorts);
            Assert.Equal(4, config.numberOfGPIs);
            Assert.False(config.hasDCInput);

            // Both bootloader overloads must report port 8081, and only the second also returns
            // the version as major 1, minor 4.
            Assert.Equal(RFIDStatus.OK, reader.GetBootloaderInfo(ref port));
            Assert.Equal(RFIDStatus.OK, reader.GetBootloaderInfo(out port2, out major, out minor));
            Assert.Equal(8081, port);
            Assert.Equal(8081, port2);
            Assert.Equal(1, major);
            Assert.Equal(4, minor);
        }

        [Fact]
        public void NameAndClock()
        {
            string name, clock;
            Assert.Equal(RFIDStatus.OK, reader.SetReaderName("Dock door 3"));
            // A 32-character name is rejected with FAILED, and the earlier name stays in place.
            Assert.Equal(RFIDStatus.FAILED, reader.SetReaderName(new string('x', 32)));
            reader.GetReaderName(out name);
            Assert.Equal("Dock door 3", name);

            // The clock text comes back exactly as it was given.
            Assert.Equal(RFIDStatus.OK, reader.SetReaderDateAndTime("2026-12-14T08:30:00"));
            reader.GetReaderDateAndTime(out clock);
            Assert.Equal("2026-12-14T08:30:00", clock);
        }

        [Fact]
        public void Power()
        {
            double read = 0, write = 0;
            // Module power round-trips exactly, so the doubles compare with plain equality.
            Assert.Equal(RFIDStatus.OK, reader.SetModulePowerSetting(20.4, 19.9));
            reader.GetModulePowerSetting(ref read, ref write);
            Assert.Equal(20.4, read);
            Assert.Equal(19.9, write);

            Assert.Equal(RFIDStatus.OK, reader.SetAntennaPowerSetting(2, 20.4, 19.9));
            // Antenna numbers index the arrays directly: setting antenna 2 changes element 2 while
            // the others stay at 30.0. The 27.55/24.0 request for antenna 1 is rejected, and
            // antenna 1 keeps 30.0.
            Assert.Equal(RFIDStatus.FAILED, reader.SetAntennaPowerSetting(1, 27.55, 24.0));
            double[] reads = new double[4], writes = new double[4];
            reader.GetPowerSetting(ref reads, ref writes);
            Assert.Equal(new[] { 30.0, 30.0, 20.4, 30.0 }, reads);
            Assert.Equal(new[] { 30.0, 30.0, 19.9, 30.0 }, writes);
            int count;
            // reads is reallocated, so element 2 can only be 20.4 if this overload fills it. This
            // overload also reports the antenna count, 4.
            reads = new double[4];
            reader.GetPowerSetting(out count, ref reads, ref writes);
            Assert.Equal(4, count);
            Assert.Equal(20.4, reads[2]);
        }

        [Fact]
        public void Antennas()
        {
            UInt32 active = 0;
            Assert.Equal(RFIDStatus.OK, reader.SetActiveAntenna(2));
            Assert.Equal(RFIDStatus.OK, reader.GetActiveAntenna(ref active));
            Assert.Equal(2u, active);

            double loss = 0;
            Assert.Equal(RFIDStatus.OK, reader.GetPortReturnLoss(ref loss, 0));
            Assert.Equal(-7.0, loss);           // 0x0640 falls in bucket 18 of the table
            reader.GetPortReturnLoss(ref loss, 1);
            Assert.Equal(18.0, loss);           // 0xFFFF: nothing connected
            reader.GetMTIPortReturnLoss(ref loss, 0);
            // The MTI variant reads 16.0 for the same port 0 that the plain call reads as -7.0.
            Assert.Equal(16.0, loss);

            bool[] expected = { true, false, true, false };
            int count;
            bool[] connected;
            // All four connected-antenna queries must agree on the same pattern, whichever module
            // type or variant they use.
            Assert.Equal(RFIDStatus.OK, reader.GetConnectedAntennas(out count, out connected));
            Assert.Equal(expected, connected);
            Assert.Equal(RFIDStatus.OK, reader.GetConnectedAntennas(out count, out connected, MODULE_TYPE.MTYPE_02));
            Assert.Equal(expected, connected);
            Assert.Equal(RFIDStatus.OK, reader.GetM701ConnectedAntennas(out count, out connected));
            Assert.Equal(4, count);
            Assert.Equal(expected, connected);
            Assert.Equal(RFIDStatus.OK, reader.GetMtiConnectedAntennas(out connected));
            Assert.Equal(expected, connected);

            UInt16 readTime = 0, gapTime = 0;
            Assert.Equal(RFIDStatus.OK, reader.SetReadGapTimes(750, 40));
            reader.GetReadGapTimes(ref readTime, ref gapTime);
            Assert.Equal(750, readTime);
            Assert.Equal(40, gapTime);

            byte[] sequence = new byte[16];
            byte length = 0;
            Assert.Equal(RFIDStatus.OK, reader.SetReadSequence(new byte[] { 3, 1, 3, 0 }, 4));
            // A 17-entry sequence is rejected. The stored sequence keeps its four entries, and the
            // byte after them is still 0.
            Assert.Equal(RFIDStatus.FAILED, reader.SetReadSequence(new byte[17], 17));
            reader.GetReadSequence(ref sequence, ref length);
            Assert.Equal(4, length);
            Assert.Equal(new byte[] { 3, 1, 3, 0, 0 }, sequence.Take(5));
        }

        [Fact]
        public void Gen2Parameters()
        {
            Gen2Params gen2;
            Assert.Equal(RFIDStatus.OK, reader.GetGen2Params(out gen2));
            // Only StartQ and QueryTarget change; the other fields keep the values that were read.
            gen2.StartQ = 5;
            gen2.QueryTarget = 1;
            Assert.Equal(RFIDStatus.OK, reader.SetGen2Params(gen2));
            // SetSessionParameter(2) must change both QuerySession and SelectSession to 2, while
            // session 4 is refused.
            Assert.Equal(RFIDStatus.OK, reader.SetSessionParameter(2));
            Assert.Equal(RFIDStatus.FAILED, reader.SetSessionParameter(4));

            byte[] raw = new byte[8];
            // The ref overload returns the raw eight-byte block, which the Gen2Params constructor
            // decodes.
            Assert.Equal(RFIDStatus.OK, reader.GetGen2Params(ref raw));
            Gen2Params back = new Gen2Params(raw);
            Assert.Equal(5, back.StartQ);
            Assert.Equal(1, back.QueryTarget);
            Assert.Equal(2, back.QuerySession);
            Assert.Equal(2, back.SelectSession);

            // Byte 1 carries StartQ in its high nibble, so 0x70 reads back as 7.
            raw[1] = 0x70;
            Assert.Equal(RFIDStatus.OK, reader.SetGen2Params(raw));
            reader.GetGen2Params(out back);
            Assert.Equal(7, back.StartQ);

            // A block that does not read back as 8 bytes is not replaced by a zeroed one.
            reader.SetGen2Params(new byte[] { 0x12, 0x34 });
            // After the two-byte block, session changes and raw reads both fail rather than
            // working on a rebuilt block.
            Assert.Equal(RFIDStatus.FAILED, reader.SetSessionParameter(1));
            Assert.Equal(RFIDStatus.FAILED, reader.GetGen2Params(ref raw));
        }

        [Fact]
        public void RadioModes()
        {
            byte mode, linkParams = 0, inventoryMode, preselects;
            bool on;
            // Each radio setting is set, read back and compared; GetLinkParams uses ref while the
            // others use out.
            Assert.Equal(RFIDStatus.OK, reader.SetSearchMode(RFIDReader.SearchModeSingle));
            Assert.Equal(RFIDStatus.OK, reader.GetSearchMode(out mode));
            Assert.Equal(RFIDReader.SearchModeSingle, mode);

            Assert.Equal(RFIDStatus.OK, reader.SetLinkParams(0x07, false));
            Assert.Equal(RFIDStatus.OK, reader.GetLinkParams(ref linkParams));
            Assert.Equal(0x07, linkParams);

            ExpressoModeParameters expresso;
            Assert.Equal(RFIDStatus.OK, reader.SetExpressoModeParams(new ExpressoModeParameters(300, 6)));
            Assert.Equal(RFIDStatus.OK, reader.GetExpressoModeParams(out expresso));
            Assert.Equal(300, expresso.phase1Time);
            Assert.Equal(6, expresso.phase2StartQ);

            Assert.Equal(RFIDStatus.OK, reader.SetDRMState(true));
            Assert.Equal(RFIDStatus.OK, reader.GetDRMState(out on));
            Assert.True(on);

            Assert.Equal(RFIDStatus.OK, reader.GetSjcState(out on));
            Assert.True(on);
            Assert.Equal(RFIDStatus.OK, reader.SetSjcState(false));
            reader.GetSjcState(out on);
            Assert.False(on);

            Assert.Equal(RFIDStatus.OK, reader.SetInventoryOptions(true));
            reader.GetInventoryOptions(out on);
            Assert.True(on);

            Assert.Equal(RFIDStatus.OK, reader.SetSelectParameters(2, 3));
            Assert.Equal(RFIDStatus.OK, reader.GetSelectParameters(out inventoryMode, out preselects));
            Assert.Equal(2, inventoryMode);
            Assert.Equal(3, preselects);

            Assert.Equal(RFIDStatus.OK, reader.GetTemperatureProtect(ref on));
            Assert.True(on);
        }

        [Fact]
        public void AfecAndEpicModes()
        {
            byte afec, epicMode;
            bool enabled, keyLoaded;
            string customerId, codecId;
            Assert.Equal(RFIDStatus.OK, reader.SetAFECMode(3));
            Assert.Equal(RFIDStatus.OK, reader.GetAFECMode(out afec));
            Assert.Equal(3, afec);
            // Before a customer key is loaded, GetEpicStatus fails even though the AFEC mode was
            // set.
            Assert.Equal(RFIDStatus.FAILED, reader.GetEpicStatus(out epicMode, out enabled, out keyLoaded, out customerId, out codecId));

            // The key text is two CRLF-separated lines, and the customer id read back is the first
            // line, CUST0042.
            Assert.Equal(RFIDStatus.OK, reader.SetCustomerKey("CUST0042\r\nKEY 00112233\r\n"));
            Assert.Equal(RFIDStatus.OK, reader.SetEpicMode(2, true));
            Assert.Equal(RFIDStatus.OK, reader.GetEpicStatus(out epicMode, out enabled, out keyLoaded, out customerId, out codecId));
            Assert.Equal(2, epicMode);
            Assert.True(enabled);
            Assert.True(keyLoaded);
            Assert.Equal("CUST0042", customerId);
            Assert.Equal("EPIC01", codecId);
            Assert.Equal(RFIDStatus.FAILED, reader.GetAFECMode(out afec));
        }

        [Fact]
        public void RegionTemperatureAndRssi()
        {
            byte code;
            string name;
            // The static GetRegionCode("Europe") looks the code up in the table (0x04), while
            // GetRegionCode(out code) asks the reader.
            Assert.Equal(RFIDStatus.OK, reader.SetRegionCode(RFIDReader.GetRegionCode("Europe")));
            Assert.Equal(RFIDStatus.OK, reader.GetRegionCode(out code));
            Assert.Equal(0x04, code);
            Assert.Equal(RFIDStatus.OK, reader.GetRegionSetting(out name));
            Assert.Equal("Europe", name);
            // 0x99 has no name in the region table, so GetRegionSetting cannot map it and returns
            // FAILED; the set's own status is not checked.
            reader.SetRegionCode(0x99);
            Assert.Equal(RFIDStatus.FAILED, reader.GetRegionSetting(out name));

            double temperature = 0, rssi = 0;
            Assert.Equal(RFIDStatus.OK, reader.GetModuleTemperature(ref temperature));
            Assert.Equal(25.0, temperature);
            Assert.Equal(RFIDStatus.OK, reader.GetRSSI(ref rssi));
            Assert.Equal(-65.0, rssi);
        }

        [Fact]
        public void IpV4ConfigurationMovesTheLink()
        {
            ushort newPort = (ushort)FreePort(SocketType.Stream, ProtocolType.Tcp);

            Assert.Equal(RFIDStatus.OK, reader.SetIpV4Info(false, "127.0.0.1", "255.255.255.0", "127.0.0.254", "127.0.0.53", newPort));
            bool dhcp = true;
            byte[] ip = new byte[4], mask = new byte[4], gateway = new byte[4], dns = new byte[4];
            UInt16 port = 0;
            reader.GetIpV4Info(ref dhcp, ref ip, ref mask, ref gateway, ref dns, ref port);
            // The get that follows the set arrives on newPort, so SetIpV4Info moves the reader's
            // link to the new port.
            Assert.Equal(newPort, standIn.LastCommandPort);
            Assert.False(dhcp);
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, ip);
            Assert.Equal(new byte[] { 255, 255, 255, 0 }, mask);
            Assert.Equal(new byte[] { 127, 0, 0, 254 }, gateway);
            Assert.Equal(new byte[] { 127, 0, 0, 53 }, dns);
            Assert.Equal(newPort, port);
        }

        [Fact]
        public void NetworkServices()
        {
            byte[] address = new byte[4];
            UInt32 port = 0, interval = 0, count = 0;
            // The heartbeat address, port, interval and count round-trip as given.
            Assert.Equal(RFIDStatus.OK, reader.SetHeartbeatConfig(new byte[] { 10, 0, 0, 5 }, 3990, 30, 5));
            Assert.Equal(RFIDStatus.OK, reader.GetHeartbeatConfig(ref address, ref port, ref interval, ref count));
            Assert.Equal(new byte[] { 10, 0, 0, 5 }, address);
            Assert.Equal(3990u, port);
            Assert.Equal(30u, interval);
            Assert.Equal(5u, count);

            bool enabled;
            string text;
            Assert.Equal(RFIDStatus.OK, reader.SetSntpConfig(true, "pool.ntp.org"));
            // The SNTP enabled flag and server text come back unchanged.
            reader.GetSntpConfig(out enabled, out text);
            Assert.True(enabled);
            Assert.Equal("pool.ntp.org", text);

            // Only the network name is returned; the password is not read back.
            Assert.Equal(RFIDStatus.OK, reader.SetWiFiConfiguration("Warehouse", "secret"));
            Assert.Equal(RFIDStatus.OK, reader.GetWiFiConfiguration(out text));
            Assert.Equal("Warehouse", text);

            Assert.Equal(RFIDStatus.OK, reader.SetBluetoothConfiguration("0A:1B:2C:3D:4E:5F", "1234"));
            // Bad hex in an otherwise complete address returns FAILED, but an address with five
            // groups throws FormatException, so callers see two kinds of failure.
            Assert.Equal(RFIDStatus.FAILED, reader.SetBluetoothConfiguration("0A:1B:2C:3D:4E:ZZ", "1234"));
            Assert.Throws<FormatException>(() => reader.SetBluetoothConfiguration("0A:1B:2C:3D:4E", "1234"));
            // The rejected calls leave the first address stored.
            Assert.Equal(RFIDStatus.OK, reader.GetBluetoothConfiguration(out text));
            Assert.Equal("0A:1B:2C:3D:4E:5F", text);

            Assert.Equal(RFIDStatus.OK, reader.SetConnectionInfo(2, "tcp://10.0.0.9:4000"));
            // Connection info is stored per index, and index 2 returns what was set for it.
            Assert.Equal(RFIDStatus.OK, reader.GetConnectionInfo(2, out text));
            Assert.Equal("tcp://10.0.0.9:4000", text);
        }

        [Fact]
        public void DeviceManagement()
        {
            bool locator = false, now = false, onStartup = false, running;
            Assert.Equal(RFIDStatus.OK, reader.SetLocatorSignalStatus(true));
            reader.GetLocatorSignalStatus(ref locator);
            Assert.True(locator);

            UInt16 notices = 0, alerts = 0;
            double warning = 0, alarm = 0;
            // The notice and alert intervals round-trip as 120 and 15, and both temperature
            // thresholds keep their decimals, 45.3 and 70.1.
            Assert.Equal(RFIDStatus.OK, reader.SetTempNotificationSetup(120, 15, 45.3, 70.1));
            Assert.Equal(RFIDStatus.OK, reader.GetTempNotificationSetup(ref notices, ref alerts, ref warning, ref alarm));
            Assert.Equal(120, notices);
            Assert.Equal(15, alerts);
            Assert.Equal(45.3, warning);
            Assert.Equal(70.1, alarm);

            byte gpio = 0;
            // The status of SetGeneralPurposeOutputs is not checked; the outputs read back through
            // GetGPIOSetup.
            reader.SetGeneralPurposeOutputs(0x05);
            Assert.Equal(RFIDStatus.OK, reader.GetGPIOSetup(ref gpio));
            Assert.Equal(0x05, gpio);

            // The current and startup 24 V states are stored separately: off now, on at startup.
            Assert.Equal(RFIDStatus.OK, reader.Set24VStatus(false, true));
            reader.Get24VStatus(ref now, ref onStartup);
            Assert.False(now);
            Assert.True(onStartup);

            UInt32 errors = 0;
            UInt32[] when = new UInt32[4];
            UInt16[] code = new UInt16[4];
            Int16[] data1 = new Int16[4], data2 = new Int16[4];
            reader.GetErrorList(ref errors, ref when, ref code, ref data1, ref data2);
            Assert.Equal(2u, errors);
            Assert.Equal(0x675E0C00u, when[0]);
            Assert.Equal(0x0102, code[0]);
            Assert.Equal(-200, data1[0]);
            Assert.Equal(7, data2[0]);
            Assert.Equal(-1, data2[1]);
            // After clearing, the count read back is 0; the array contents are not checked.
            Assert.Equal(RFIDStatus.OK, reader.ClearErrorList());
            reader.GetErrorList(ref errors, ref when, ref code, ref data1, ref data2);
            Assert.Equal(0u, errors);

            string program;
            // The AutoSens program text is stored verbatim, and the startup state then reads back
            // as running.
            Assert.Equal(RFIDStatus.OK, reader.SetAutoSensProgram("READ 5; REPORT;"));
            reader.GetAutoSensProgram(out program);
            Assert.Equal("READ 5; REPORT;", program);
            Assert.Equal(RFIDStatus.OK, reader.SetAutoSensStartupState(true));
            reader.GetAutoSensStartupState(out running);
            Assert.True(running);
        }

        [Fact]
        public void SaveRestoreResetAndReboot()
        {
            string name;
            reader.SetReaderName("Saved");
            // The saved name comes back both through RestoreSavedConfiguration and through Reboot,
            // and each time the unsaved change is dropped.
            Assert.Equal(RFIDStatus.OK, reader.SaveCurrentConfiguration());
            reader.SetReaderName("Unsaved");
            Assert.Equal(RFIDStatus.OK, reader.RestoreSavedConfiguration());
            reader.GetReaderName(out name);
            Assert.Equal("Saved", name);

            reader.SetReaderName("Unsaved");
            Assert.Equal(RFIDStatus.OK, reader.Reboot());
            reader.GetReaderName(out name);
            Assert.Equal("Saved", name);

            Assert.Equal(RFIDStatus.FAILED, reader.ResetToDefaultConfiguration(2));
            Assert.Equal(RFIDStatus.OK, reader.ResetToDefaultConfiguration(0));
            reader.GetReaderName(out name);
            Assert.Equal("StandIn", name);
        }

        [Fact]
        public void GpsAndImu()
        {
            GPSData gps;
            // GPS and IMU values are decimals, so they compare exactly, and gpsTime keeps its 250
            // milliseconds.
            Assert.Equal(RFIDStatus.OK, reader.GetGPSData(out gps));
            Assert.Equal(33.7490M, gps.latitude);
            Assert.Equal(-84.3880M, gps.longitude);
            Assert.Equal(320.5M, gps.altitude);
            Assert.Equal(12.5M, gps.speed);
            Assert.Equal(181.5M, gps.heading);
            Assert.Equal(new DateTime(2026, 12, 14, 5, 17, 53, 250), gps.gpsTime);

            GPSConfig gpsConfig = new GPSConfig { refresh_rate = 500, speed_enabled = false, include_in_data_stream = false };
            Assert.Equal(RFIDStatus.OK, reader.SetGPSConfiguration(gpsConfig));
            Assert.Equal(RFIDStatus.OK, reader.GetGPSConfiguration(out gpsConfig));
            Assert.Equal(500, gpsConfig.refresh_rate);
            Assert.False(gpsConfig.speed_enabled);
            // heading_enabled is not set in the initializer, yet it reads back true after the
            // round trip.
            Assert.True(gpsConfig.heading_enabled);
            Assert.False(gpsConfig.include_in_data_stream);

            IMUData imu;
            Assert.Equal(RFIDStatus.OK, reader.GetIMUData(out imu));
            Assert.Equal(9.81M, imu.accelerometerZ);
            Assert.Equal(0.125M, imu.gyroscopeZ);
            Assert.Equal(40.25M, imu.magnetometerZ);
            Assert.Equal(27.5M, imu.temperature);

            IMUConfig imuConfig = new IMUConfig { refreshRate = 250, magnetometerEnabled = false, includeInDataStream = true };
            Assert.Equal(RFIDStatus.OK, reader.SetIMUConfiguration(imuConfig));
            Assert.Equal(RFIDStatus.OK, reader.GetIMUConfiguration(out imuConfig));
            Assert.Equal(250, imuConfig.refreshRate);
            Assert.False(imuConfig.magnetometerEnabled);
            // gyroscopeEnabled is likewise not set in the initializer and reads back true.
            Assert.True(imuConfig.gyroscopeEnabled);
            Assert.True(imuConfig.includeInDataStream);
        }
    }
}
