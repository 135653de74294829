/*
 * Drives an RFID reader through one RFIDReaderComm link. Most commands pack a big-endian payload,
 * send it to the RFID module or the controller with a code from ModuleCommands or SensorCommands,
 * and decode the reply from the shared responseBuffer into out or ref values and an RFIDStatus.
 * Because that buffer is reused, a reply is valid only until the next send or receive. For
 * continuous reads, a callback setter starts a worker that waits on mre; StartContinuousRead sets
 * mre and sends the start command. The worker then decodes records through ReadNextTag or
 * ReadNextSensorItem until the end marker arrives.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using RFID.ReaderComm;


    namespace RFID.Reader
    {
    // RFID reader class
    public class RFIDReader {

        
        
        /// <summary>
        /// Free slot for the caller. The base constructor sets it to null, and nothing else in this
        /// class reads or writes it.
        /// </summary>
        public object Tag {get; set; }

        /// <summary>
        /// Reads as an empty string once Shutdown has nulled client. The setter goes straight to
        /// client.HostName, so it needs a live client.
        /// </summary>
        public string TLSHostName {
            get { return client == null ? "" : client.HostName; }
            set { client.HostName = value; }
        }
        
        /// <summary>
        /// The one link used by every command and stream decoder. It is created in the base
        /// constructor and set to null by Shutdown; members that dereference it throw after that.
        /// </summary>
        protected RFIDReaderComm client = null;

        /// <summary>
        /// Receive limit passed with responseBuffer to every SendMessage and DoReceive call. It is
        /// also the length of that buffer.
        /// </summary>
        protected const int maxResponseSize = 1000;
        /// <summary>
        /// Single reply buffer shared by all commands and by the worker-thread decoders.
        /// SendMessage and DoReceive fill it by ref, and every parse below reads fixed offsets from
        /// it, so a caller must take what it needs before the next command overwrites it.
        /// </summary>
        protected byte[] responseBuffer = new byte[maxResponseSize];

        /// <summary>
        /// Each of the three setters below stores its own handler and clears the other two, so
        /// after a setter at most one continuous-read callback is non-null. ReadContinuous_DoWork
        /// chooses tag or sensor handling by which one is set.
        /// </summary>
        private TagReadHandler continuousReadCallback = null;
        private TagReadHandler2 continuousReadCallback2 = null;
        private SensorDataReadHandler readSensorDataCallback = null;
        /// <summary>
        /// Shared by the tag and sensor loops. A null value silently drops that notification.
        /// </summary>
        private TagReadKeepaliveHandler tagreadKeepaliveCallback = null;
        private TagReadTimeoutHandler tagreadTimeoutCallback = null;
        private AccessDataStreamHandler mAccessDataStreamCallback = null;
        /// <summary>
        /// Created once in the base constructor and bound to ReadContinuous_DoWork. It supports
        /// cancellation so Shutdown can end it.
        /// </summary>
        private BackgroundWorker continuousReadWorker = null;
        /// <summary>
        /// Stays null until SetAccessDataStreamCallback first receives a non-null handler; it is
        /// then created and bound to ReadAccessStream_DoWork.
        /// </summary>
        private BackgroundWorker mthdAccessStreamWorker = null;
        /// <summary>
        /// Created unset, so a started worker blocks until StartContinuousRead or Shutdown calls
        /// Set. The worker resets it right after waking, so each Set releases one read session.
        /// </summary>
        private ManualResetEvent mre = new ManualResetEvent( false );

        #region Module Control Functions

        // commands sent to the module
        private enum ModuleCommands {
            GET_MODULE_HW_ID = 0x00,
            GET_MODULE_FW_ID = 0x02,
            GET_READER_ID = 0x04,
            SET_ANTENNA_POWER = 0x10,
            GET_ANTENNA_POWER = 0x12,
            SET_GEN2_PARAMS = 0x20,
            GET_GEN2_PARAMS = 0x22,
            SET_ACTIVE_ANTENNA = 0x28,
            GET_ACTIVE_ANTENNA = 0x2A,
            SET_REGION_SETTING = 0x2C,
            GET_REGION_SETTING = 0x2E,
            GET_PORT_RETURN_LOSS = 0x32,
            GET_MODULE_TEMP = 0x34,
            SET_TEMP_PROTECT = 0x38,
            GET_TEMP_PROTECT = 0x3A,
            SET_GPIO = 0x46,
            GET_GPIO = 0x48,
            SET_LINK_PARAMS = 0x52,
            GET_LINK_PARAMS = 0x54,
            SET_EXPRESSO_MODE_PARAMS = 0x56,
            GET_EXPRESSO_MODE_PARAMS = 0x58,
            GET_ENV_RSSI = 0x64,
            SET_SEARCH_MODE = 0x6A,
            GET_SEARCH_MODE = 0x6C,
            SET_INVENTORY_FILTER = 0x6E,
            READ_RF_MICRON_SENSOR_DATA = 0x70,
            SET_POST_INVENTORY_FILTER = 0x72,
            SET_INVENTORY_OPTIONS = 0x76,
            GET_INVENTORY_OPTIONS = 0x78,
            GET_INVENTORY_FILTER = 0x7A,

            READ_SINGLE_TAG = 0x80,
            CONTINUOUS_TAG_READ = 0x82,
            READ_TAG_DATA = 0x84,
            WRITE_TAG_DATA = 0x86,
            LOCK_TAG_DATA = 0x88,
            KILL_TAG = 0x8A,
            STOP_CONTINUOUS_READ = 0x8C,
            READ_ACCESS_DATA_STREAM = 0x8E,
            SET_SELECT_PARAMETERS = 0xA0,
            GET_SELECT_PARAMETERS = 0xA2,
            SET_AFEC_MODE = 0xA4,
            GET_EPIC_STATUS = 0xA6,
            SET_CUSTOMER_KEY = 0xA8,
            SET_DRM_STATE = 0xAA,
            GET_DRM_STATE = 0xAC
        }

        // reader configurations retrievable by GET_READER_CONFIG
        private enum ReaderConfigurations {
            HW_CONFIG_SA_PLUS = 1,
            HW_CONFIG_SA = 2,
            HW_CONFIG_SA_ONE = 3,
            HW_CONFIG_SA_ONE_PRO = 4,
            HW_CONFIG_SA_PRO = 5,
            HW_CONFIG_SA_ENTERPRISE = 6,
            HW_CONFIG_SA_EXTREME = 7
        }

        #endregion

        #region Sensor Commands
        // commands sent to the sensor controller
        private enum SensorCommands {
            GET_HARDWARE_ID = 0x00,
            GET_FIRMWARE_ID = 0x02,
            GET_FIRMWARE_BUILD = 0x04,
            GET_DEVICE_LOCATOR_STATE = 0x06,
            SET_DEVICE_LOCATOR_STATE = 0x08,
            GET_SERIAL_NUMBER = 0x0A,
            GET_IPV4_CONFIG = 0x10,
            SET_IPV4_CONFIG = 0x12,
            GET_HEARTBEAT_CONFIG = 0x14,
            SET_HEARTBEAT_CONFIG = 0x16,
            RESET_TO_DEFAULT_CONFIG = 0x1A,
            RESTORE_SAVED_CONFIG = 0x1C,
            SAVE_CURRENT_CONFIG = 0x1E,
            GET_24V_OUTPUT_STATE = 0x20,
            SET_24V_OUTPUT_STATE = 0x22,
            GET_AUTOSENS_STARTUP_STATE = 0x24,
            SET_AUTOSENS_STARTUP_STATE = 0x26,
            GET_AUTOSENS_MACRO_PROGRAM = 0x28,
            SET_AUTOSENS_MACRO_PROGRAM = 0x2A,
            GET_OPERATING_MODE = 0x2C,
            GET_ANT_READ_GAP_TIMES = 0x60,
            SET_ANT_READ_GAP_TIMES = 0x62,
            GET_ANT_READ_SEQUENCE = 0x64,
            SET_ANT_READ_SEQUENCE = 0x66,
            GET_ANT_POWER_LEVELS = 0x68,
            SET_ANT_POWER_LEVELS = 0x6A,
            GET_CONNECTED_ANTENNAS = 0x6C,
            GET_TEMP_NOTIFICATION_SETUP = 0x70,
            SET_TEMP_NOTIFICATION_SETUP = 0x72,
            GET_READER_DATE_AND_TIME = 0x80,
            SET_READER_DATE_AND_TIME = 0x82,
            GET_SNTP_SERVER_CONFIG = 0x90,
            SET_SNTP_SERVER_CONFIG = 0x92,
            GET_READER_NAME = 0xA0,
            SET_READER_NAME = 0xA2,
            GET_READER_TYPE = 0xA4,
            GET_READER_CONFIG = 0xA8,
            GET_NTH_CONNECTION_INFO = 0xAC,
            SET_NTH_CONNECTION_INFO = 0xAE,
            SET_WIFI_CONFIG = 0xB2,
            SET_BLUETOOTH_CONFIG = 0xB4,
            GET_WIFI_CONFIG = 0xB6,
            GET_BLUETOOTH_CONFIG = 0xB8,
            GET_GPS_READINGS = 0xC0,
            SET_GPS_CONFIGURATION = 0xC2,
            GET_GPS_CONFIGURATION = 0xC4,
            GET_IMU_READINGS = 0xC6,
            SET_IMU_CONFIGURATION = 0xC8,
            GET_IMU_CONFIGURATION = 0xCA,
            GET_MODULE_REGISTER_INFO = 0xDC,
            GET_ERROR_LIST = 0xE0,
            CLEAR_ERROR_LIST = 0xE2,
            GET_BOOTLOADER_CONFIG = 0xEA,
            REBOOT_DEVICE = 0xF0,
            depSET_READER_NAME = 0xE4
        }
        #endregion
        #region Constructor and Public Function Definitions

        /// <summary>
        /// Values for the searchMode byte that SetSearchMode sends and GetSearchMode returns.
        /// </summary>
        public const byte SearchModeDual = 0;
        public const byte SearchModeSingle = 1;

        /// <summary>
        /// Chains to the base constructor first, so continuousReadWorker exists before
        /// RunWorkerAsync is called. The handler is stored before the start so that the worker's
        /// entry check finds a callback. A null handler leaves the worker idle.
        /// </summary>
        public RFIDReader(string sIpAddress, ushort iPortNumber, TagReadHandler continuousTagReadHandler)
            : this(sIpAddress, iPortNumber) {
            continuousReadCallback = continuousTagReadHandler;
            if (continuousTagReadHandler != null) {
                continuousReadWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Same as the overload above, but stores a TagReadHandler2, which also receives this
        /// reader.
        /// </summary>
        public RFIDReader(string sIpAddress, ushort iPortNumber, TagReadHandler2 continuousTagReadHandler)
            : this(sIpAddress, iPortNumber) {
            continuousReadCallback2 = continuousTagReadHandler;
            if (continuousTagReadHandler != null) {
                continuousReadWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Starts the worker with a sensor callback. The obj argument is not stored or read.
        /// </summary>
        public RFIDReader(string sIpAddress, ushort iPortNumber, SensorDataReadHandler sensorDataReadHandler, object obj)
            : this(sIpAddress, iPortNumber) {
            readSensorDataCallback = sensorDataReadHandler;
            if (sensorDataReadHandler != null) {
                continuousReadWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Creates the link and the continuous-read worker but starts neither stream. Callers pick
        /// a callback afterwards through the setters or through the chaining constructors.
        /// </summary>
        public RFIDReader(string sIpAddress, ushort iPortNumber) {
            Tag = null;

            client = new RFIDReaderComm(sIpAddress, iPortNumber);
            // Zero means no timeout is saved. ResetReceiveTimeout then falls back to
            // RFIDReaderComm.DEFAULT_RECEIVE_TIMEOUT.
            savedReceiveTimeout = 0;
            continuousReadCallback = null;
            continuousReadCallback2 = null;
            readSensorDataCallback = null;

            continuousReadWorker = new BackgroundWorker();
            continuousReadWorker.WorkerSupportsCancellation = true;
            continuousReadWorker.DoWork += new DoWorkEventHandler(ReadContinuous_DoWork);

            mthdAccessStreamWorker = null;
        }

        /// <summary>
        /// Retargets the existing link. SetIpV4Info also calls this after the reader accepts a new
        /// address.
        /// </summary>
        public void SetIPv4CommLink( string sIPv4Address, ushort portNumber ) {
            client.SetIPv4CommLink(sIPv4Address, portNumber);
        }

        /// <summary>
        /// Makes this handler the only continuous-read callback by clearing the other two.
        /// RunWorkerAsync throws InvalidOperationException on a busy BackgroundWorker, which is why
        /// IsBusy is checked. A running worker reads the callback fields per record, so the new
        /// handler takes effect from the next record. Passing null clears all three callbacks but
        /// does not stop the worker.
        /// </summary>
        public void SetTagReadCallback(TagReadHandler continuousTagReadHandler) {
            continuousReadCallback = continuousTagReadHandler;
            continuousReadCallback2 = null;
            readSensorDataCallback = null;
            if (continuousTagReadHandler != null) {
                if (!continuousReadWorker.IsBusy) {
                    continuousReadWorker.RunWorkerAsync();
                } else {
                    // read thread is already running
                }
            }
        }

        /// <summary>
        /// Same contract as the TagReadHandler overload. Handlers of this type also receive this
        /// reader, and ReadTags_DoWork prefers the plain handler when both are set.
        /// </summary>
        public void SetTagReadCallback(TagReadHandler2 continuousTagReadHandler) {
            continuousReadCallback = null;
            readSensorDataCallback = null;
            continuousReadCallback2 = continuousTagReadHandler;
            if (continuousTagReadHandler != null) {
                if (!continuousReadWorker.IsBusy) {
                    continuousReadWorker.RunWorkerAsync();
                } else {
                    // read thread is already running
                }
            }
        }

        /// <summary>
        /// Installs the sensor handler and clears both tag handlers. ReadContinuous_DoWork picks
        /// tags or sensors only when mre wakes it. A tag session that is already running therefore
        /// keeps going until its DONE record, and its records are dropped because no tag handler is
        /// left.
        /// </summary>
        public void SetSensorReadCallback(SensorDataReadHandler sensorReadHandler) {
            continuousReadCallback = null;
            continuousReadCallback2 = null;
            readSensorDataCallback = sensorReadHandler;
            if (sensorReadHandler != null) {
                if (!continuousReadWorker.IsBusy) {
                    continuousReadWorker.RunWorkerAsync();
                } else {
                    // read thread is already running
                }
            }
        }

        /// <summary>
        /// Called by both the tag and the sensor loops whenever a read returns KEEPALIVE. Setting
        /// this starts no worker.
        /// </summary>
        public void SetTagReadKeepaliveCallback(TagReadKeepaliveHandler tagreadKeepaliveHandler) {
            tagreadKeepaliveCallback = tagreadKeepaliveHandler;
        }

        /// <summary>
        /// Called by both loops whenever a read returns TIMEOUT, inside a lock on the handler. Null
        /// disables the notification.
        /// </summary>
        public void SetTagReadTimeoutCallback(TagReadTimeoutHandler tagreadTimeoutHandler) {
            tagreadTimeoutCallback = tagreadTimeoutHandler;
        }

        /// <summary>
        /// Creates the access-stream worker on the first non-null handler and starts it if it is
        /// idle. Unlike the continuous-read worker, it does not wait on mre. It begins receiving at
        /// once under whatever ReceiveTimeout is then in force, and ReadAccessDataStream switches
        /// that to infinite.
        /// </summary>
        public void SetAccessDataStreamCallback(AccessDataStreamHandler accessDataStreamHandler) {
            mAccessDataStreamCallback = accessDataStreamHandler;
            if (accessDataStreamHandler != null) {
                if (mthdAccessStreamWorker == null) {
                    mthdAccessStreamWorker = new BackgroundWorker();
                    mthdAccessStreamWorker.WorkerSupportsCancellation = true;
                    mthdAccessStreamWorker.DoWork += new DoWorkEventHandler(ReadAccessStream_DoWork);
                }
                if (!mthdAccessStreamWorker.IsBusy) {
                    mthdAccessStreamWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Closes and drops the connection, wakes the read worker if a stream callback is set, and
        /// requests its cancellation. After this, client is null, and members that dereference
        /// client throw until a new reader is made. Exceptions are only written to the console.
        /// </summary>
        public void Shutdown(){
            try {
                if(client != null){
                    client.Shutdown();              // close TCP connection, if open
                    client.Dispose();
                    client = null;
                }
                // Forgets any timeout saved by StartContinuousRead or ReadAccessDataStream, since
                // the link it belonged to is gone.
                savedReceiveTimeout = 0;
                // Cancel before waking the worker, so that the session it wakes into ends at once
                // instead of handing the tag callback empty records from the closed link.
                continuousReadWorker.CancelAsync();
                // Only a set callback can have started the worker, so only then can it be parked
                // in WaitOne and need waking.
                if(continuousReadCallback != null || continuousReadCallback2 != null || readSensorDataCallback != null) {
                    mre.Set();
                }
                // Cleared after the wake, because the woken session checks CancellationPending
                // before it touches the callbacks.
                continuousReadCallback = null;
                continuousReadCallback2 = null;
            } catch (Exception e) {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Returns false rather than throwing once Shutdown has dropped client.
        /// </summary>
        public bool isConnected() {
            return (client != null) ? client.isConnected() : false;
        }

        public void SetIPv6Address( string sIPv6Address ) {
            client.SetIPv6Address( sIPv6Address );
        }

        /// <summary>
        /// Link flag that ReadNextTag, ReadNextSensorItem and ReadNextAccessStreamItem set to true
        /// when they see their end-of-stream reply.
        /// </summary>
        public bool ClearedToSend() {
            return client.clearedToSend;
        }

        public string GetLocalIpAddress() {
            return client.GetLocalIpAddress();
        }

        /// <summary>
        /// Formats the first three reply bytes as a dotted version. For example, bytes 01 02 0A
        /// give "V1.2.10". The reply length and status are not checked, and OK is returned.
        /// </summary>
        public RFIDStatus GetModuleHardwareId( ref string moduleHWId ) {

            // get H/W ID of module
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_MODULE_HW_ID );
            moduleHWId = String.Format( "V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1], responseBuffer[2] );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Same three-byte "V{0}.{1}.{2}" formatting as GetModuleHardwareId, applied to the module
        /// firmware reply.
        /// </summary>
        public RFIDStatus GetModuleFirmwareId( ref string moduleFWId ) {
            // get F/W ID of module
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_MODULE_FW_ID );
            moduleFWId = String.Format( "V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1], responseBuffer[2] );
            return RFIDStatus.OK;
        }

        public RFIDStatus GetModuleReaderId( ref string readerId ) {
            // get reader id from module
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_READER_ID );
            // Big-endian unsigned 32-bit reader id. For example, 00 01 02 03 gives 66051 and
            // 80 00 00 00 gives 2147483648.
            uint id = (((((uint) responseBuffer[0]*256) + responseBuffer[1])*256) + responseBuffer[2])*256 + responseBuffer[3];
            readerId = id.ToString();
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Encodes both powers as hundredths, sent as big-endian 16-bit values. For example, 27.5
        /// becomes 2750 = 0x0ABE, sent as 0A BE. The command goes to the controller's
        /// SET_ANT_POWER_LEVELS with byte 1 fixed at 0x00, and success is reply byte 0 equal to 1.
        /// </summary>
        public RFIDStatus SetModulePowerSetting( double readPower, double writePower ) {
            int iPower = (int) Math.Round( readPower*100.0 );
            int oPower = (int) Math.Round( writePower*100.0 );
            byte[] dataBytes = new byte[ 6 ];
            dataBytes[0] = 0x00; // actual power
            dataBytes[1] = 0x00;
            dataBytes[2] = (byte) (iPower/256);
            dataBytes[3] = (byte) (iPower%256);
            dataBytes[4] = (byte) (oPower/256);
            dataBytes[5] = (byte) (oPower%256);

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_ANT_POWER_LEVELS, dataBytes, 6 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Uses the same hundredths encoding as SetModulePowerSetting, but sends to the module for
        /// one antenna. Before sending, it refuses values that are not whole tenths.
        /// </summary>
        public RFIDStatus SetAntennaPowerSetting( UInt32 antennaId, double readPower, double writePower ) {
            int iPower = (int) Math.Round( readPower*100.0 );
            int oPower = (int) Math.Round( writePower*100.0 );

            // check that power settings are multiples of 0.1 dBm
            if ((Math.Truncate( iPower/10.0 ) != readPower*10.0)) {
                return RFIDStatus.FAILED;
            }

            if ((Math.Truncate( oPower/10.0 ) != writePower*10.0)) {
                return RFIDStatus.FAILED;
            }

            // build command packet data

            byte[] dataBytes = new byte[ 6 ];
            dataBytes[0] = 0x00; // actual power
            // The antenna id is cut to its low byte.
            dataBytes[1] = (byte) antennaId;
            dataBytes[2] = (byte) (iPower/256);
            dataBytes[3] = (byte) (iPower%256);
            dataBytes[4] = (byte) (oPower/256);
            dataBytes[5] = (byte) (oPower%256);

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_ANTENNA_POWER, dataBytes, 6 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Reads the controller's power pair, each a signed 16-bit value in hundredths at bytes 2-3
        /// (read) and 4-5 (write). For example, 0A BE gives 27.5 and FF 9C gives -100, which is
        /// -1.0. The status byte is not checked.
        /// </summary>
        public RFIDStatus GetModulePowerSetting( ref double readPower, ref double writePower ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_ANT_POWER_LEVELS );

            int power = ToSignedInt( responseBuffer[2], responseBuffer[3] );
            readPower = power/100.0;

            power = ToSignedInt( responseBuffer[4], responseBuffer[5] );
            writePower = power/100.0;

            return RFIDStatus.OK;
        }

        /// <summary>
        /// Expects four 5-byte antenna records after a leading byte. Record ii has read power at
        /// bytes 2+5ii..3+5ii and write power at 4+5ii..5+5ii; its first byte is skipped. For
        /// antenna 1 that is bytes 7-8 and 9-10. Both arrays need room for four entries.
        /// </summary>
        public RFIDStatus GetPowerSetting( ref double[] readPower, ref double[] writePower ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_ANTENNA_POWER );

            for (int ii = 0; ii < 4; ii++) {
                int power = ToSignedInt( responseBuffer[2 + ii*5], responseBuffer[3 + ii*5] );
                readPower[ii] = power/100.0;

                power = ToSignedInt( responseBuffer[4 + ii*5], responseBuffer[5 + ii*5] );
                writePower[ii] = power/100.0;
            }
            return RFIDStatus.OK;
        }

        public RFIDStatus GetPowerSetting( out int numberOfAntennas, ref double[] readPower, ref double[] writePower ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_ANTENNA_POWER );
            // The count comes from the reply length: one leading byte plus 5 per antenna. A
            // 21-byte reply gives 4 and an 11-byte reply gives 2. The caller's arrays must be at
            // least that long.
            numberOfAntennas = (responseBufferLength - 1)/5;
            for (int ii = 0; ii < numberOfAntennas; ii++) {
                int power = ToSignedInt( responseBuffer[2 + ii*5], responseBuffer[3 + ii*5] );
                readPower[ii] = power/100.0;

                power = ToSignedInt( responseBuffer[4 + ii*5], responseBuffer[5 + ii*5] );
                writePower[ii] = power/100.0;
            }
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Selects one antenna as a one-hot bit in byte 2. Antenna 2 sends 0x04. An id of 8 or more
        /// shifts the bit out of the byte and sends 0x00.
        /// </summary>
        public RFIDStatus SetActiveAntenna( UInt32 antennaId ) {
            byte[] dataBytes = new byte[ 3 ];
            dataBytes[0] = 0x00;
            dataBytes[1] = 0x00;
            dataBytes[2] = (byte) (1 << (int) antennaId);
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_ACTIVE_ANTENNA, dataBytes, 3 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Inverts the one-hot encoding from reply byte 1. 0x08 gives antenna 3. Zero or several
        /// set bits give 0xFFFFFFFF and FAILED. The status byte is not checked.
        /// </summary>
        public RFIDStatus GetActiveAntenna( ref UInt32 activeAntenna ) {
            RFIDStatus rfidStatus = RFIDStatus.OK;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_ACTIVE_ANTENNA );

            switch (responseBuffer[1]) {
                case 0x01:
                    activeAntenna = 0;
                    break;
                case 0x02:
                    activeAntenna = 1;
                    break;
                case 0x04:
                    activeAntenna = 2;
                    break;
                case 0x08:
                    activeAntenna = 3;
                    break;
                default:
                    activeAntenna = 0xFFFFFFFF;
                    rfidStatus = RFIDStatus.FAILED;
                    break;
            }
            return rfidStatus;
        }

        /// <summary>
        /// Reply byte 0 equal to 1 means protection is on. Any other value reads as off, and OK is
        /// returned in both cases.
        /// </summary>
        public RFIDStatus GetTemperatureProtect( ref bool tempProtectOn ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_TEMP_PROTECT );
            tempProtectOn = (responseBuffer[0] == 1);
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Succeeds only on an exactly 8-byte reply. It copies it into the caller's array, which
        /// must hold at least 8 bytes; on failure the array is left untouched. SetSessionParameter
        /// relies on this copy for its read-modify-write.
        /// </summary>
        public RFIDStatus GetGen2Params( ref byte[] gen2Params ) {
            RFIDStatus result = RFIDStatus.OK;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_GEN2_PARAMS );
            if (responseBufferLength == 8) {
                for (int ii = 0; ii < 8; ii++) {
                    gen2Params[ii] = responseBuffer[ii];
                }
            } else {
                result = RFIDStatus.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Same 8-byte length rule, wrapped in a Gen2Params. The out value is null on failure.
        /// </summary>
        public RFIDStatus GetGen2Params( out Gen2Params Gen2Parameters ) {
            RFIDStatus result = RFIDStatus.OK;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_GEN2_PARAMS );
            if (responseBufferLength == 8) {
                Gen2Parameters = new Gen2Params( responseBuffer );
            } else {
                Gen2Parameters = null;
                result = RFIDStatus.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Success needs exactly one reply byte equal to 1. The same rule is used by most setters
        /// below.
        /// </summary>
        public RFIDStatus SetGen2Params( byte[] gen2Params ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_GEN2_PARAMS, gen2Params, gen2Params.Length );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Serializes through ToBinary and then applies the same one-byte success rule as the raw
        /// overload.
        /// </summary>
        public RFIDStatus SetGen2Params( Gen2Params Gen2Parameters ) {
            byte[] gen2Params = Gen2Parameters.ToBinary();
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_GEN2_PARAMS, gen2Params, gen2Params.Length );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Read-modify-write of the Gen2 block. Session s goes into bits 4-5 of byte 3 and bits 5-7
        /// of byte 0. For example, session 2 ORs 0x20 into byte 3 and 0x40 into byte 0. If the read
        /// fails, nothing is written.
        /// </summary>
        public RFIDStatus SetSessionParameter( byte sessionParam ) {
            if ((sessionParam < 0) || (sessionParam > 3)) {
                return RFIDStatus.FAILED;
            } else {
                byte[] gen2Params = new byte[ 8 ];

                // read the Gen2 parameters
                RFIDStatus result = GetGen2Params( ref gen2Params );
                if (result != RFIDStatus.OK)
                    return result;

                // update the target value
                byte andMask = 0xCF;
                gen2Params[3] &= andMask;
                byte newBits = (byte) (sessionParam << 4);
                gen2Params[3] |= newBits;

                // update the select mask
                andMask = 0x1F;
                gen2Params[0] &= andMask;
                newBits = (byte) (sessionParam << 5);
                gen2Params[0] |= newBits;

                return SetGen2Params( gen2Params );
            }
        }

        /// <summary>
        /// Reply byte 0 is status and byte 1 is the mode. searchMode is assigned even when the
        /// status is a failure.
        /// </summary>
        public RFIDStatus GetSearchMode( out byte searchMode ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_SEARCH_MODE );
            searchMode = responseBuffer[1];
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Sends a fixed 0x01 followed by the mode, for example 01 00 for SearchModeDual.
        /// </summary>
        public RFIDStatus SetSearchMode( byte searchMode ) {
            byte[] searchParams = new byte[ 2 ];
            searchParams[0] = 0x01;
            searchParams[1] = searchMode;

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_SEARCH_MODE, searchParams, searchParams.Length );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Sends two zero bytes and needs a 3-byte reply. The value comes from byte 2 and the
        /// status from byte 0. On any other length, linkParams is left as passed in and FAILED is
        /// returned.
        /// </summary>
        public RFIDStatus GetLinkParams( ref byte linkParams ) {
            RFIDStatus result = RFIDStatus.FAILED;
            byte[] queryData = new byte[ 2 ];
            queryData[0] = 0;
            queryData[1] = 0;

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_LINK_PARAMS, queryData, 2 );
            if (responseBufferLength == 3) {
                linkParams = responseBuffer[2];
                result = (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Sends three bytes: a zero, the save flag (1 to save) and the value. This mirrors the
        /// reply layout read by GetLinkParams.
        /// </summary>
        public RFIDStatus SetLinkParams( byte linkParams, bool save ) {
            byte[] setData = new byte[ 3 ];
            setData[0] = 0;
            setData[1] = (byte) (save ? 0x01 : 0x00);
            setData[2] = linkParams;

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_LINK_PARAMS, setData, setData.Length );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// The out value is created as (0, 0) first so callers get an object even on failure. A
        /// 3-byte reply holds a big-endian phase-one time, for example 01 F4 = 500, then the
        /// phase-two start Q. This reply has no status byte.
        /// </summary>
        public RFIDStatus GetExpressoModeParams( out ExpressoModeParameters expressoParams ) {
            RFIDStatus result = RFIDStatus.FAILED;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_EXPRESSO_MODE_PARAMS );
            expressoParams = new ExpressoModeParameters( 0, 0 );
            if (responseBufferLength == 3) {
                expressoParams.phase1Time = (UInt16) ((responseBuffer[0] << 8) | (responseBuffer[1]));
                expressoParams.phase2StartQ = responseBuffer[2];
                result = RFIDStatus.OK;
            }
            return result;
        }

        /// <summary>
        /// Logs both values to the console, then sends them in the 3-byte layout that
        /// GetExpressoModeParams reads.
        /// </summary>
        public RFIDStatus SetExpressoModeParams( ExpressoModeParameters expressoParams ) {
            byte[] setData = new byte[ 3 ];

            Console.WriteLine( "Phase 1 time: " + expressoParams.phase1Time.ToString() );
            Console.WriteLine( "Phase 2 Start Q: " + expressoParams.phase2StartQ.ToString() );
            setData[0] = (byte) ((expressoParams.phase1Time >> 8) & (0xFF));
            setData[1] = (byte) ((expressoParams.phase1Time) & (0xFF));
            setData[2] = expressoParams.phase2StartQ;

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_EXPRESSO_MODE_PARAMS, setData, setData.Length );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Needs an exactly one-byte reply, where 1 means on. Otherwise drmIsOn stays false and
        /// FAILED is returned.
        /// </summary>
        public RFIDStatus GetDRMState( out bool drmIsOn ) {
            RFIDStatus result = RFIDStatus.FAILED;
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_DRM_STATE );
            drmIsOn = false;
            if (responseLength == 1) {
                drmIsOn = (responseBuffer[0] == 1);
                result = RFIDStatus.OK;
            }
            return result;
        }

        /// <summary>
        /// Sends 1 or 0 and uses the one-byte success rule.
        /// </summary>
        public RFIDStatus SetDRMState( bool newDrmState ) {
            byte[] modData = new byte[ 1 ];
            modData[0] = (byte) (newDrmState ? 1 : 0);

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_DRM_STATE, modData, 1 );
            return ((responseLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Reads register group 7 with the two bytes 16 0B through GetRegisterContents. The
        /// parameters object is built from whatever came back, possibly an empty array, even when
        /// the status is FAILED.
        /// </summary>
        protected RFIDStatus GetSjcSetup( out SJC_Parameters sjcParams ) {
            byte [] registerId = { 0x16, 0x0B };
            byte [] registerContents;

            RFIDStatus rfidStatus = GetRegisterContents( 7, registerId, out registerContents );
            sjcParams = new SJC_Parameters( registerContents );

            return rfidStatus;
        }

        /// <summary>
        /// Writes through the same controller command as the register read, using register id 6.
        /// The payload is 16 0B followed by the packed contents. Success needs the 16-byte reply
        /// that GetRegisterContents requires and a zero at byte 6 of that reply.
        /// </summary>
        protected RFIDStatus SetSjcParameters( SJC_Parameters sjcParams ) {
            byte[] packedContents = sjcParams.GetPackedContents();

            // add register ID to packed content
            byte[] payload = new byte[ packedContents.Length + 2 ];
            Array.Copy( packedContents, 0, payload, 2, packedContents.Length );
            payload[0] = 0x16;
            payload[1] = 0x0B;
            Console.WriteLine( "SetSjcParameters: " + BitConverter.ToString( payload ) );

            byte[] registerContents;
            RFIDStatus rfidStatus = GetRegisterContents( 6, payload, out registerContents );
            if (registerContents[6] != 0) {
                rfidStatus = RFIDStatus.FAILED;
            }

            return rfidStatus;
        }

        /// <summary>
        /// Reports the enabled flag parsed from the register read, even when that read returned
        /// FAILED.
        /// </summary>
        public RFIDStatus GetSjcState( out bool enabled ) {
            SJC_Parameters sjcParams;
            RFIDStatus rfidStatus = GetSjcSetup( out sjcParams );
            enabled = sjcParams.SJC_Enabled;
            return rfidStatus;
        }

        /// <summary>
        /// Read-modify-write. It writes only when the stored flag differs, so asking for the
        /// current state returns OK without sending anything.
        /// </summary>
        public RFIDStatus SetSjcState( bool enabled ) {
            SJC_Parameters sjcParams;

            RFIDStatus rfidStatus = GetSjcSetup( out sjcParams );
            if (rfidStatus != RFIDStatus.OK) {
                return rfidStatus;
            }

            if ((rfidStatus == RFIDStatus.OK) && (sjcParams.SJC_Enabled != enabled)) {
                sjcParams.SJC_Enabled = enabled;
                rfidStatus = SetSjcParameters( sjcParams );
            }

            return rfidStatus;

        }

        /// <summary>
        /// Only a whole reply byte equal to 1 counts as fast TID. The timestamp option set by the
        /// two-argument SetInventoryOptions is not reported.
        /// </summary>
        public RFIDStatus GetInventoryOptions( out bool bUseFastTid ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_INVENTORY_OPTIONS );
            bUseFastTid = (responseBuffer[0] == 1);
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Keeps the older single-option call working by sending timestamps off.
        /// </summary>
        public RFIDStatus SetInventoryOptions( bool bUseFastTid ) {
            return SetInventoryOptions( bUseFastTid, false );
        }

        /// <summary>
        /// Packs the options as bit 0 for fast TID and bit 1 for timestamps. Both on sends 0x03;
        /// only timestamps sends 0x02.
        /// </summary>
        public RFIDStatus SetInventoryOptions( bool bUseFastTid, bool bIncludeTimestamps ) {
            byte[] modData = new byte[ 1 ];
            modData[0] = 0;
            if (bUseFastTid) modData[0] |= 0x01;
            if (bIncludeTimestamps) modData[0] |= 0x02;

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_INVENTORY_OPTIONS, modData, 1 );
            return ((responseLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// The leading 0x01 precedes the region byte. GetRegionCode returns 0xFF for an unknown
        /// name, and this method sends whatever byte it is given without checking it.
        /// </summary>
        public RFIDStatus SetRegionCode( byte regionSetting ) {
            byte[] modData = new byte [] { 0x01, regionSetting };    // bit 1 set = save setting
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_REGION_SETTING, modData, modData.Length );
            return ((responseLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Needs a 2-byte reply: byte 0 is status and byte 1 is the code. Any other length gives
        /// 0x00 and FAILED.
        /// </summary>
        public RFIDStatus GetRegionCode( out byte regionSetting ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_REGION_SETTING );
            if (responseLength == 2) {
                regionSetting = responseBuffer[1];
            } else {
                regionSetting = 0x00;
            }
            return ((responseLength == 2) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Looks up the name for the 2-byte reply's code. An unknown code gets "" from
        /// GetRegionName, so regionName becomes "" and the zeroed length forces FAILED. A wrong
        /// reply length leaves "Unknown".
        /// </summary>
        public RFIDStatus GetRegionSetting( out string regionName ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_REGION_SETTING );
            byte regionCode = 0x00;
            regionName = "Unknown";
            if (responseLength == 2) {
                regionCode = responseBuffer[1];
                regionName = RFIDReader.GetRegionName( regionCode );
                if (regionName == "") {
                    responseLength = 0; // signal failure at bottom
                }
            }
            return ((responseLength == 2) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Byte 0 is status. Bytes 1-2 are signed hundredths of a degree, so 09 C4 = 2500 gives
        /// 25.0 and FF 9C gives -1.0. On a failing status the value is set to -600.0.
        /// </summary>
        public RFIDStatus GetModuleTemperature( ref double moduleTemperature ) {
            RFIDStatus result = RFIDStatus.OK;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_MODULE_TEMP );
            if (responseBuffer[0] == 1) {
                int temp = ToSignedInt( responseBuffer[1], responseBuffer[2] );
                moduleTemperature = temp/100.0;
                result = RFIDStatus.OK;
            } else {
                moduleTemperature = -600.0;
                result = RFIDStatus.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Same layout as the temperature reply, but in tenths: FC 18 = -1000 gives -100.0. A
        /// failing status sets -900.0.
        /// </summary>
        public RFIDStatus GetRSSI( ref double envRSSI ) {
            RFIDStatus result = RFIDStatus.OK;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_ENV_RSSI );
            if (responseBuffer[0] == 1) {
                int rssi = ToSignedInt( responseBuffer[1], responseBuffer[2] );
                envRSSI = rssi/10.0;
                result = RFIDStatus.OK;
            } else {
                envRSSI = -900.0;
                result = RFIDStatus.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Makes antennaNumber the active antenna as a side effect and does not restore the
        /// previous one. It then reads a 16-bit value and maps it to a whole number through
        /// FrequencyTable.
        /// </summary>
        public RFIDStatus GetPortReturnLoss( ref double returnLoss, UInt32 antennaNumber ) {
            RFIDStatus result = RFIDStatus.FAILED;

            UInt16[] FrequencyTable = { 0x0000, 0x0000, 0x0000, 0x0001, 0x0002, 0x0005, 0x0007, 0x0008, 0x0010, 0x0116,
                                        0x011D, 0x0126, 0x0131, 0x013E, 0x024C, 0x0260, 0x0374, 0x048B, 0x05A5, 0x06C3,
                                        0x08E6, 0x09FF, 0x0BFF, 0x0EFF, 0x10FF, 0x14FF, 0x17FF, 0x1CFF, 0x21FF, 0x26FF,
                                        0x2DFF, 0x34FF, 0x3CFF, 0x46FF, 0x50FF, 0x5DFF, 0x6AFF, 0x7AFF, 0x8BFF, 0x9EFF,
                                        0xB4FF, 0xCCFF, 0xE7FF, 0xFFFF };

            result = SetActiveAntenna( antennaNumber );
            if (result != RFIDStatus.OK) {
                return result;
            }

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_PORT_RETURN_LOSS );
            // Stays -999.9 unless reply byte 0 is 1.
            returnLoss = -999.9;
            if (responseBuffer[0] == 1) {
                result = RFIDStatus.OK;
                UInt16 rloss = (UInt16) ((responseBuffer[1] << 8) | (responseBuffer[2]));
                // 0xFFFF is past the last bin and maps straight to 18.0.
                if ( rloss == 0xFFFF) {
                    returnLoss = 18.0;
                } else {
                    // Finds ii with table[ii] <= value < table[ii+1] and returns -25+ii. 0x0120
                    // lies between table[10] and table[11], giving -15. Zero skips the two empty
                    // bins and lands at ii=2, giving -23. 0xFFFE lands at ii=42, giving 17.
                    for (int ii = 0; ii < FrequencyTable.Length-1; ii++) {
                        if (FrequencyTable[ii] <= rloss && rloss < FrequencyTable[ii+1]) {
                            returnLoss = -25 + ii;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same antenna selection and status handling as GetPortReturnLoss, but the raw 16-bit
        /// value is divided by 100. For example, 06 40 = 1600 gives 16.0.
        /// </summary>
        public RFIDStatus GetMTIPortReturnLoss( ref double returnLoss, UInt32 antennaNumber ) {
            RFIDStatus result = RFIDStatus.FAILED;

            UInt16[] FrequencyTable = { 0x0000, 0x0000, 0x0000, 0x0001, 0x0002, 0x0005, 0x0007, 0x0008, 0x0010, 0x0116,
                                        0x011D, 0x0126, 0x0131, 0x013E, 0x024C, 0x0260, 0x0374, 0x048B, 0x05A5, 0x06C3,
                                        0x08E6, 0x09FF, 0x0BFF, 0x0EFF, 0x10FF, 0x14FF, 0x17FF, 0x1CFF, 0x21FF, 0x26FF,
                                        0x2DFF, 0x34FF, 0x3CFF, 0x46FF, 0x50FF, 0x5DFF, 0x6AFF, 0x7AFF, 0x8BFF, 0x9EFF,
                                        0xB4FF, 0xCCFF, 0xE7FF, 0xFFFF };

            result = SetActiveAntenna( antennaNumber );
            if (result != RFIDStatus.OK) {
                return result;
            }

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_PORT_RETURN_LOSS );
            returnLoss = -999.9;
            if (responseBuffer[0] == 1) {
                result = RFIDStatus.OK;
                UInt16 rloss = (UInt16) ((responseBuffer[1] << 8) | (responseBuffer[2]));
                returnLoss = rloss/100.0;
            }

            return result;
        }

        /// <summary>
        /// For MTYPE_01 it first asks the controller for its type string. Only types containing
        /// S33111 or S32000 stay on the M701 path, which probes each port's return loss. All other
        /// types use the controller's antenna bitmap, and AntennaCount is then the bitmap's length.
        /// </summary>
        public RFIDStatus GetConnectedAntennas( out int AntennaCount, out bool[] AntennaIsConnected, MODULE_TYPE modType = MODULE_TYPE.MTYPE_01 ) {
            RFIDStatus rfidStatus = RFIDStatus.OK;

            AntennaIsConnected = new bool[ 0 ];

            // if module type is MTYPE_01, check if M701 or MTI
            if (modType == MODULE_TYPE.MTYPE_01) {
                string readerType = "";
                // This status is overwritten by the lookup below, so a failed type query only
                // changes which path is taken.
                rfidStatus = GetReaderType( out readerType );
                // if not an M701, assume MTI
                if ((!readerType.Contains( "S33111" )) && (!readerType.Contains( "S32000" ))) {
                    modType = MODULE_TYPE.MTYPE_02;
                }
            }

            if (modType == MODULE_TYPE.MTYPE_01) {
                rfidStatus = GetM701ConnectedAntennas( out AntennaCount, out AntennaIsConnected );
            } else {
                rfidStatus = GetMtiConnectedAntennas( out AntennaIsConnected );
                AntennaCount = AntennaIsConnected.Length;
            }
            return rfidStatus;
        }

        /// <summary>
        /// Takes the antenna count from GetReaderConfiguration. It then probes ports 0 upward,
        /// marking a port connected when its return loss is below 17.0, so the 17 and 18 bins count
        /// as open. The loop stops at the first failed probe, leaving later entries false. The last
        /// probed antenna remains active.
        /// </summary>
        public RFIDStatus GetM701ConnectedAntennas( out int AntennaCount, out bool[] AntennaIsConnected ) {
            RFIDStatus rfidStatus = RFIDStatus.FAILED;

            ReaderConfig readerConfig = null;
            rfidStatus = GetReaderConfiguration( out readerConfig );
            if (rfidStatus == RFIDStatus.OK) {
                AntennaCount = readerConfig.numberOfAntennas;
                AntennaIsConnected = new bool[ AntennaCount ];

                for (int ii = 0; ii < AntennaCount && rfidStatus == RFIDStatus.OK; ii++) {
                    double rLoss = -999.0;
                    rfidStatus = GetPortReturnLoss( ref rLoss, (UInt32) ii );
                    if (rfidStatus == RFIDStatus.OK) {
                        AntennaIsConnected[ii] = (rLoss < 17.0);
                    }
                }
            } else {
                AntennaCount = 0;
                AntennaIsConnected = new bool[ AntennaCount ];
            }

            return rfidStatus;
        }

        /// <summary>
        /// Reply byte 1 is the antenna count and byte 2 is a bitmap where bit ii is antenna ii. A
        /// count of 4 with bitmap 0x05 marks antennas 0 and 2. Counts above 8 read the missing bits
        /// as zero.
        /// </summary>
        public RFIDStatus GetMtiConnectedAntennas( out bool[] antennaIsConnected ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_CONNECTED_ANTENNAS );
            antennaIsConnected = new bool[ responseBuffer[1] ];
            for (int ii = 0; ii < antennaIsConnected.Length; ii++)
                antennaIsConnected[ii] = (((responseBuffer[2] >> ii) & 0x01) == 0x01);
            return responseBuffer[0] == 1 ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Same three-byte "V{0}.{1}.{2}" format as the module ids, but asked of the controller.
        /// </summary>
        public RFIDStatus GetHardwareId( ref string hardwareId ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_HARDWARE_ID );
            hardwareId = String.Format( "V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1], responseBuffer[2] );
            return RFIDStatus.OK;
        }

        public RFIDStatus GetFirmwareId( ref string firmwareId ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_FIRMWARE_ID );
            firmwareId = String.Format( "V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1], responseBuffer[2] );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Decodes the whole reply as UTF-8, with no status byte.
        /// </summary>
        public RFIDStatus GetFirmwareBuild( out string firmwareBuild ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_FIRMWARE_BUILD );
            firmwareBuild = Encoding.UTF8.GetString( responseBuffer, 0, responseBufferLength );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Counts every zero byte in the reply and drops that many bytes from its end. "AB12"
        /// followed by two zeros is 6 bytes with 2 zeros, which yields "AB12". A zero inside the
        /// text would shorten the result by one more byte from the tail.
        /// </summary>
        public RFIDStatus GetSerialNumber( ref string SerialNumber ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_SERIAL_NUMBER );
            int nullCount = 0;
            for (int ii = 0; ii < responseLength; ii++) {
                if (responseBuffer[ii] == 0)
                    nullCount++;
            }
            SerialNumber = Encoding.UTF8.GetString( responseBuffer, 0, responseLength - nullCount );
            return RFIDStatus.OK;
        }

        public RFIDStatus SetReaderName( string readerName ) {
            // The limit is on UTF-16 characters, not on the UTF-8 byte count actually sent.
            if (readerName.Length > 31) {
                return RFIDStatus.FAILED;
            }

            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes( readerName );
            bool fAttempt2 = false;
            // If the reader rejects the current command code with BadCommandException, the same
            // bytes are resent under depSET_READER_NAME. Any other exception propagates.
            try {
                client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_READER_NAME, nameBytes, nameBytes.Length );
            } catch (RFID.ReaderComm.BadCommandException) {
                fAttempt2 = true;
            }

            if (fAttempt2) {
                client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.depSET_READER_NAME, nameBytes, nameBytes.Length );
            }
            // Reads the status of whichever of the two sends ran last.
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Decodes the whole reply as UTF-8 without a status byte.
        /// </summary>
        public RFIDStatus GetReaderName( out string readerName ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_READER_NAME );
            readerName = Encoding.UTF8.GetString( responseBuffer, 0, responseLength );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Decodes the whole reply as UTF-8. GetConnectedAntennas searches this text for type
        /// markers.
        /// </summary>
        public RFIDStatus GetReaderType( out string readerType ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_READER_TYPE );
            readerType = Encoding.UTF8.GetString( responseBuffer, 0, responseLength );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// The string is sent as raw UTF-8 with no format check here, and success needs a one-byte
        /// reply of 1.
        /// </summary>
        public RFIDStatus SetReaderDateAndTime( string readerDateAndTime ) {
            byte[] dateBytes = System.Text.Encoding.UTF8.GetBytes( readerDateAndTime );
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_READER_DATE_AND_TIME, dateBytes, dateBytes.Length );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Decodes the whole reply as text, in the same form SetReaderDateAndTime sends.
        /// </summary>
        public RFIDStatus GetReaderDateAndTime( out string ReaderDateAndTime ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_READER_DATE_AND_TIME );
            ReaderDateAndTime = Encoding.UTF8.GetString( responseBuffer, 0, responseLength );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Maps the configuration byte to fixed counts. For example, 5 gives 4 antennas, 3 Ethernet
        /// ports, 4 inputs, 4 outputs and a DC input. readerConfig is created before the switch, so
        /// on FAILED the caller still gets an object with default fields.
        /// </summary>
        public RFIDStatus GetReaderConfiguration( out ReaderConfig readerConfig ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_READER_CONFIG );
            readerConfig = new ReaderConfig();
            switch ((ReaderConfigurations) responseBuffer[0]) {
                case ReaderConfigurations.HW_CONFIG_SA_PLUS:
                    readerConfig.numberOfAntennas = 4;
                    readerConfig.numberOfEthernetPorts = 4;
                    readerConfig.numberOfGPIs = 4;
                    readerConfig.numberOfGPOs = 4;
                    readerConfig.hasDCInput = true;
                    break;
                case ReaderConfigurations.HW_CONFIG_SA:
                    readerConfig.numberOfAntennas = 1;
                    readerConfig.numberOfEthernetPorts = 2;
                    readerConfig.numberOfGPIs = 0;
                    readerConfig.numberOfGPOs = 0;
                    readerConfig.hasDCInput = false;
                    break;
                case ReaderConfigurations.HW_CONFIG_SA_ONE:
                    readerConfig.numberOfAntennas = 1;
                    readerConfig.numberOfEthernetPorts = 1;
                    readerConfig.numberOfGPIs = 0;
                    readerConfig.numberOfGPOs = 0;
                    readerConfig.hasDCInput = false;
                    break;
                case ReaderConfigurations.HW_CONFIG_SA_ONE_PRO: // ONE PRO
                    readerConfig.numberOfAntennas = 4;
                    readerConfig.numberOfEthernetPorts = 1;
                    readerConfig.numberOfGPIs = 4;
                    readerConfig.numberOfGPOs = 4;
                    readerConfig.hasDCInput = false;
                    break;
                case ReaderConfigurations.HW_CONFIG_SA_PRO:
                    readerConfig.numberOfAntennas = 4;
                    readerConfig.numberOfEthernetPorts = 3;
                    readerConfig.numberOfGPIs = 4;
                    readerConfig.numberOfGPOs = 4;
                    readerConfig.hasDCInput = true;
                    break;
                case ReaderConfigurations.HW_CONFIG_SA_ENTERPRISE:
                    readerConfig.numberOfAntennas = 4;
                    readerConfig.numberOfEthernetPorts = 4;
                    readerConfig.numberOfGPIs = 4;
                    readerConfig.numberOfGPOs = 4;
                    readerConfig.hasDCInput = false;
                    break;
                case ReaderConfigurations.HW_CONFIG_SA_EXTREME:
                    readerConfig.numberOfAntennas = 4;
                    readerConfig.numberOfEthernetPorts = 1;
                    readerConfig.numberOfGPIs = 2;
                    readerConfig.numberOfGPOs = 2;
                    readerConfig.hasDCInput = true;
                    break;
                default:
                    return RFIDStatus.FAILED;
            }
            return RFIDStatus.OK;
        }

        /// <summary>
        /// The reply length decides which fields are filled. 16 bytes give the four addresses, 17
        /// add the DHCP flag, and exactly 19 add the big-endian port at bytes 17-18; an 18-byte
        /// reply leaves the port as passed in. A shorter reply zeroes all four arrays (each needs 4
        /// elements) and DHCP, yet still returns OK.
        /// </summary>
        public RFIDStatus GetIpV4Info( ref bool usingDHCP, ref byte[] IPv4Address, ref byte[] ipv4Netmask, ref byte[] ipv4Gateway, ref byte[] ipv4DNSServer, ref UInt16 sensorPort ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_IPV4_CONFIG );

            if (responseLength >= 16) {
                for (int ii = 0; ii < 4; ii++) {
                    IPv4Address[ii] = responseBuffer[ii + 0];
                    ipv4Netmask[ii] = responseBuffer[ii + 4];
                    ipv4Gateway[ii] = responseBuffer[ii + 8];
                    ipv4DNSServer[ii] = responseBuffer[ii + 12];
                }
                if (responseLength >= 17) {
                    usingDHCP = (responseBuffer[16] == 1);
                }
                if (responseLength == 19) {
                    sensorPort = (UInt16) ((responseBuffer[17] << 8) | responseBuffer[18]);
                }
            } else {
                for (int ii = 0; ii < 4; ii++) {
                    IPv4Address[ii] = 0;
                    ipv4Netmask[ii] = 0;
                    ipv4Gateway[ii] = 0;
                    ipv4DNSServer[ii] = 0;
                }
                usingDHCP = false;
            }
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Builds the 19-byte layout that GetIpV4Info reads. IPAddress.Parse throws FormatException
        /// on bad text. A port of 50007 = 0xC357 goes out as C3 57.
        /// </summary>
        public RFIDStatus SetIpV4Info( bool useDHCP, string ipAddress, string netmask, string gateway, string dnsServer, UInt16 sensorPort ) {
            byte[] dataBytes = new byte[ 4 * 4 + 3 ];
            IPAddress ipA = IPAddress.Parse( ipAddress );
            byte[] byteIP = ipA.GetAddressBytes();
            IPAddress netmaskA = IPAddress.Parse( netmask );
            byte[] byteNetmask = netmaskA.GetAddressBytes();
            IPAddress IpGateway = IPAddress.Parse( gateway );
            byte[] byteGateway = IpGateway.GetAddressBytes();
            IPAddress dnsA = IPAddress.Parse( dnsServer );
            byte[] byteDNS = dnsA.GetAddressBytes();
            for (int ii = 0; ii < 4; ii++) {
                dataBytes[ii + 0] = byteIP[ii];
                dataBytes[ii + 4] = byteNetmask[ii];
                dataBytes[ii + 8] = byteGateway[ii];
                dataBytes[ii + 12] = byteDNS[ii];
            }
            dataBytes[0x10] = (byte) (useDHCP ? 1 : 0);
            dataBytes[0x11] = (byte) ((sensorPort >> 8) & 0xFF);
            dataBytes[0x12] = (byte) ((sensorPort) & 0xFF);

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_IPV4_CONFIG, dataBytes, 19 );
            // On success the old link is shut and pointed at the new address and port. The reply
            // has already been read by then.
            if ((responseLength > 0) && (responseBuffer[0] == 1)) {
                client.Shutdown();
                SetIPv4CommLink( ipAddress, sensorPort );
                return RFIDStatus.OK;
            } else
                return RFIDStatus.FAILED;
        }

        /// <summary>
        /// A reply of at least 12 bytes gives the address (bytes 0-3), then port (4-7) and interval
        /// (8-11) as 32-bit big-endian values. The count is read only from an exactly 16-byte
        /// reply. A shorter reply yields zeros, a count of 0xFFFFFFFF and FAILED.
        /// </summary>
        public RFIDStatus GetHeartbeatConfig( ref byte[] IPv4Address, ref UInt32 portNumber, ref UInt32 interval, ref UInt32 count ) {
            RFIDStatus result = RFIDStatus.OK;

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_HEARTBEAT_CONFIG );

            if (responseLength >= 12) {
                for (int ii = 0; ii < 4; ii++) {
                    IPv4Address[ii] = responseBuffer[ii + 0];
                }
                portNumber = ToUnsignedInt( responseBuffer, 4 );
                interval = ToUnsignedInt( responseBuffer, 8 );
                if (responseLength == 16)
                    count = ToUnsignedInt( responseBuffer, 12 );
            } else {
                for (int ii = 0; ii < 4; ii++) {
                    IPv4Address[ii] = 0;
                    portNumber = 0;
                    interval = 0;
                    count = 0xFFFFFFFF;
                    result = RFIDStatus.FAILED;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the 16-byte layout that GetHeartbeatConfig reads. The 16-bit port is spread over
        /// four bytes, so 0x1F90 goes out as 00 00 1F 90.
        /// </summary>
        public RFIDStatus SetHeartbeatConfig( byte[] IPv4Address, UInt16 portNumber, UInt32 interval, UInt32 hbCount ) {
            byte[] data = new byte[ 16 ];
            for (int ii = 0; ii < 4; ii++) {
                data[ii + 0] = IPv4Address[ii];
                data[ii + 4] = (byte) ((portNumber >> ((3 - ii) * 8)) & 0xFF);
                data[ii + 8] = (byte) ((interval >> ((3 - ii) * 8)) & 0xFF);
                data[ii + 12] = (byte) ((hbCount >> ((3 - ii) * 8)) & 0xFF);
            }
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_HEARTBEAT_CONFIG, data, 16 );
            return ((responseLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Byte 0 is the enabled flag and the rest is the server name. An empty reply makes
        /// GetString's count -1, which throws ArgumentOutOfRangeException.
        /// </summary>
        public RFIDStatus GetSntpConfig( out bool Enabled, out string SntpServerName ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_SNTP_SERVER_CONFIG );

            Enabled = (responseBuffer[0] == 1);
            SntpServerName = Encoding.UTF8.GetString( responseBuffer, 1, responseLength - 1 );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// The request is the enabled flag followed by the server name's UTF-8 bytes.
        /// </summary>
        public RFIDStatus SetSntpConfig( bool Enabled, string SntpServerName ) {
            byte[] url = System.Text.Encoding.UTF8.GetBytes( SntpServerName );
            int dataLength = url.Length + 1;
            byte[] data = new byte[ dataLength ];
            data[0] = (byte) (Enabled ? 1 : 0);
            // An empty name sends just the flag byte.
            if (SntpServerName.Length > 0) {
                Array.Copy( url, 0, data, 1, url.Length );
            }

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_SNTP_SERVER_CONFIG, data, dataLength );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Byte 0 equal to 1 means active. The status is not checked.
        /// </summary>
        public RFIDStatus GetLocatorSignalStatus( ref bool LocatorSignalActive ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_DEVICE_LOCATOR_STATE );
            LocatorSignalActive = ((responseBuffer[0] == 1) ? true : false);
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Sends 1 or 0 and returns OK without looking at the reply.
        /// </summary>
        public RFIDStatus SetLocatorSignalStatus( bool newSignalStatus ) {
            byte[] modData = new byte[ 1 ];
            modData[0] = (byte) (newSignalStatus ? 1 : 0);

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_DEVICE_LOCATOR_STATE, modData, 1 );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Needs exactly 8 bytes: two big-endian intervals, then two thresholds as unsigned
        /// hundredths. 13 88 = 5000 gives 50.0. Any other length zeroes all four values and returns
        /// FAILED.
        /// </summary>
        public RFIDStatus GetTempNotificationSetup( ref UInt16 notificationInterval, ref UInt16 alertInterval, ref double warningThreshold, ref double alertThreshold ) {
            RFIDStatus result = RFIDStatus.OK;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_TEMP_NOTIFICATION_SETUP );
            if (responseBufferLength == 8) {
                notificationInterval = (UInt16) ((responseBuffer[0] << 8) | (responseBuffer[1]));
                alertInterval = (UInt16) ((responseBuffer[2] << 8) | (responseBuffer[3]));
                warningThreshold = ((responseBuffer[4] << 8) | (responseBuffer[5]))/100.0;
                alertThreshold = ((responseBuffer[6] << 8) | (responseBuffer[7]))/100.0;
            } else {
                notificationInterval = 0;
                alertInterval = 0;
                warningThreshold = 0.0;
                alertThreshold = 0.0;
                result = RFIDStatus.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Inverse of GetTempNotificationSetup. A threshold of 50.0 rounds to 5000 and goes out as
        /// 13 88. The unsigned format cannot carry a negative threshold.
        /// </summary>
        public RFIDStatus SetTempNotificationSetup( UInt16 notificationInterval, UInt16 alertInterval, double warningThreshold, double alertThreshold ) {
            int dataCount = 0;
            byte[] data = new byte[ 8 ];
            data[dataCount++] = (byte) ((notificationInterval >> 8) & 0xFF);
            data[dataCount++] = (byte) (notificationInterval & 0xFF);
            data[dataCount++] = (byte) ((alertInterval >> 8) & 0xFF);
            data[dataCount++] = (byte) (alertInterval & 0xFF);
            UInt16 threshold = (UInt16) Math.Round( (warningThreshold)*100.0 );
            data[dataCount++] = (byte) ((threshold >> 8) & 0xFF);
            data[dataCount++] = (byte) (threshold & 0xFF);
            threshold = (UInt16) Math.Round( (alertThreshold)*100.0 );
            data[dataCount++] = (byte) ((threshold >> 8) & 0xFF);
            data[dataCount++] = (byte) (threshold & 0xFF);

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_TEMP_NOTIFICATION_SETUP, data, 8 );
            return ((responseLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Success needs a one-byte reply of 1.
        /// </summary>
        public RFIDStatus SaveCurrentConfiguration() {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SAVE_CURRENT_CONFIG );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Closes the link once the reader accepts the restore, so further commands need the link
        /// reopened.
        /// </summary>
        public RFIDStatus RestoreSavedConfiguration() {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.RESTORE_SAVED_CONFIG );
            if ((responseBufferLength > 0) && (responseBuffer[0] == 1)) {
                client.Shutdown();
                return RFIDStatus.OK;
            } else
                return RFIDStatus.FAILED;
        }

        /// <summary>
        /// Only 0 and 1 are accepted, sent as one byte. Other values return FAILED without sending.
        /// As with restore, the link is shut after a successful reply.
        /// </summary>
        public RFIDStatus ResetToDefaultConfiguration( int WhatToKeep = 0 ) {
            if ((WhatToKeep != 0) && (WhatToKeep != 1)) {
                return RFIDStatus.FAILED;
            }
            byte[] dataBytes = new byte[ 1 ];
            dataBytes[0] = (byte) WhatToKeep;
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.RESET_TO_DEFAULT_CONFIG, dataBytes, 1 );
            if ((responseBufferLength > 0) && (responseBuffer[0] == 1)) {
                client.Shutdown();
                return RFIDStatus.OK;
            } else
                return RFIDStatus.FAILED;
        }

        /// <summary>
        /// Drops the version numbers from the three-value overload.
        /// </summary>
        public RFIDStatus GetBootloaderInfo( ref UInt16 bootloaderPort ) {
            bootloaderPort = 0;
            int versionMajor;
            int versionMinor;
            return GetBootloaderInfo( out bootloaderPort, out versionMajor, out versionMinor );
        }

        /// <summary>
        /// A reply of at least 2 bytes gives the big-endian port. An exactly 4-byte reply adds the
        /// major and minor version; otherwise they stay 0. Shorter replies give port 0 and FAILED.
        /// </summary>
        public RFIDStatus GetBootloaderInfo( out UInt16 bootloaderPort, out int versionMajor, out int versionMinor ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_BOOTLOADER_CONFIG );

            versionMajor = 0;
            versionMinor = 0;
            if (responseLength >= 2) {
                bootloaderPort = (UInt16) ((responseBuffer[0] << 8) | responseBuffer[1]);
                if (responseLength == 4) {
                    versionMajor = responseBuffer[2];
                    versionMinor = responseBuffer[3];
                }
            } else {
                bootloaderPort = 0;
                return RFIDStatus.FAILED;
            }
            return RFIDStatus.OK;
        }

        /// <summary>
        /// The reboot is sent without waiting for a reply, then the link is shut, so the caller
        /// must reconnect after the device restarts.
        /// </summary>
        public RFIDStatus Reboot() {
            client.SendMessageNoReply( ReaderSubsystem.RFID_Controller, (byte) SensorCommands.REBOOT_DEVICE );
            client.Shutdown();
            return RFIDStatus.OK;
        }

        //
        // GetGPIOSetup
        //
        // Returns GPO and GPI setup information in the form of a byte.
        //
        public RFIDStatus GetGPIOSetup( ref byte gpioSetup ) {
            byte[] dataBytes = new byte[ 1 ];
            dataBytes[0] = 0xFF;                // all bits active

            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_GPIO, dataBytes, 1 );
            // Byte 0 is status and byte 1 is skipped; the setup byte is byte 2.
            gpioSetup = responseBuffer[2];
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// A fixed 0x0F precedes the new output byte. No reply is read, so OK means only that the
        /// message was handed to the link.
        /// </summary>
        public RFIDStatus SetGeneralPurposeOutputs( byte newGPOs ) {
            byte[] modData = new byte[ 2 ];
            modData[0] = 0x0F;
            modData[1] = newGPOs;

            client.SendMessageNoReply( ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_GPIO, modData, 2 );
            return RFIDStatus.OK;

        }

        /// <summary>
        /// Reply byte 0 is the current state and byte 1 the startup state, each 1 for on. The
        /// status is not checked.
        /// </summary>
        public RFIDStatus Get24VStatus( ref bool b24VState, ref bool b24VStateOnStartup ) {
            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_24V_OUTPUT_STATE );
            b24VState = (responseBuffer[0] == 1) ? true : false;
            b24VStateOnStartup = (responseBuffer[1] == 1) ? true : false;
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Sends the two flags in the same order Get24VStatus reads them.
        /// </summary>
        public RFIDStatus Set24VStatus( bool b24VActive, bool b24VActiveOnStartup ) {
            byte[] dataBytes = new byte[ 2 ];
            dataBytes[0] = (byte) (b24VActive ? 1 : 0);            // actual state of 24V enable
            dataBytes[1] = (byte) (b24VActiveOnStartup ? 1 : 0);   // default state of 24V enable

            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_24V_OUTPUT_STATE, dataBytes, 2 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }
        /// <summary>
        /// Needs exactly a 2-byte reply. Otherwise both outputs fall back to 0x01 and FAILED is
        /// returned.
        /// </summary>
        public RFIDStatus GetSelectParameters( out byte inventoryMode, out byte preSelectCount ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_SELECT_PARAMETERS );

            RFIDStatus responseCode = ((responseBufferLength == 2) ? RFIDStatus.OK : RFIDStatus.FAILED);
            if (responseBufferLength == 2) {
                inventoryMode = responseBuffer[0];
                preSelectCount = responseBuffer[1];
            } else {
                inventoryMode = 0x01;
                preSelectCount = 0x01;
            }
            return responseCode;
        }

        /// <summary>
        /// Uses the same two-byte layout as the reply read by GetSelectParameters, with the
        /// one-byte success rule.
        /// </summary>
        public RFIDStatus SetSelectParameters( byte inventoryMode, byte preSelectCount ) {
            byte[] dataBytes = new byte[ 2 ];
            dataBytes[0] = inventoryMode;
            dataBytes[1] = preSelectCount;

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_SELECT_PARAMETERS, dataBytes, 2 );
            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;

        }
        /// <summary>
        /// Sends the same command as GetEpicStatus but accepts only a one-byte reply. For a given
        /// reply, at most one of the two methods succeeds, since GetEpicStatus needs 20 bytes.
        /// </summary>
        public RFIDStatus GetAFECMode( out byte afecMode ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_EPIC_STATUS );
            afecMode = 0x00;
            RFIDStatus responseCode = (responseBufferLength == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
            if (responseBufferLength == 1)
                afecMode = responseBuffer[0];
            return responseCode;
        }

        /// <summary>
        /// Expects a 20-byte reply: byte 0 mode, byte 1 enabled, byte 2 key loaded, bytes 4-11
        /// customer id text and bytes 13-18 codec id text. Bytes 3, 12 and 19 are not read. Any
        /// other length leaves the defaults and returns FAILED.
        /// </summary>
        public RFIDStatus GetEpicStatus( out byte epicMode, out bool epicEnabled, out bool customerKeyLoaded, out string customerId, out string codecId ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_EPIC_STATUS );

            epicMode = 0x00;
            epicEnabled = false;
            customerKeyLoaded = false;
            customerId = "";
            codecId = "";
            RFIDStatus responseCode = (responseBufferLength == 20) ? RFIDStatus.OK : RFIDStatus.FAILED;
            if (responseCode == RFIDStatus.OK) {
                epicMode = responseBuffer[0];
                epicEnabled = (1 == responseBuffer[1]);
                customerKeyLoaded = (1 == responseBuffer[2]);
                customerId = Encoding.UTF8.GetString( responseBuffer, 4, 8 );
                codecId = Encoding.UTF8.GetString( responseBuffer, 13, 6 );
            }

            return responseCode;
        }

        /// <summary>
        /// Sends one mode byte with SET_AFEC_MODE. SetEpicMode uses the same command with a second
        /// byte.
        /// </summary>
        public RFIDStatus SetAFECMode( byte afecMode ) {
            byte[] dataBytes = new byte[ 1 ];
            dataBytes[0] = afecMode;

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_AFEC_MODE, dataBytes, 1 );

            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Sends the mode and an enable flag (1 or 0) under SET_AFEC_MODE.
        /// </summary>
        public RFIDStatus SetEpicMode( byte epicMode, bool enableEpicDecoding ) {
            byte[] dataBytes = new byte[ 2 ];
            dataBytes[0] = epicMode;
            dataBytes[1] = (byte) (enableEpicDecoding ? 0x01 : 0x00);

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_AFEC_MODE, dataBytes, 2 );

            return ((responseBufferLength == 1) && (responseBuffer[0] == 1)) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        public RFIDStatus SetCustomerKey( string CustomerKeyFile ) {
            // Converts CRLF line endings to LF before the UTF-8 encoding, so the same key text
            // gives the same bytes from either line-ending style.
            string cleanKeyFile = CustomerKeyFile.Replace( "\r\n", "\n" );
            byte[] customerKey = Encoding.UTF8.GetBytes( cleanKeyFile );
            byte[] dataBytes = new byte[ customerKey.Length ];
            Array.Copy( customerKey, 0, dataBytes, 0, customerKey.Length );

            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_CUSTOMER_KEY, dataBytes, dataBytes.Length );

            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Two big-endian 16-bit values at bytes 0-1 and 2-3. There is no status check.
        /// </summary>
        public RFIDStatus GetReadGapTimes( ref UInt16 readTime, ref UInt16 gapTime ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_ANT_READ_GAP_TIMES );
            readTime = (UInt16) ((responseBuffer[0] << 8) | (responseBuffer[1]));
            gapTime = (UInt16) ((responseBuffer[2] << 8) | (responseBuffer[3]));
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Same four-byte layout as the reply read by GetReadGapTimes. The result is taken from
        /// reply byte 0.
        /// </summary>
        public RFIDStatus SetReadGapTimes( UInt16 readTime, UInt16 gapTime ) {
            byte[] dataBytes = new byte[ 4 ];
            dataBytes[0] = (byte) (readTime >> 8);
            dataBytes[1] = (byte) (readTime & 0xFF);
            dataBytes[2] = (byte) (gapTime >> 8);
            dataBytes[3] = (byte) (gapTime & 0xFF);

            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_ANT_READ_GAP_TIMES, dataBytes, 4 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Byte 0 is the reported length. The copy takes antennaSequence.Length bytes starting at
        /// byte 1, whatever that length says, so the caller sizes the array.
        /// </summary>
        public RFIDStatus GetReadSequence( ref byte[] antennaSequence, ref byte sequenceLength ) {
            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_ANT_READ_SEQUENCE );

            sequenceLength = responseBuffer[0];
            for (int ii = 0; ii < antennaSequence.Length; ii++) {
                antennaSequence[ii] = responseBuffer[ii + 1];
            }
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Sends a fixed 17-byte record. A sequence of 3 antennas {0,1,2} goes out as 03 00 01 02
        /// followed by 13 zeros. Lengths above 16 return FAILED without sending.
        /// </summary>
        public RFIDStatus SetReadSequence( byte[] antennaSequence, byte sequenceLength ) {
            byte[] dataBytes = new byte[ 17 ];
            if (sequenceLength > 16)
                return RFIDStatus.FAILED;

            dataBytes[0] = sequenceLength;
            for (int ii = 0; ii < 16; ii++) {
                if (ii < sequenceLength) {
                    dataBytes[ii + 1] = antennaSequence[ii];
                } else {
                    dataBytes[ii + 1] = 0x00;
                }
            }

            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_ANT_READ_SEQUENCE, dataBytes, 17 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Wraps the field-by-field overload into a TagFilter, with null when that call does not
        /// return OK.
        /// </summary>
        public RFIDStatus GetInventoryFilter( out TagFilter tagFilter ) {
            byte memoryBankId;
            UInt16 offsetFromStartOfMemoryBankInBits, lengthOfFilterInBits;
            byte[] dataBits;

            RFIDStatus responseCode = GetInventoryFilter( out memoryBankId, out offsetFromStartOfMemoryBankInBits, out lengthOfFilterInBits, out dataBits );
            if (responseCode == RFIDStatus.OK) {
                tagFilter = new TagFilter();
                tagFilter.memoryBankId = memoryBankId;
                tagFilter.offsetFromStartOfMemoryBankInBits = offsetFromStartOfMemoryBankInBits;
                tagFilter.lengthOfFilterInBits = lengthOfFilterInBits;
                tagFilter.dataBits = dataBits;
            } else {
                tagFilter = null;
            }
            return responseCode;
        }

        /// <summary>
        /// Reply layout: bank at byte 0, bit offset at 1-2, bit length at 3-4, then the filter bits
        /// rounded up to whole bytes from byte 5. A 20-bit filter reads (20+7)/8 = 3 data bytes.
        /// </summary>
        public RFIDStatus GetInventoryFilter( out byte memoryBankId, out UInt16 offsetFromStartOfMemoryBankInBits, out UInt16 lengthOfFilterInBits, out byte[] dataBits ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.GET_INVENTORY_FILTER );
            memoryBankId = responseBuffer[0];
            offsetFromStartOfMemoryBankInBits = (UInt16) ((responseBuffer[1] << 8) | (responseBuffer[2]));
            lengthOfFilterInBits = (UInt16) ((responseBuffer[3] << 8) | (responseBuffer[4]));
            int filterBytes = (lengthOfFilterInBits + 7)/8;
            dataBits = new byte[ filterBytes ];
            for (int ii = 0; ii < filterBytes; ii++) {
                dataBits[ii] = responseBuffer[ii + 5];
            }
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Unpacks the TagFilter into the field-by-field overload.
        /// </summary>
        public RFIDStatus SetInventoryFilter( TagFilter tagFilter, bool makePersistent ) {
            return SetInventoryFilter( tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits, tagFilter.lengthOfFilterInBits, tagFilter.dataBits, makePersistent );
        }

        /// <summary>
        /// Sends a 6-byte header (persist flag, bank, offset, bit length) plus the rounded-up
        /// filter bytes. A 32-bit filter makes a 10-byte message. dataBits must hold at least that
        /// many bytes.
        /// </summary>
        public RFIDStatus SetInventoryFilter( byte memoryBankId, UInt16 offsetFromStartOfMemoryBankInBits, UInt16 lengthOfFilterInBits, byte[] dataBits, bool makePersistent ) {
            int filterBytes = (lengthOfFilterInBits + 7)/8;
            int dataBytes = filterBytes + 6;
            byte[] data = new byte[ dataBytes ];
            data[0] = (byte) (makePersistent ? 1 : 0); // make persistent
            data[1] = memoryBankId;
            data[2] = (byte) ((offsetFromStartOfMemoryBankInBits >> 8) & 0xFF);
            data[3] = (byte) ((offsetFromStartOfMemoryBankInBits) & 0xFF);
            data[4] = (byte) ((lengthOfFilterInBits >> 8) & 0xFF);
            data[5] = (byte) ((lengthOfFilterInBits) & 0xFF);
            for (int ii = 0; ii < filterBytes; ii++) {
                data[ii + 6] = dataBits[ii];
            }
            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_INVENTORY_FILTER, data, dataBytes );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// A zero bit length means the copy loop never touches dataBits, so null is allowed. The
        /// reader receives a 6-byte header only.
        /// </summary>
        public RFIDStatus ClearInventoryFilter( bool makePersistent ) {
            // equivalent to "SetInventoryFilter" with an empty tag filter
            return SetInventoryFilter( 0, 0, 0, null, makePersistent );
        }

        /// <summary>
        /// Same idea as the inventory filter with a 4-byte header and no bank or persist flag. A
        /// zero length skips the copy, so ClearPostInventoryFilter can pass null.
        /// </summary>
        public RFIDStatus SetPostInventoryFilter( UInt16 maskStartBitAddress, UInt16 maskBitLength, byte[] mask ) {
            int maskByteLength = (maskBitLength + 7)/8;
            int dataBytes = maskByteLength + 4;
            byte[] data = new byte[ dataBytes ];

            data[0] = (byte) ((maskStartBitAddress >> 8) & 0xFF);
            data[1] = (byte) (maskStartBitAddress & 0xFF);
            data[2] = (byte) ((maskBitLength >> 8) & 0xFF);
            data[3] = (byte) (maskBitLength & 0xFF);
            if (maskByteLength > 0)
                Array.Copy( mask, 0, data, 4, maskByteLength );

            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.SET_POST_INVENTORY_FILTER, data, dataBytes );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        public RFIDStatus ClearPostInventoryFilter() {
            return SetPostInventoryFilter( 0, 0, null );
        }

        /// <summary>
        /// The wake comes before the start command so the worker is already receiving when records
        /// arrive. Without a callback the worker is not involved, and the caller pulls records with
        /// ReadNextTag or ReadNextSensorItem.
        /// </summary>
        public RFIDStatus StartContinuousRead( UInt16 keepaliveInterval = 0, bool runConsoleStreamingMode = false ) {
            byte[] modData = new byte[ 3 ];

            if ((continuousReadCallback != null) || (continuousReadCallback2 != null) || (readSensorDataCallback != null)) {
                mre.Set();
            }

            // The keepalive interval is sent in hundredths of its own unit, as a big-endian value.
            // 2500 sends 25 (00 19), and anything under 100 sends 0.
            modData[0] = (byte) ((keepaliveInterval/100 >> 8) & 0xFF);
            modData[1] = (byte) ((keepaliveInterval/100) & 0xFF);
            modData[2] = (byte) (runConsoleStreamingMode ? 1 : 0);
            // Saves the current timeout so ResetReceiveTimeout can put it back after the stream
            // ends. A second start without a reset saves the timeout the first start set.
            savedReceiveTimeout = client.ReceiveTimeout;
            if (keepaliveInterval == 0) {
                client.ReceiveTimeout = RFIDReaderComm.INFINITE_TIMEOUT;
            } else {
                // Lets a receive outlast one keepalive interval by 5000. An interval of 2500 sets
                // ReceiveTimeout to 7500.
                client.ReceiveTimeout = keepaliveInterval + 5000;
            }
            client.SendMessageNoReply( ReaderSubsystem.RFID_Module, (byte) ModuleCommands.CONTINUOUS_TAG_READ, modData, 3 );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Builds an 11-byte request: antenna, a zero, the big-endian password, bank, start word
        /// and word count. A password of 0x12345678 goes out as 12 34 56 78. Items then arrive
        /// through ReadNextAccessStreamItem, which the access-stream worker calls.
        /// </summary>
        public RFIDStatus ReadAccessDataStream( byte antennaId, UInt32 accessPassword, byte dataBank, UInt16 dataStartWord, UInt16 dataWordLength ) {
            int dataCount = 0;
            int dataLength = 11;
            byte[] data = new byte[ dataLength ];
            data[dataCount++] = antennaId;
            data[dataCount++] = 0;
            for (int ii = 0; ii < 4; ii++, dataCount++)
                data[dataCount] = (byte) ((accessPassword >> (3 - ii)*8) & 0xFF);

            data[dataCount++] = dataBank;
            data[dataCount++] = (byte) (dataStartWord >> 8);
            data[dataCount++] = (byte) (dataStartWord & 0xFF);
            data[dataCount++] = (byte) (dataWordLength >> 8);
            data[dataCount++] = (byte) (dataWordLength & 0xFF);

            // Saved for ResetReceiveTimeout. The infinite timeout keeps the stream receive from
            // expiring between items.
            savedReceiveTimeout = client.ReceiveTimeout;
            client.ReceiveTimeout = RFIDReaderComm.INFINITE_TIMEOUT;

            client.SendMessageNoReply( ReaderSubsystem.RFID_Module, (byte) ModuleCommands.READ_ACCESS_DATA_STREAM, data, dataLength );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Body of the continuous-read worker. It blocks on mre until StartContinuousRead (or
        /// Shutdown) sets it, then drains one read session and waits again. mre is Reset right
        /// after waking, so each Set releases exactly one session. Tag callbacks take priority:
        /// sensor reading runs only when neither tag callback is set. The outer loop ends when a
        /// session returns after seeing CancellationPending.
        /// </summary>
        private void ReadContinuous_DoWork( object sender, DoWorkEventArgs e ) {

            // Returns at once when no callback is set, ending the worker. A later setter then
            // finds it idle and starts it again.
            if ((continuousReadCallback == null) && (continuousReadCallback2 == null) && (readSensorDataCallback == null)) {
                Console.WriteLine( "crb == null" );
                return;
            }

            while (!e.Cancel) {
                mre.WaitOne();
                mre.Reset();

                if ((continuousReadCallback2 != null) || (continuousReadCallback != null))
                    ReadTags_DoWork( e );
                else
                    ReadSensors_DoWork( e );
            }
        }

        /// <summary>
        /// Loops until a DONE record has been passed to the tag handler. TIMEOUT and KEEPALIVE
        /// results go to their own callbacks and never to the tag handler. A fresh TagReadInfo is
        /// made for each record, so a handler can keep the object it was given.
        /// </summary>
        private void ReadTags_DoWork( DoWorkEventArgs e ) {
            RFIDStatus retVal;
            TagReadInfo readInfo = new TagReadInfo();
            while (!(readInfo.status == RFIDStatus.DONE)) {
                if (continuousReadWorker.CancellationPending) {
                    e.Cancel = true;
                    return;
                }
                readInfo = new TagReadInfo();
                retVal = ReadNextTag( ref readInfo );
                if (retVal == RFIDStatus.TIMEOUT) {
                    if (tagreadTimeoutCallback != null) {
                        lock(tagreadTimeoutCallback) {   // preventing from multiple access.
                            tagreadTimeoutCallback( retVal, this );
                        }
                    }
                } else if (retVal == RFIDStatus.KEEPALIVE) {
                    if (tagreadKeepaliveCallback != null) {
                        lock(tagreadKeepaliveCallback) {   // preventing from multiple access.
                            tagreadKeepaliveCallback( retVal, this );
                        }
                    }
                } else {    // SUCCESS, DONE or FAILED
                    // ReadNextTag does not store its result in the record, so it is copied here.
                    // The loop condition reads this field.
                    readInfo.status = retVal;
                    // Read once: another thread may clear or switch the callbacks meanwhile.
                    TagReadHandler tagHandler = continuousReadCallback;
                    TagReadHandler2 tagHandler2 = continuousReadCallback2;
                    if (tagHandler != null) {
                        lock(tagHandler) {   // preventing from multiple access.
                            tagHandler( readInfo );
                        }
                    } else if (tagHandler2 != null) {
                        lock(tagHandler2) {   // preventing from multiple access.
                            tagHandler2( readInfo, this );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same loop shape as ReadTags_DoWork. ReadNextSensorItem never leaves sensorInfo null, so
        /// the final DONE item also reaches the sensor handler before the loop ends.
        /// </summary>
        private void ReadSensors_DoWork( DoWorkEventArgs e ) {
            RFIDStatus retVal;
            SensorInfo sensorInfo = new SensorInfo();
            while (!(sensorInfo.status == RFIDStatus.DONE)) {
                if (continuousReadWorker.CancellationPending) {
                    e.Cancel = true;
                    return;
                }
                retVal = ReadNextSensorItem( out sensorInfo );
                if (retVal == RFIDStatus.TIMEOUT) {
                    if (tagreadTimeoutCallback != null) {
                        lock (tagreadTimeoutCallback) {   // preventing from multiple access.
                            tagreadTimeoutCallback( retVal, this );
                        }
                    }
                } else if (retVal == RFIDStatus.KEEPALIVE) {
                    if (tagreadKeepaliveCallback != null) {
                        lock (tagreadKeepaliveCallback) {   // preventing from multiple access.
                            tagreadKeepaliveCallback( retVal, this );
                        }
                    }
                } else {    // SUCCESS, DONE or FAILED
                    sensorInfo.status = retVal;
                    SensorDataReadHandler sensorHandler = readSensorDataCallback;   // read once, as in ReadTags_DoWork
                    if (sensorHandler != null) {
                        lock (sensorHandler) {   // preventing from multiple access.
                            sensorHandler( sensorInfo, this, null );
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes every item, including FAILED ones and the final DONE, to the access callback, and
        /// stops after DONE. Receive errors come back as FAILED, so the loop keeps receiving after
        /// them.
        /// </summary>
        private void ReadAccessStream_DoWork( object sender, DoWorkEventArgs e ) {
            RFIDStatus retVal;
            AccessInfo accessInfo = new AccessInfo();
            while (!(accessInfo.Status == RFIDStatus.DONE)) {
                if (continuousReadWorker.CancellationPending) {
                    e.Cancel = true;
                    return;
                }
                retVal = ReadNextAccessStreamItem( out accessInfo );
                // Most paths of ReadNextAccessStreamItem leave Status unset, so its return value
                // is stored here, where the loop condition reads it.
                accessInfo.Status = retVal;
                lock (mAccessDataStreamCallback) {   // preventing from multiple access.
                    mAccessDataStreamCallback( accessInfo, this, null );
                }
            }
        }
        /// <summary>
        /// Receives and decodes one message of a continuous read. A one-byte 0xAB message marks the
        /// end of the stream and sets clearedToSend, so later commands may be sent. A 5-byte
        /// keepalive ending in 0x7F gives KEEPALIVE. An empty message gives FAILED. Timeouts give
        /// TIMEOUT. Other exceptions are logged and give FAILED.
        /// </summary>
        public RFIDStatus ReadNextTag( ref TagReadInfo readInfo ) {
            RFIDStatus result = RFIDStatus.OK;

            try {
                int responseBufferLength = client.DoReceive( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.CONTINUOUS_TAG_READ, (byte) ModuleCommands.STOP_CONTINUOUS_READ );
                if (responseBufferLength == 0) {
                    readInfo.EPC = "No Data";
                    return RFIDStatus.FAILED;
                } else if ((responseBufferLength == 1) && (responseBuffer[0] == 0xAB)) {
                    client.clearedToSend = true;
                    return RFIDStatus.DONE;
                } else if ((responseBufferLength == 5) && (responseBuffer[responseBufferLength - 1] == 0x7F)) {
                    return RFIDStatus.KEEPALIVE;
                } else if (responseBufferLength <= 5) {
                    readInfo.EPC = "Bad Response";
                    result = RFIDStatus.FAILED;
                }

                // The last byte is a flags byte that sets how many extended bytes trail the
                // record. 0x80 means 8. Both top bits set means 2, plus 6 more when bit 0x02 is
                // also set, so 0xC2 gives 8 and 0xC0 gives 2. Anything else, including 0x81, means
                // 0.
                int numExtendedBytes = 0;
                byte responseFlags = responseBuffer[responseBufferLength - 1];
                if (responseFlags == 0x80) {
                    numExtendedBytes = 8;
                } else if (responseFlags == 0x81) {
                    // special case: sequenceFlags == 0x01 and there is error data
                } else if ((responseFlags & 0xC0) == 0xC0) {
                    numExtendedBytes += 2;      // contains sensor status
                    if ((responseFlags & 0x02) == 0x02)
                        numExtendedBytes += 6;      // contains timestamp
                } else {
                    numExtendedBytes = 0;
                }

                // The type byte sits just before the extended bytes. It is the same byte that
                // DecodeEPCInfo stores as antennaNumber. With flags 0xC2 in a 20-byte message, it
                // is byte 11.
                int sensorType = responseBuffer[responseBufferLength - (numExtendedBytes + 1)];

                GPSInfo gpsInfo;
                IMUInfo imuInfo;
                switch (sensorType) {
                    case TagReadInfo.TAG_RESPONSE_SENSOR:
                    case TagReadInfo.TAG_RESPONSE_TAG:
                    case TagReadInfo.TAG_RESPONSE_TAG_ALT:
                    case TagReadInfo.TAG_RESPONSE_EPIC:
                        result = DecodeEPCInfo( out readInfo, responseBuffer, responseBufferLength, numExtendedBytes );
                        break;
                    // GPS and IMU records are decoded into locals, so readInfo stays as passed in
                    // and the caller gets only the status.
                    case SensorInfo.SENSOR_TYPE_GPS:
                        result = DecodeGPSInfo( out gpsInfo, responseBuffer, responseBufferLength, numExtendedBytes );
                        break;
                    case SensorInfo.SENSOR_TYPE_IMU:
                        result = DecodeIMUInfo( out imuInfo, responseBuffer, responseBufferLength, numExtendedBytes );
                        break;
                    default:
                        return RFIDStatus.FAILED;
                }
            } catch (InvalidResponseException e) {
                result = RFIDStatus.FAILED;
                Console.WriteLine( "ReadNextTag ignoring: " + e.Message );
            } catch (System.TimeoutException) {
                // A TimeoutException becomes TIMEOUT. ReadTags_DoWork routes that to the timeout
                // callback instead of the tag handler.
                readInfo.EPC = "Timeout";
                return RFIDStatus.TIMEOUT;
            } catch (Exception e) {
                result = RFIDStatus.FAILED;
                Console.WriteLine( "ReadNextTag ignoring: " + e.Message );
            }
            return result;
        }
        /// <summary>
        /// Convenience form that copies three fields from the record. On DONE, KEEPALIVE or FAILED
        /// they hold the defaults of a new TagReadInfo or the markers set by ReadNextTag.
        /// </summary>
        public RFIDStatus ReadNextTag( ref string epc, ref double rssi, ref byte antennaNumber ) {
            TagReadInfo readInfo = new TagReadInfo();
            RFIDStatus rv = ReadNextTag( ref readInfo );
            epc = readInfo.EPC;
            rssi = readInfo.RSSI;
            antennaNumber = readInfo.antennaNumber;
            return rv;
        }

        /// <summary>
        /// Mirrors ReadNextTag but returns a typed SensorInfo. A 5-byte keepalive is not
        /// short-circuited: it falls through to the type switch below.
        /// </summary>
        public RFIDStatus ReadNextSensorItem( out SensorInfo sensorInfo ) {
            RFIDStatus result = RFIDStatus.OK;
            sensorInfo = null;

            try {
                int responseLength = client.DoReceive( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.CONTINUOUS_TAG_READ, (byte) ModuleCommands.STOP_CONTINUOUS_READ );
                if (responseLength == 0) {
                    sensorInfo = new ErrorInfo( "No Data" );
                    return RFIDStatus.FAILED;
                } else if ((responseLength == 1) && (responseBuffer[0] == 0xAB)) {
                    client.clearedToSend = true;
                    sensorInfo = new SensorInfo();
                    sensorInfo.status = RFIDStatus.DONE;
                    return RFIDStatus.DONE;
                } else if ((responseLength == 5) && (responseBuffer[responseLength - 1] == 0x7F)) {
                    // AutoSens MACROs don't adjust the response.
                } else if (responseLength <= 5) {
                    sensorInfo = new ErrorInfo( string.Format( "Bad Response Length ({0})", responseLength ) );
                    return RFIDStatus.FAILED;
                }

                // Same trailer rules as ReadNextTag, except that flags 0x81 here counts 8 extended
                // bytes.
                int numExtendedBytes = 0;
                byte responseFlags = responseBuffer[responseLength - 1];
                if (responseFlags == 0x80) {
                    numExtendedBytes = 8;
                } else if (responseFlags == 0x81) {
                    numExtendedBytes = 8;
                } else if ((responseFlags & 0xC0) == 0xC0) {
                    numExtendedBytes += 2;      // contains sensor status
                    if ((responseFlags & 0x02) == 0x02)
                        numExtendedBytes += 6;      // contains timestamp
                } else {
                    numExtendedBytes = 0;
                }

                int sensorType = responseBuffer[responseLength - (numExtendedBytes + 1)];
                switch (sensorType) {
                    case TagReadInfo.TAG_RESPONSE_SENSOR:
                    case TagReadInfo.TAG_RESPONSE_TAG:
                    case TagReadInfo.TAG_RESPONSE_TAG_ALT:
                    case TagReadInfo.TAG_RESPONSE_EPIC:
                        result = DecodeEPCInfo( out sensorInfo, responseBuffer, responseLength, numExtendedBytes );
                        break;
                    case SensorInfo.SENSOR_TYPE_GPS:
                        result = DecodeGPSInfo( out sensorInfo, responseBuffer, responseLength, numExtendedBytes );
                        break;
                    case SensorInfo.SENSOR_TYPE_IMU:
                        result = DecodeIMUInfo( out sensorInfo, responseBuffer, responseLength, numExtendedBytes );
                        break;
                    // A 5-byte keepalive reaches this case. Its last byte 0x7F fails the 0xC0
                    // test, so no extended bytes are counted and the type byte read is the 0x7F
                    // itself.
                    case 0x7F:
                        sensorInfo = new SensorInfo();
                        sensorInfo.status = RFIDStatus.KEEPALIVE;
                        result = RFIDStatus.KEEPALIVE;
                        break;
                    default:
                        sensorInfo = new ErrorInfo( string.Format( "Unexpected sensor type: {0}", sensorType ) );
                        break;
                }
            } catch (InvalidResponseException e) {
                result = RFIDStatus.FAILED;
                Console.WriteLine( "ReadNextTag ignoring: " + e.Message );
            } catch (System.TimeoutException) {
                sensorInfo = new ErrorInfo( "Timeout" );
                return RFIDStatus.TIMEOUT;
            } catch (Exception e) {
                result = RFIDStatus.FAILED;
                Console.WriteLine( "ReadNextTag ignoring: " + e.Message );
            }
            // Covers the catch paths, so callers and ReadSensors_DoWork never receive null.
            if (sensorInfo == null) {
                sensorInfo = new ErrorInfo( "Bad Response" );
            }
            return result;
        }
        /// <summary>
        /// Full tag decoder used for sensor items. The PC word's top five bits give the EPC length
        /// in words, so PC 0x3000 gives 6 words, which is 12 bytes. An EPIC flag is tested before a
        /// sensor flag; flags 0xC6 match both and are decoded as EPIC.
        /// </summary>
        private RFIDStatus DecodeEPCInfo( out SensorInfo sensorInfo, byte[] responseBuffer, int responseLength, int numExtendedBytes ) {

            TagReadInfo tagReadInfo = new TagReadInfo();
            sensorInfo = tagReadInfo;

            // Masks 0x81, 0xC4 and 0xC2 against the flags byte. For example, 0xC2 fails the 0x81
            // test because 0xC2 & 0x81 is 0x80.
            bool isSensorResponse = ((responseBuffer[responseLength - 1] & 0x81) == 0x81);
            bool isEpicResponse = ((responseBuffer[responseLength - 1] & 0xC4) == 0xC4);
            bool isSensorReportingEpcPc = ((responseBuffer[responseLength - 1] & 0xC2) == 0xC2);

            tagReadInfo.PC = (ushort) ((responseBuffer[0] << 8) + responseBuffer[1]);

            int XPC1BytesExtra = DecodeXPC1( tagReadInfo, responseBuffer );
            tagReadInfo.epcLength = (Byte) (((tagReadInfo.PC >> 11) & 0x1F) * 2);
            if (isEpicResponse) {
                tagReadInfo.sensorStatus = 0x80;
                tagReadInfo.EPC = BitConverter.ToString( responseBuffer, 2, tagReadInfo.epcLength );
                // In an EPIC record, a big-endian length follows the EPC, and that many bytes
                // after it are reported as TID.
                int epicLength = (responseBuffer[(tagReadInfo.epcLength) + 2] << 8) | responseBuffer[(tagReadInfo.epcLength) + 3];
                tagReadInfo.TID = BitConverter.ToString( responseBuffer, (tagReadInfo.epcLength) + 4, epicLength );
            } else if (isSensorResponse) {
                tagReadInfo.sensorStatus = responseBuffer[responseLength - 2];
                tagReadInfo.EPC = BitConverter.ToString( responseBuffer, 2, tagReadInfo.epcLength );
            } else {
                tagReadInfo.sensorStatus = 0x80;
                // With no EPIC or sensor flag, the EPC length comes from the total instead of the
                // PC. A 17-byte record with no extended bytes or XPC1 gives 17 - 5 = 12 EPC bytes,
                // after 2 PC bytes and before 2 RSSI bytes and the antenna byte.
                tagReadInfo.EPC = BitConverter.ToString( responseBuffer, 2 + XPC1BytesExtra, responseLength - (numExtendedBytes + 5 + XPC1BytesExtra) );
            }

            int rssi = ToSignedInt( responseBuffer[responseLength - (numExtendedBytes + 3)], responseBuffer[responseLength - (numExtendedBytes + 2)] );
            tagReadInfo.RSSI = rssi/10.0;
            tagReadInfo.antennaNumber = responseBuffer[responseLength - (numExtendedBytes + 1)];

            // With 8 extended bytes, the last eight are 4 bytes of Unix-epoch seconds, 2 bytes of
            // milliseconds, the sensor status and the flags. With 2 or none, the local receive
            // time is used instead.
            if (numExtendedBytes > 2) {
                UInt32 seconds = ((UInt32) (responseBuffer[responseLength - 8] << 24 | responseBuffer[responseLength - 7] << 16 | responseBuffer[responseLength - 6] << 8 | responseBuffer[responseLength - 5]));
                UInt16 millis = (UInt16) ((responseBuffer[responseLength - 4] << 8) | responseBuffer[responseLength - 3]);
                tagReadInfo.timeStamp = new DateTime( 1970, 1, 1, 0, 0, 0 ).AddSeconds( seconds ).AddMilliseconds( millis );
            } else {
                tagReadInfo.timeStamp = DateTime.Now;
            }

            return RFIDStatus.OK;
        }

        /// <summary>
        /// Returns how many extra bytes follow the PC because of XPC1. If PC bit 9 is clear there
        /// is no XPC1. If bit 9 is set and bit 8 is clear, the low byte of PC is stored as XPC1 and
        /// nothing extra follows. If both bits are set, a two-byte XPC1 is read from bytes 2-3 and
        /// 2 is returned.
        /// </summary>
        private int DecodeXPC1( TagReadInfo tagReadInfo, byte[] responseBuffer ) {
            if (((tagReadInfo.PC >> 9) & 0x01) == 1) {
                if (((tagReadInfo.PC >> 8) & 0x01) == 0) {
                    tagReadInfo.XPC1 = (byte) (tagReadInfo.PC & 0xFF);
                    return 0;
                } else {
                    tagReadInfo.XPC1 = (UInt16) ((responseBuffer[2] << 8) | (responseBuffer[3]));
                    return 2;
                }
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Simpler decoder used by ReadNextTag. It always takes the EPC length from the total
        /// (length minus extended bytes minus 5) and ignores XPC1 and EPIC. It sets sensorStatus
        /// only when a timestamp is present.
        /// </summary>
        private RFIDStatus DecodeEPCInfo( out TagReadInfo readInfo, byte[] responseBuffer, int responseLength, int numExtendedBytes ) {
            readInfo = new TagReadInfo();
            readInfo.PC = (ushort) ((responseBuffer[0] << 8) + responseBuffer[1]);
            readInfo.EPC = BitConverter.ToString( responseBuffer, 2, responseLength - (numExtendedBytes + 5) );
            int rssi = ToSignedInt( responseBuffer[responseLength - (numExtendedBytes + 3)], responseBuffer[responseLength - (numExtendedBytes + 2)] );
            readInfo.RSSI = rssi/10.0;
            readInfo.antennaNumber = responseBuffer[responseLength - (numExtendedBytes + 1)];

            if (numExtendedBytes > 2) {
                readInfo.sensorStatus = responseBuffer[responseLength - 2];
                UInt32 seconds = ((UInt32) (responseBuffer[responseLength - 8] << 24 | responseBuffer[responseLength - 7] << 16 | responseBuffer[responseLength - 6] << 8 | responseBuffer[responseLength - 5]));
                UInt16 millis = (UInt16) ((responseBuffer[responseLength - 4] << 8) | responseBuffer[responseLength - 3]);
                readInfo.timeStamp = new DateTime( 1970, 1, 1, 0, 0, 0 ).AddSeconds( seconds ).AddMilliseconds( millis );
            } else {
                readInfo.timeStamp = DateTime.Now;
            }

            return RFIDStatus.OK;
        }

        /// <summary>
        /// The text before the type byte is split on '|'. Field 0 is skipped, fields 1-5 are
        /// latitude, longitude, elevation, speed and heading, and field 6 is an optional time.
        /// "x|45.5|-73.6|30|0|90|" gives seven fields with an empty last one, so gpsTime stays
        /// null.
        /// </summary>
        private RFIDStatus DecodeGPSInfo( out SensorInfo sensorInfo, byte[] responseBuffer, int responseLength, int numExtendedBytes ) {
            GPSInfo gpsInfo = new GPSInfo();
            sensorInfo = gpsInfo;

            // The text ends just before the type byte, which precedes the extended bytes.
            gpsInfo.unparsedGpsData = System.Text.Encoding.Default.GetString( responseBuffer, 0, responseLength - (numExtendedBytes + 1) );
            string[] gpsFields = gpsInfo.unparsedGpsData.Split( '|' );
            // A parse error or a missing field is logged. Fields assigned before it keep their
            // values and later ones keep their defaults.
            try {
                gpsInfo.latitude = ParseGPSField( gpsFields[1] );
                gpsInfo.longitude = ParseGPSField( gpsFields[2] );
                gpsInfo.elevation = ParseGPSField( gpsFields[3] );
                gpsInfo.speed = ParseGPSField( gpsFields[4] );
                gpsInfo.heading = ParseGPSField( gpsFields[5] );
                gpsInfo.gpsTime = null;
                if (gpsFields[6].Trim().Length > 0) {
                    gpsInfo.gpsTime = DateTime.Parse( gpsFields[6] );
                }
            } catch (Exception e) {
                Console.WriteLine( "Error parsing GPS fields: " + e.Message );
                Console.WriteLine( e.ToString() );
            }

            gpsInfo.antennaNumber = responseBuffer[responseLength - (numExtendedBytes + 1)];

            if (numExtendedBytes > 2) {
                gpsInfo.sensorStatus = responseBuffer[responseLength - 2];
                UInt32 seconds = ((UInt32) (responseBuffer[responseLength - 8] << 24 | responseBuffer[responseLength - 7] << 16 | responseBuffer[responseLength - 6] << 8 | responseBuffer[responseLength - 5]));
                UInt16 millis = (UInt16) ((responseBuffer[responseLength - 4] << 8) | responseBuffer[responseLength - 3]);
                gpsInfo.timeStamp = new DateTime( 1970, 1, 1, 0, 0, 0 ).AddSeconds( seconds ).AddMilliseconds( millis );
            }

            return RFIDStatus.OK;
        }

        /// <summary>
        /// Same parsing as the SensorInfo overload, returning GPSInfo directly for ReadNextTag.
        /// </summary>
        private RFIDStatus DecodeGPSInfo( out GPSInfo gpsInfo, byte[] responseBuffer, int responseLength, int numExtendedBytes ) {
            gpsInfo = new GPSInfo();

            gpsInfo.unparsedGpsData = System.Text.Encoding.Default.GetString( responseBuffer, 0, responseLength - (numExtendedBytes + 1) );
            string[] gpsFields = gpsInfo.unparsedGpsData.Split( '|' );
            try {
                gpsInfo.latitude = ParseGPSField( gpsFields[1] );
                gpsInfo.longitude = ParseGPSField( gpsFields[2] );
                gpsInfo.elevation = ParseGPSField( gpsFields[3] );
                gpsInfo.speed = ParseGPSField( gpsFields[4] );
                gpsInfo.heading = ParseGPSField( gpsFields[5] );
                gpsInfo.gpsTime = null;
                if (gpsFields[6].Trim().Length > 0) {
                    gpsInfo.gpsTime = DateTime.Parse( gpsFields[6] );
                }
            } catch (Exception e) {
                Console.WriteLine( "Error parsing GPS fields: " + e.Message );
                Console.WriteLine( e.ToString() );
            }

            gpsInfo.antennaNumber = responseBuffer[responseLength - (numExtendedBytes + 1)];

            if (numExtendedBytes > 2) {
                gpsInfo.sensorStatus = responseBuffer[responseLength - 2];
                UInt32 seconds = ((UInt32) (responseBuffer[responseLength - 8] << 24 | responseBuffer[responseLength - 7] << 16 | responseBuffer[responseLength - 6] << 8 | responseBuffer[responseLength - 5]));
                UInt16 millis = (UInt16) ((responseBuffer[responseLength - 4] << 8) | responseBuffer[responseLength - 3]);
                gpsInfo.timeStamp = new DateTime( 1970, 1, 1, 0, 0, 0 ).AddSeconds( seconds ).AddMilliseconds( millis );
            }

            return RFIDStatus.OK;
        }

        /// <summary>
        /// A blank field reads as 0. Other text goes to decimal.Parse, which throws on bad input
        /// for the caller's catch to log.
        /// </summary>
        static private decimal ParseGPSField( string gpsField ) {
            return (gpsField.Trim().Length > 0) ? decimal.Parse( gpsField ) : 0.0M;
        }

        /// <summary>
        /// A blank field gives null rather than 0, so IMU consumers can tell a missing reading from
        /// a zero.
        /// </summary>
        static private decimal? ParseIMUField( string imuField ) {
            if (imuField.Trim().Length > 0)
                return decimal.Parse( imuField );
            else
                return null;
        }

        /// <summary>
        /// Adapts the IMUInfo decoder to the SensorInfo signature that ReadNextSensorItem uses.
        /// </summary>
        private RFIDStatus DecodeIMUInfo( out SensorInfo sensorInfo, byte[] responseBuffer, int responseLength, int numExtendedBytes ) {
            IMUInfo imuInfo;
            RFIDStatus responseCode = DecodeIMUInfo( out imuInfo, responseBuffer, responseLength, numExtendedBytes );
            sensorInfo = imuInfo;
            return responseCode;
        }
        /// <summary>
        /// Logs the raw record, then reads ten '|'-separated fields after field 0: three each for
        /// accelerometer, gyroscope and magnetometer, then the thermometer. A blank thermometer
        /// field makes the (double) cast of null throw, and the catch logs it.
        /// </summary>
        private RFIDStatus DecodeIMUInfo( out IMUInfo imuInfo, byte[] responseBuffer, int responseLength, int numExtendedBytes ) {
            imuInfo = new IMUInfo();

            Console.WriteLine( "IMU: {0}", BitConverter.ToString( responseBuffer, 0, responseLength ) );

            imuInfo.unparsedIMUData = System.Text.Encoding.Default.GetString( responseBuffer, 0, responseLength - (numExtendedBytes + 1) );
            string[] imuFields = imuInfo.unparsedIMUData.Split( '|' );
            try {
                imuInfo.accelerometerX = ParseIMUField( imuFields[1] );
                imuInfo.accelerometerY = ParseIMUField( imuFields[2] );
                imuInfo.accelerometerZ = ParseIMUField( imuFields[3] );
                imuInfo.gyroscopeX = ParseIMUField( imuFields[4] );
                imuInfo.gyroscopeY = ParseIMUField( imuFields[5] );
                imuInfo.gyroscopeZ = ParseIMUField( imuFields[6] );
                imuInfo.magnetometerX = ParseIMUField( imuFields[7] );
                imuInfo.magnetometerY = ParseIMUField( imuFields[8] );
                imuInfo.magnetometerZ = ParseIMUField( imuFields[9] );
                imuInfo.thermometer = (double) ParseIMUField( imuFields[10] );
            } catch (Exception e) {
                Console.WriteLine( "Error parsing IMU fields: " + e.Message );
                Console.WriteLine( e.ToString() );
            }

            imuInfo.antennaNumber = responseBuffer[responseLength - (numExtendedBytes + 1)];

            if (numExtendedBytes > 2) {
                imuInfo.sensorStatus = responseBuffer[responseLength - 2];
                UInt32 seconds = ((UInt32) (responseBuffer[responseLength - 8] << 24 | responseBuffer[responseLength - 7] << 16 | responseBuffer[responseLength - 6] << 8 | responseBuffer[responseLength - 5]));
                UInt16 millis = (UInt16) ((responseBuffer[responseLength - 4] << 8) | responseBuffer[responseLength - 3]);
                imuInfo.timeStamp = new DateTime( 1970, 1, 1, 0, 0, 0 ).AddSeconds( seconds ).AddMilliseconds( millis );
            }

            return RFIDStatus.OK;
        }

        /// <summary>
        /// Decodes only records whose byte 0 is 0x01. The EPC length is at bytes 2-3, the EPC
        /// starts at byte 6, and a 2-byte tag-field length and its data follow the EPC. A 12-byte
        /// EPC puts that length at bytes 18-19 and the data from byte 20. Other types return an
        /// empty AccessInfo with OK.
        /// </summary>
        private RFIDStatus DecodeAccessStreamMessage( out AccessInfo readInfo, byte[] responseBuffer, int responseLength ) {
            readInfo = new AccessInfo();
            if (responseBuffer[0] == 0x01) {

                UInt16 lengthOfEpcInBytes = (UInt16) ((responseBuffer[2] << 8) + responseBuffer[3]);
                readInfo.EPCLength = lengthOfEpcInBytes;

                readInfo.EPC = BitConverter.ToString( responseBuffer, 6, lengthOfEpcInBytes );

                UInt16 tagFieldLength = (UInt16) ((responseBuffer[lengthOfEpcInBytes + 6] << 8) + responseBuffer[lengthOfEpcInBytes + 7]);
                readInfo.TagField = BitConverter.ToString( responseBuffer, lengthOfEpcInBytes + 8, tagFieldLength );
            }
            return RFIDStatus.OK;
        }
        /// <summary>
        /// Byte 0 above 1 ends the stream. 0x02 reports error code 0, and other values carry a
        /// big-endian code in bytes 1-2. Records of 6 bytes or fewer are rejected before decoding.
        /// Timeouts fall into the general catch and come back as FAILED.
        /// </summary>
        public RFIDStatus ReadNextAccessStreamItem( out AccessInfo accessInfo ) {
            RFIDStatus result = RFIDStatus.OK;
            accessInfo = new AccessInfo();

            try {
                int responseLength = client.DoReceive( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.READ_ACCESS_DATA_STREAM, -1 );
                if (responseLength == 0) {
                    accessInfo.EPC = "No Data";
                    return RFIDStatus.FAILED;
                } else if ((responseBuffer[0] > 1)) {
                    client.clearedToSend = true;
                    accessInfo.Status = RFIDStatus.DONE;
                    if (responseBuffer[0] == 0x02)
                        accessInfo.ErrorCode = 0;
                    else
                        accessInfo.ErrorCode = (UInt16) ((responseBuffer[1] << 8) | responseBuffer[2]);
                    return RFIDStatus.DONE;
                } else if (responseLength <= 6) {
                    accessInfo.EPC = "Bad Response";
                    return RFIDStatus.FAILED;
                }

                result = DecodeAccessStreamMessage( out accessInfo, responseBuffer, responseLength );
            } catch (InvalidResponseException e) {
                result = RFIDStatus.FAILED;
                Console.WriteLine( "ReadNextAccessStreamItem ignoring: " + e.Message );
            } catch (Exception e) {
                result = RFIDStatus.FAILED;
                Console.WriteLine( "ReadNextAccessStreamItem ignoring: " + e.Message );
            }
            return result;
        }
        /// <summary>
        /// Asks the reader to end the stream without waiting for a reply. The end marker then
        /// arrives through ReadNextTag or ReadNextSensorItem. The receive timeout stays changed
        /// until ResetReceiveTimeout is called.
        /// </summary>
        public RFIDStatus StopContinuousRead() {
            client.SendMessageNoReply( ReaderSubsystem.RFID_Module, (byte) ModuleCommands.STOP_CONTINUOUS_READ );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Same stop command with one extra byte taken from resumeTime.
        /// </summary>
        public RFIDStatus StopContinuousRead( byte resumeTime ) {
            byte[] modData = new byte[ 1 ];
            modData[0] = resumeTime;
            client.SendMessageNoReply( ReaderSubsystem.RFID_Module, (byte) ModuleCommands.STOP_CONTINUOUS_READ, modData, modData.Length );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Restores the timeout saved by StartContinuousRead or ReadAccessDataStream, or the
        /// default when none is saved, then clears the saved value. A second call therefore sets
        /// the default.
        /// </summary>
        public RFIDStatus ResetReceiveTimeout() {
            if (savedReceiveTimeout != 0) {
                client.ReceiveTimeout = savedReceiveTimeout;
            } else {
                client.ReceiveTimeout = RFIDReaderComm.DEFAULT_RECEIVE_TIMEOUT;
            }
            savedReceiveTimeout = 0;
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Zero means nothing is saved. It is written by the stream starters, Shutdown and
        /// ResetReceiveTimeout.
        /// </summary>
        private int savedReceiveTimeout = 0;

        /// <summary>
        /// Reply layout: 2 PC bytes, the EPC, 2 RSSI bytes in signed tenths, then the antenna. A
        /// 17-byte reply gives a 12-byte EPC as hyphenated hex. A 4- or 5-byte reply sets RSSI and
        /// antenna but leaves epc as passed in. Three bytes or fewer give "Bad Response".
        /// </summary>
        public RFIDStatus ReadTag( ref string epc, ref double rssi, ref byte antennaNumber ) {
            RFIDStatus result = RFIDStatus.OK;

            byte[] args = new byte[ 2 ];
            args[0] = 0x00;
            args[1] = 0x64;

            int payloadLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.READ_SINGLE_TAG, args, 2 );
            if (payloadLength == 0) {
                epc = "No Data";
                result = RFIDStatus.FAILED;
            } else if (payloadLength > 3) {
                if (payloadLength > 5)
                    epc = BitConverter.ToString( responseBuffer, 2, payloadLength - 5 );
                int rssiRecord = ToSignedInt( responseBuffer[payloadLength - 3], responseBuffer[payloadLength - 2] );
                rssi = rssiRecord/10.0;
                antennaNumber = responseBuffer[payloadLength - 1];
            } else {
                epc = "Bad Response";
                result = RFIDStatus.FAILED;
            }

            return result;
        }

        /// <summary>
        /// Unpacks the TagFilter and uses the original protocol, so the retry and flag arguments
        /// add no byte to the request.
        /// </summary>
        public RFIDStatus ReadTagData( UInt32 accessPassword, TagFilter tagFilter, byte dataBank, UInt16 dataStartWord, UInt16 dataWordLength, ref UInt16[] data, out byte errorCode) {
            return ReadTagData( accessPassword, tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits, tagFilter.lengthOfFilterInBits, tagFilter.dataBits, dataBank, dataStartWord, dataWordLength, ref data, true, 0x01, true, true, out errorCode );
        }

        /// <summary>
        /// The record is a 4-byte password, bank, 2-byte bit offset, 2-byte bit length, filter
        /// bytes, data bank, 2-byte start word and 2-byte word count, so its size is 14 plus the
        /// filter bytes. The newer protocol appends one flags byte.
        /// </summary>
        public RFIDStatus ReadTagData( UInt32 accessPassword, byte memoryBankId, UInt16 offsetFromStartOfMemoryBankInBits, UInt16 lengthOfFilterInBits, byte[] dataBits, byte dataBank, UInt16 dataStartWord, UInt16 dataWordLength, ref UInt16[] data, bool useOriginalProtocol, byte retryCount, bool doInitialSetup, bool doPreselects, out byte errorCode ) {
            int readRecordLength = 14 + (lengthOfFilterInBits + 7)/8;
            if (!useOriginalProtocol)
                readRecordLength += 1;
            byte[] dataBytes = new byte[ readRecordLength ];
            int byteCount = 0;
            for (; byteCount < 4; byteCount++)
                dataBytes[byteCount] = (byte) ((accessPassword >> (3 - byteCount)*8) & 0xFF);

            dataBytes[byteCount++] = memoryBankId;
            // Bank 0 means no filter. The four offset and length bytes are sent as zeros and no
            // filter data is copied.
            if (memoryBankId == 0) {
                dataBytes[byteCount++] = 0;
                dataBytes[byteCount++] = 0;
                dataBytes[byteCount++] = 0;
                dataBytes[byteCount++] = 0;
            } else {
                dataBytes[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits >> 8) & 0xFF);
                dataBytes[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits) & 0xFF);
                dataBytes[byteCount++] = (byte) ((lengthOfFilterInBits >> 8) & 0xFF);
                dataBytes[byteCount++] = (byte) ((lengthOfFilterInBits) & 0xFF);
                for (int ii = 0; ii < (lengthOfFilterInBits + 7)/8; ii++)
                    dataBytes[byteCount++] = dataBits[ii];

            }

            dataBytes[byteCount++] = dataBank;
            dataBytes[byteCount++] = (byte) (dataStartWord >> 8);
            dataBytes[byteCount++] = (byte) (dataStartWord & 0xFF);
            dataBytes[byteCount++] = (byte) (dataWordLength >> 8);
            dataBytes[byteCount++] = (byte) (dataWordLength & 0xFF);

            if (!useOriginalProtocol) {
                byte readWriteFlags = 0x00;
                if (doInitialSetup == true)
                    readWriteFlags |= 0x02;

                if (doPreselects == true)
                    readWriteFlags |= 0x04;

                // Bit 1 is initial setup, bit 2 is preselects and bits 4-6 hold the low three bits
                // of the retry count. Retry 3 with both options on gives 0x36.
                readWriteFlags |= (byte) ((retryCount & 7) << 4);

                dataBytes[byteCount++] = readWriteFlags;
            }

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.READ_TAG_DATA, dataBytes, readRecordLength );
            // Reply byte 0 is status, byte 1 the error code and bytes 2-3 are skipped. Words start
            // at byte 4, big-endian. They are copied whenever the status is non-zero, into a data
            // array that must hold dataWordLength entries, but OK needs the status to be 1.
            errorCode = responseBuffer[0x01];
            Console.WriteLine( "Get Data Error for data bank " + dataBank.ToString() + " = " + errorCode.ToString() );
            if (responseBuffer[0x00] != 0x00) {
                byteCount = 0;
                for (; byteCount < dataWordLength; byteCount++) {
                    data[byteCount] = (UInt16) ((responseBuffer[4 + byteCount*2] << 8) | (responseBuffer[5 + byteCount*2]));
                }
            }
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        public RFIDStatus ReadTagField( UInt32 accessPassword, byte maskBank, UInt16 maskStartBit, UInt16 maskBitLength, byte[] mask, byte dataBank, UInt16 dataStartWord, UInt16 dataWordLength ) {
            RFIDStatus result = RFIDStatus.FAILED;
            return result;
        }

        /// <summary>
        /// Same request as ReadTagData's original protocol, prefixed by the function id and tag
        /// model, so it is 16 bytes plus the filter bytes. It has no flags byte, and the reply is
        /// parsed the same way.
        /// </summary>
        public RFIDStatus ReadRfMicronSensorData( byte functionId, byte tagModel, UInt32 accessPassword, byte maskBank, UInt16 maskStartBit, UInt16 maskBitLength, byte[] mask, byte dataBank, UInt16 dataStartWord, UInt16 dataWordLength, ref UInt16[] data, out byte errorCode ) {
            int readRecordLength = 16 + (maskBitLength + 7)/8;
            byte[] dataBytes = new byte[ readRecordLength ];
            int byteCount = 0;
            dataBytes[byteCount++] = functionId;
            dataBytes[byteCount++] = tagModel;

            for (int ii = 0; ii < 4; ii++)
                dataBytes[byteCount++] = (byte) ((accessPassword >> (3 - ii)*8) & 0xFF);

            dataBytes[byteCount++] = maskBank;
            if (maskBank == 0) {
                dataBytes[byteCount++] = 0;
                dataBytes[byteCount++] = 0;
                dataBytes[byteCount++] = 0;
                dataBytes[byteCount++] = 0;
            } else {
                dataBytes[byteCount++] = (byte) ((maskStartBit >> 8) & 0xFF);
                dataBytes[byteCount++] = (byte) ((maskStartBit) & 0xFF);
                dataBytes[byteCount++] = (byte) ((maskBitLength >> 8) & 0xFF);
                dataBytes[byteCount++] = (byte) ((maskBitLength) & 0xFF);
                for (int ii = 0; ii < (maskBitLength + 7)/8; ii++)
                    dataBytes[byteCount++] = mask[ii];
            }

            dataBytes[byteCount++] = dataBank;
            dataBytes[byteCount++] = (byte) (dataStartWord >> 8);
            dataBytes[byteCount++] = (byte) (dataStartWord & 0xFF);
            dataBytes[byteCount++] = (byte) (dataWordLength >> 8);
            dataBytes[byteCount++] = (byte) (dataWordLength & 0xFF);

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.READ_RF_MICRON_SENSOR_DATA, dataBytes, readRecordLength );
            errorCode = responseBuffer[0x01];
            Console.WriteLine( "Get Data Error for data bank " + dataBank.ToString() + " = " + errorCode.ToString() );

            if (responseBuffer[0x00] != 0x00) {
                byteCount = 0;
                for (; byteCount < dataWordLength; byteCount++) {
                    data[byteCount] = (UInt16) ((responseBuffer[4 + byteCount*2] << 8) | (responseBuffer[5 + byteCount*2]));
                }
            }
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Unpacks the TagFilter and uses the Default write method, so no flags byte is sent.
        /// </summary>
        public RFIDStatus WriteTagData( UInt32 accessPassword, TagFilter tagFilter, byte dataBank, UInt16 dataAddress, UInt16 dataLength, UInt16[] data, out byte errorCode) {
            return WriteTagData( accessPassword, tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits, tagFilter.lengthOfFilterInBits, tagFilter.dataBits, dataBank, dataAddress, dataLength, data, RFIDWriteMethod.Default, 0x01, true, true, out errorCode );
        }

        /// <summary>
        /// The base is the same 14-byte record as a read, plus 2 bytes per data word. MultiWrite and
        /// BlockWrite add a trailing flags byte, where bit 0 is 0 for MultiWrite and 1 for BlockWrite.
        /// </summary>
        public RFIDStatus WriteTagData( UInt32 accessPassword, byte memoryBankId, UInt16 offsetFromStartOfMemoryBankInBits, UInt16 lengthOfFilterInBits, byte[] dataBits, byte dataBank, UInt16 dataAddress, UInt16 dataLength, UInt16[] data, RFIDWriteMethod writeMethod, byte retryCount, bool doInitialSetup, bool doPreselects, out byte errorCode ) {
            int writeRecordLength = 14 + (lengthOfFilterInBits + 7)/8 + dataLength*2;

            // if not RFIDWriteMethod::Default
            if ((writeMethod == RFIDWriteMethod.MultiWrite) || (writeMethod == RFIDWriteMethod.BlockWrite)) {
                writeRecordLength++;     // add byte for write method type code
            }

            byte[] recordData = new byte[ writeRecordLength ];
            int byteCount = 0;
            for (; byteCount < 4; byteCount++) {
                recordData[byteCount] = (byte) ((accessPassword >> ((3 - byteCount)*8)) & 0xFF);
            }

            recordData[byteCount++] = memoryBankId;

            if (memoryBankId == 0) {
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
            } else {
                recordData[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits >> 8) & 0xFF);
                recordData[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits) & 0xFF);
                recordData[byteCount++] = (byte) ((lengthOfFilterInBits >> 8) & 0xFF);
                recordData[byteCount++] = (byte) ((lengthOfFilterInBits) & 0xFF);
                for (int ii = 0; ii < (lengthOfFilterInBits + 7)/8; ii++)
                    recordData[byteCount++] = dataBits[ii];
            }

            recordData[byteCount++] = dataBank;
            recordData[byteCount++] = (byte) (dataAddress >> 8);
            recordData[byteCount++] = (byte) (dataAddress & 0xFF);
            recordData[byteCount++] = (byte) (dataLength >> 8);
            recordData[byteCount++] = (byte) (dataLength & 0xFF);
            // Data words go out big-endian after the header. Two words with no filter and Default
            // make 14 + 4 = 18 bytes; BlockWrite makes 19.
            for (int ii = 0; ii < dataLength; ii++) {
                recordData[byteCount++] = (byte) ((data[ii] >> 8) & 0xFF);
                recordData[byteCount++] = (byte) (data[ii] & 0xFF);
            }

            if (writeMethod != RFIDWriteMethod.Default) {
                byte readWriteFlags = 0x00;
                readWriteFlags = (byte) ((writeMethod == RFIDWriteMethod.MultiWrite) ? 0x00 : 0x01);
                if (doInitialSetup == true)
                    readWriteFlags |= 0x02;

                if (doPreselects == true)
                    readWriteFlags |= 0x04;

                readWriteFlags |= (byte) ((retryCount & 7) << 4);

                recordData[byteCount++] = readWriteFlags;
            }

            Console.WriteLine( "New Data: " + BitConverter.ToString( recordData, 0, writeRecordLength ) );

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.WRITE_TAG_DATA, recordData, writeRecordLength );
            // Byte 1 of the reply is the tag error code, logged along with the data bank. Success
            // is byte 0 equal to 1.
            errorCode = responseBuffer[0x01];
            Console.WriteLine( "Write Tag Data Error for data bank " + dataBank.ToString() + " = " + errorCode.ToString() );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Unpacks the TagFilter into the field-by-field overload.
        /// </summary>
        public RFIDStatus LockTagData( UInt32 accessPassword, TagFilter tagFilter, RFIDLockState killPwdLock, RFIDLockState accessPwdLock, RFIDLockState epcLock, RFIDLockState userDataLock, out byte errorCode) {
            return LockTagData( accessPassword, tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits, tagFilter.lengthOfFilterInBits, tagFilter.dataBits, killPwdLock, accessPwdLock, epcLock, userDataLock, out errorCode );
        }

        /// <summary>
        /// Request: 9-byte password and filter header, filter bytes, then the low 24 bits of a lock
        /// word. Each field has an enable bit and a value bit ten positions lower: kill 19/9,
        /// access 17/7, EPC 15/5, user 11/1. Lock sets both bits, Unlock sets only the enable bit,
        /// and NoChange sets neither.
        /// </summary>
        public RFIDStatus LockTagData( UInt32 accessPassword, byte memoryBankId, UInt16 offsetFromStartOfMemoryBankInBits, UInt16 lengthOfFilterInBits, byte[] dataBits, RFIDLockState killPwdLock, RFIDLockState accessPwdLock, RFIDLockState epcLock, RFIDLockState userDataLock, out byte errorCode ) {
            int recordDataLength = 12 + (lengthOfFilterInBits + 7)/8;
            byte[] recordData = new byte[ recordDataLength ];
            // Preset to 0 so the PermaLock early returns still leave a defined error code.
            errorCode = 0;

            int byteCount = 0;
            for (; byteCount < 4; byteCount++) {
                recordData[byteCount] = (byte) ((accessPassword >> ((3 - byteCount)*8)) & 0xFF);
            }

            recordData[byteCount++] = memoryBankId;

            if (memoryBankId == 0) {
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
            } else {
                recordData[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits >> 8) & 0xFF);
                recordData[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits) & 0xFF);
                recordData[byteCount++] = (byte) ((lengthOfFilterInBits >> 8) & 0xFF);
                recordData[byteCount++] = (byte) ((lengthOfFilterInBits) & 0xFF);
                for (int ii = 0; ii < (lengthOfFilterInBits + 7)/8; ii++)
                    recordData[byteCount++] = dataBits[ii];
            }

            UInt32 lockState = 0;

            if (killPwdLock != RFIDLockState.NoChange) {
                // Requests carrying the PermaLock bit are refused before anything is sent.
                if ((killPwdLock & (RFIDLockState.PermaLock)) == RFIDLockState.PermaLock) {
                    return RFIDStatus.FAILED;
                }
                if ((killPwdLock & RFIDLockState.Lock) != 0) {
                    lockState |= (1 << 19);
                    lockState |= (1 << 9);
                } else if ((killPwdLock & RFIDLockState.Unlock) != 0) {
                    lockState |= (1 << 19);
                }
            }

            if (accessPwdLock != RFIDLockState.NoChange) {
                if ((accessPwdLock & (RFIDLockState.PermaLock)) == RFIDLockState.PermaLock) {
                    return RFIDStatus.FAILED;
                }
                if ((accessPwdLock & RFIDLockState.Lock) != 0) {
                    lockState |= (1 << 17);
                    lockState |= (1 << 7);
                } else if ((accessPwdLock & RFIDLockState.Unlock) != 0) {
                    lockState |= (1 << 17);
                }
            }

            if (epcLock != RFIDLockState.NoChange) {
                if ((epcLock & (RFIDLockState.PermaLock)) == RFIDLockState.PermaLock) {
                    return RFIDStatus.FAILED;
                }
                if ((epcLock & RFIDLockState.Lock) != 0) {
                    lockState |= (1 << 15);
                    lockState |= (1 << 5);
                } else if ((epcLock & RFIDLockState.Unlock) != 0) {
                    lockState |= (1 << 15);
                }
            }

            if (userDataLock != RFIDLockState.NoChange) {
                if ((userDataLock & (RFIDLockState.PermaLock)) == RFIDLockState.PermaLock) {
                    return RFIDStatus.FAILED;
                }
                if ((userDataLock & RFIDLockState.Lock) != 0) {
                    lockState |= (1 << 11);
                    lockState |= (1 << 1);
                } else if ((userDataLock & RFIDLockState.Unlock) != 0) {
                    lockState |= (1 << 11);
                }
            }

            // Sends the lock word's low three bytes, big-endian. EPC Lock alone sets bits 15 and
            // 5, which is 0x008020, sent as 00 80 20.
            recordData[byteCount++] = (byte) ((lockState >> 16) & 0xFF);
            recordData[byteCount++] = (byte) ((lockState >> 8) & 0xFF);
            recordData[byteCount++] = (byte) (lockState & 0xFF);

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.LOCK_TAG_DATA, recordData, recordDataLength );

            errorCode = responseBuffer[0x01];
            Console.WriteLine( "Lock Tag Error = " + errorCode.ToString() );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Unpacks the TagFilter into the field-by-field overload.
        /// </summary>
        public RFIDStatus KillTag( UInt32 killPassword, TagFilter tagFilter, out byte errorCode ) {
            return KillTag( killPassword, tagFilter.memoryBankId, tagFilter.offsetFromStartOfMemoryBankInBits, tagFilter.lengthOfFilterInBits, tagFilter.dataBits, out errorCode );
        }

        /// <summary>
        /// The request is the kill password and the filter header (9 bytes) plus the rounded-up
        /// filter bytes. Reply byte 1 is the error code and byte 0 the status.
        /// </summary>
        public RFIDStatus KillTag( UInt32 killPassword, byte memoryBankId, UInt16 offsetFromStartOfMemoryBankInBits, UInt16 lengthOfFilterInBits, byte[] dataBits, out byte errorCode ) {
            int recordDataLength = 9 + (lengthOfFilterInBits + 7)/8;
            byte[] recordData = new byte[ recordDataLength ];
            int byteCount = 0;
            for (; byteCount < 4; byteCount++) {
                recordData[byteCount] = (byte) ((killPassword >> ((3 - byteCount)*8)) & 0xFF);
            }

            recordData[byteCount++] = memoryBankId;
            if (memoryBankId == 0) {
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
                recordData[byteCount++] = 0;
            } else {
                recordData[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits >> 8) & 0xFF);
                recordData[byteCount++] = (byte) ((offsetFromStartOfMemoryBankInBits) & 0xFF);
                recordData[byteCount++] = (byte) ((lengthOfFilterInBits >> 8) & 0xFF);
                recordData[byteCount++] = (byte) ((lengthOfFilterInBits) & 0xFF);
                for (int ii = 0; ii < (lengthOfFilterInBits + 7)/8; ii++)
                    recordData[byteCount++] = dataBits[ii];
            }

            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module, (byte) ModuleCommands.KILL_TAG, recordData, recordDataLength );

            errorCode = responseBuffer[0x01];
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Byte 0 is the count, followed by 10-byte records: a 32-bit time, a 16-bit code and two
        /// signed 16-bit values. Record 1 spans bytes 11-20. All four arrays must hold at least the
        /// count, and the status is not checked.
        /// </summary>
        public RFIDStatus GetErrorList( ref UInt32 numberOfErrors, ref UInt32[] when, ref UInt16[] code, ref Int16[] data1, ref Int16[] data2 ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_ERROR_LIST );
            numberOfErrors = (UInt32) (responseBuffer[0]);
            for (int ii = 0; ii < numberOfErrors; ii++) {
                when[ii] = (UInt32) ((responseBuffer[ii*10 + 1] << 24) | (responseBuffer[ii*10 + 2] << 16) | (responseBuffer[ii*10 + 3] << 8) | (responseBuffer[ii*10 + 4]));
                code[ii] = (UInt16) ((responseBuffer[ii*10 + 5] << 8) | (responseBuffer[ii*10 + 6]));
                data1[ii] = (Int16) (ToSignedInt( responseBuffer[ii*10 + 7], responseBuffer[ii*10 + 8] ));
                data2[ii] = (Int16) (ToSignedInt( responseBuffer[ii*10 + 9], responseBuffer[ii*10 + 10] ));
            }
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Success is reply byte 0 equal to 1.
        /// </summary>
        public RFIDStatus ClearErrorList() {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.CLEAR_ERROR_LIST );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Returns the whole reply as UTF-8 text.
        /// </summary>
        public RFIDStatus GetAutoSensProgram( out string macroProgram ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_AUTOSENS_MACRO_PROGRAM );
            macroProgram = Encoding.UTF8.GetString( responseBuffer, 0, responseBufferLength );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Sends the program as UTF-8 with one terminating zero, so "AB" goes out as 41 42 00.
        /// </summary>
        public RFIDStatus SetAutoSensProgram( string macroProgram ) {
            byte[] programBytes = System.Text.Encoding.UTF8.GetBytes( macroProgram );
            int dataBytes = programBytes.Length + 1;
            byte[] data = new byte[ dataBytes ];
            Array.Copy( programBytes, data, programBytes.Length );
            data[dataBytes - 1] = 0x00;

            client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_AUTOSENS_MACRO_PROGRAM, data, dataBytes );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Returns the whole reply as UTF-8 text.
        /// </summary>
        public RFIDStatus GetOperatingMode( out string operatingMode ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_OPERATING_MODE );
            operatingMode = Encoding.UTF8.GetString( responseBuffer, 0, responseBufferLength );
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Sends the slot number. The reply is a status byte, the text and one trailing byte, so a
        /// 10-byte reply yields 8 text bytes. A reply shorter than 2 bytes makes the count
        /// negative, and GetString throws.
        /// </summary>
        public RFIDStatus GetConnectionInfo( byte connectionNumber, out string connectionString ) {
            byte[] data = new byte[ 1 ];
            data[0] = connectionNumber;
            int ResponseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_NTH_CONNECTION_INFO, data, data.Length );
            connectionString = System.Text.Encoding.UTF8.GetString( responseBuffer, 1, ResponseLength - 2 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Sends the slot number, the UTF-8 text and a closing zero.
        /// </summary>
        public RFIDStatus SetConnectionInfo( byte connectionNumber, string connectionString ) {
            byte[] connectionStringArray = System.Text.Encoding.UTF8.GetBytes( connectionString );
            byte[] data = new byte[ connectionStringArray.Length + 2 ];
            data[0] = connectionNumber;
            Array.Copy( connectionStringArray, 0, data, 1, connectionStringArray.Length );
            data[data.Length - 1] = 0x00;

            int ResponseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_NTH_CONNECTION_INFO, data, data.Length );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Any non-zero first byte reads as running. The status is not checked.
        /// </summary>
        public RFIDStatus GetAutoSensStartupState( out bool running ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_AUTOSENS_STARTUP_STATE );
            running = (responseBuffer[0] == 0) ? false : true;
            return RFIDStatus.OK;
        }

        /// <summary>
        /// Sends 1 or 0 and reads the status from reply byte 0.
        /// </summary>
        public RFIDStatus SetAutoSensStartupState( bool Running ) {
            byte[] data = new byte[ 1 ];
            data[0] = (byte) (Running ? 1 : 0);
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_AUTOSENS_STARTUP_STATE, data, data.Length );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Sends the SSID and passcode as two zero-terminated UTF-8 strings. The receive timeout is
        /// raised to 60000 for this command and then restored to its previous value.
        /// </summary>
        public RFIDStatus SetWiFiConfiguration( string SSID, string Passcode ) {
            byte[] SSIDArray = System.Text.Encoding.UTF8.GetBytes( SSID );
            byte[] PasswordArray = System.Text.Encoding.UTF8.GetBytes( Passcode );
            byte[] data = new byte[ SSIDArray.Length + PasswordArray.Length + 2 ];
            Array.Copy( SSIDArray, data, SSIDArray.Length );
            data[SSIDArray.Length] = 0x00;
            Array.Copy( PasswordArray, 0, data, SSIDArray.Length + 1, PasswordArray.Length );
            data[SSIDArray.Length + PasswordArray.Length + 1] = 0x00;

            int SavedReceiveTimeout = client.ReceiveTimeout;
            client.ReceiveTimeout = 60000;  // can take a while

            int ResponseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_WIFI_CONFIG, data, data.Length );

            client.ReceiveTimeout = SavedReceiveTimeout;

            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Same trimming as GetConnectionInfo: status byte first, then the SSID text, then one
        /// trailing byte.
        /// </summary>
        public RFIDStatus GetWiFiConfiguration( out string SSID ) {
            int ResponseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_WIFI_CONFIG );
            SSID = System.Text.Encoding.UTF8.GetString( responseBuffer, 1, ResponseLength - 2 );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Needs six colon-separated hex fields. A wrong field count throws FormatException, while
        /// a field that fails to parse returns FAILED. "01:23:45:67:89:AB" becomes six raw bytes,
        /// followed by a zero, the UTF-8 pairing code and a closing zero.
        /// </summary>
        public RFIDStatus SetBluetoothConfiguration( string Address, string PairingCode ) {
            string[] hexValuesSplit = Address.Split( ':' );
            if (hexValuesSplit.Length != 6)
                throw new FormatException( "Address did not contain 6 fields" );
            Byte[] MacAddr = new Byte[ 6 ];
            try {
                for (int i = 0; i < MacAddr.Length; i++) {
                    string hex = hexValuesSplit[i];
                    MacAddr[i] = Byte.Parse( hex, System.Globalization.NumberStyles.HexNumber );
                }
            } catch {
                return RFIDStatus.FAILED;
            }

            // send the 6-byte MAC address followed by the pairing code
            byte[] PairingArray = System.Text.Encoding.UTF8.GetBytes( PairingCode );
            byte[] data = new byte[ MacAddr.Length + PairingArray.Length + 2 ];
            Array.Copy( MacAddr, data, MacAddr.Length );
            data[MacAddr.Length] = 0x00;
            Array.Copy( PairingArray, 0, data, MacAddr.Length + 1, PairingArray.Length );
            data[MacAddr.Length + PairingArray.Length + 1] = 0x00;
            int ResponseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_BLUETOOTH_CONFIG, data, data.Length );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Formats reply bytes 1 to length-2 as hex joined by colons, so six bytes give
        /// "01:23:45:67:89:AB".
        /// </summary>
        public RFIDStatus GetBluetoothConfiguration( out string Address ) {
            int ResponseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_BLUETOOTH_CONFIG );
            Address = BitConverter.ToString( responseBuffer, 1, ResponseLength - 2 );
            Address = Address.Replace( "-", ":" );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Fields default to zero and the current local time. The comma-separated text between the
        /// status byte and the last three bytes is then parsed. Any parse error or missing field
        /// zeroes reply byte 0, so the method returns FAILED.
        /// </summary>
        public RFIDStatus GetGPSData( out GPSData gpsData ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_GPS_READINGS );
            gpsData = new GPSData();
            gpsData.latitude = 0.0M;
            gpsData.longitude = 0.0M;
            gpsData.altitude = 0.0M;
            gpsData.gpsTime = DateTime.Now;
            gpsData.speed = 0.0M;
            gpsData.heading = 0.0M;

            try {
                // In the default layout, fields 0-2 are position and altitude, field 3 is the
                // time, and fields 4 and 5 are speed and heading. A 'v' or 'V' five bytes from the
                // end selects a layout where speed and heading are fields 3 and 4 and the time is
                // field 8.
                int utcFlag = 1;
                int gpsTimeIndex = 3;
                int statusOffset = 1;

                // if valid response is of type "v" or "V"
                if (responseBuffer[responseBufferLength - 5] == 0x76 ||
                    responseBuffer[responseBufferLength - 5] == 0x56) {
                    utcFlag = 0;
                    gpsTimeIndex = 8;
                }

                string strGpsData = System.Text.Encoding.UTF8.GetString( responseBuffer, statusOffset, responseBufferLength - statusOffset - 3 );
                strGpsData = strGpsData.Trim();

                string[] ary = strGpsData.Split( ',' );
                gpsData.latitude = decimal.Parse( ary[0] );
                gpsData.longitude = decimal.Parse( ary[1] );
                gpsData.altitude = decimal.Parse( ary[2] );
                gpsData.speed = decimal.Parse( ary[3 + utcFlag] );
                gpsData.heading = decimal.Parse( ary[4 + utcFlag] );

                if (ary[gpsTimeIndex].Trim() != string.Empty) {
                    string[] formats = {
                        "yyyy-MM-ddTHH:mm:ss.fff",
                        "yyyy-MM-ddTHH:mm:ss.ff",
                        "yyyy-MM-ddTHH:mm:ss"
                    };
                    // Accepts the time with three, two or no fractional digits. RoundtripKind
                    // keeps any zone marker in the text.
                    gpsData.gpsTime = DateTime.ParseExact( ary[gpsTimeIndex].Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind );
                }
            } catch (Exception ex) {
                Console.WriteLine( "Problem decoding GPS information." );
                Console.WriteLine( ex.ToString() );
                responseBuffer[0] = 0;
            }
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// The reply is a status byte followed by the same 5-byte layout that SetGPSConfiguration
        /// sends: rate at bytes 1-2, enable flags in byte 3 from 0x80 down to 0x04, and the include
        /// flag at byte 5.
        /// </summary>
        public RFIDStatus GetGPSConfiguration( out GPSConfig gpsConfig ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_GPS_CONFIGURATION );
            gpsConfig = new GPSConfig();
            gpsConfig.refresh_rate = (UInt16) ((responseBuffer[1] << 8) | (responseBuffer[2]));
            gpsConfig.include_in_data_stream = (responseBuffer[5] == 1) ? true : false;
            gpsConfig.location_enabled = ((responseBuffer[3] & 0x80) != 0) ? true : false;
            gpsConfig.elevation_enabled = ((responseBuffer[3] & 0x40) != 0) ? true : false;
            gpsConfig.speed_enabled = ((responseBuffer[3] & 0x20) != 0) ? true : false;
            gpsConfig.heading_enabled = ((responseBuffer[3] & 0x10) != 0) ? true : false;
            gpsConfig.gps_time_enabled = ((responseBuffer[3] & 0x08) != 0) ? true : false;
            gpsConfig.reader_time_enabled = ((responseBuffer[3] & 0x04) != 0) ? true : false;
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Packs the six enable flags into byte 2, 0x80 for location down to 0x04 for reader time.
        /// Byte 3 is zero.
        /// </summary>
        public RFIDStatus SetGPSConfiguration( GPSConfig gpsConfig ) {
            byte[] data = new byte[ 5 ];
            data[0] = (byte) ((gpsConfig.refresh_rate >> 8) & 0xFF);
            data[1] = (byte) (gpsConfig.refresh_rate & 0xFF);
            data[2] = 0x00;
            if (gpsConfig.location_enabled == true) data[2] |= 0x80;
            if (gpsConfig.elevation_enabled == true) data[2] |= 0x40;
            if (gpsConfig.speed_enabled == true) data[2] |= 0x20;
            if (gpsConfig.heading_enabled == true) data[2] |= 0x10;
            if (gpsConfig.gps_time_enabled == true) data[2] |= 0x08;
            if (gpsConfig.reader_time_enabled == true) data[2] |= 0x04;
            data[3] = 0x00;
            data[4] = (byte) ((gpsConfig.include_in_data_stream == true) ? 1 : 0);
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_GPS_CONFIGURATION, data, data.Length );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Values default to zero with no failure flag. On status 1, the comma-separated text
        /// between the status byte and the last byte supplies ten values. On another status, bytes
        /// 1-2 give a failure code. A parse error zeroes byte 0, so the method returns FAILED.
        /// </summary>
        public RFIDStatus GetIMUData( out IMUData iMUData ) {
            int responseBufferLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_IMU_READINGS );
            iMUData = new IMUData();
            iMUData.accelerometerX = 0.0M;
            iMUData.accelerometerY = 0.0M;
            iMUData.accelerometerZ = 0.0M;
            iMUData.gyroscopeX = 0.0M;
            iMUData.gyroscopeY = 0.0M;
            iMUData.gyroscopeZ = 0.0M;
            iMUData.magnetometerX = 0.0M;
            iMUData.magnetometerY = 0.0M;
            iMUData.magnetometerZ = 0.0M;
            iMUData.temperature = 0.0M;
            iMUData.readFailure = false;
            iMUData.failureCode = 0;

            try {
                if (responseBuffer[0] == 0x01) {
                    string strImuData = System.Text.Encoding.UTF8.GetString( responseBuffer, 1, responseBufferLength - 2 );
                    strImuData = strImuData.Trim();

                    string[] ary = strImuData.Split( ',' );
                    iMUData.accelerometerX = decimal.Parse( ary[0] );
                    iMUData.accelerometerY = decimal.Parse( ary[1] );
                    iMUData.accelerometerZ = decimal.Parse( ary[2] );
                    iMUData.gyroscopeX = decimal.Parse( ary[3] );
                    iMUData.gyroscopeY = decimal.Parse( ary[4] );
                    iMUData.gyroscopeZ = decimal.Parse( ary[5] );
                    iMUData.magnetometerX = decimal.Parse( ary[6] );
                    iMUData.magnetometerY = decimal.Parse( ary[7] );
                    iMUData.magnetometerZ = decimal.Parse( ary[8] );
                    iMUData.temperature = decimal.Parse( ary[9] );
                } else {
                    iMUData.readFailure = true;
                    iMUData.failureCode = (UInt16) ((responseBuffer[1] << 8) | (responseBuffer[2]));
                }
            } catch (Exception ex) {
                Console.WriteLine( "Problem decoding IMU information." );
                Console.WriteLine( ex.ToString() );
                responseBuffer[0] = 0;
            }
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// The reply is a status byte followed by the layout SetIMUConfiguration sends, with the
        /// version in the slot that the setter fills with zero. The rate is at bytes 2-3, flags in
        /// byte 4 from 0x80 down to 0x08, and the include flag at byte 6.
        /// </summary>
        public RFIDStatus GetIMUConfiguration( out IMUConfig imuConfig ) {
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_IMU_CONFIGURATION );
            imuConfig = new IMUConfig();
            imuConfig.version = responseBuffer[1];
            imuConfig.refreshRate = (UInt16) ((responseBuffer[2] << 8) | (responseBuffer[3]));
            imuConfig.accelerometerEnabled = ((responseBuffer[4] & 0x80) != 0) ? true : false;
            imuConfig.gyroscopeEnabled = ((responseBuffer[4] & 0x40) != 0) ? true : false;
            imuConfig.magnetometerEnabled = ((responseBuffer[4] & 0x20) != 0) ? true : false;
            imuConfig.thermometerEnabled = ((responseBuffer[4] & 0x10) != 0) ? true : false;
            imuConfig.reader_time_enabled = ((responseBuffer[4] & 0x08) != 0) ? true : false;
            imuConfig.includeInDataStream = (responseBuffer[6] == 1) ? true : false;
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Packs the five enable flags into byte 3, 0x80 for the accelerometer down to 0x08 for
        /// reader time. Bytes 0 and 4 are zero.
        /// </summary>
        public RFIDStatus SetIMUConfiguration( IMUConfig imuConfig ) {
            byte[] data = new byte[ 6 ];
            data[0] = 0x00;
            data[1] = (byte) ((imuConfig.refreshRate >> 8) & 0xFF);
            data[2] = (byte) (imuConfig.refreshRate & 0xFF);
            data[3] = 0x00;
            if (imuConfig.accelerometerEnabled == true) data[3] |= 0x80;
            if (imuConfig.gyroscopeEnabled == true) data[3] |= 0x40;
            if (imuConfig.magnetometerEnabled == true) data[3] |= 0x20;
            if (imuConfig.thermometerEnabled == true) data[3] |= 0x10;
            if (imuConfig.reader_time_enabled == true) data[3] |= 0x08;
            data[4] = 0x00;
            data[5] = (byte) ((imuConfig.includeInDataStream == true) ? 1 : 0);
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.SET_IMU_CONFIGURATION, data, data.Length );
            return (responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Bit flags for RegionInfo.availableModules. GetRegionNameList tests RI_M701 for MTYPE_01
        /// and RI_M200 for any other module type.
        /// </summary>
        private static byte RI_M701 = 0x01;
        private static byte RI_M200 = 0x02;
        /// <summary>
        /// Pairs a region code with the module bits it is offered on.
        /// </summary>
        private class RegionInfo {
            public RegionInfo( byte rc, byte am ) {
                regionCode = rc;
                availableModules = am;
            }

            public byte regionCode;
            public byte availableModules;
        }
        /// <summary>
        /// Names match without regard to case. The codes must stay unique, because
        /// RegionCodeToNameMap is built from this map by ToDictionary, which throws
        /// ArgumentException on a duplicate key while the type initializes.
        /// </summary>
        private static Dictionary<string, RegionInfo> NameToRegionCodeMap = new Dictionary<string, RegionInfo>( StringComparer.OrdinalIgnoreCase ) {
            { "Australia/New Zealand", new RegionInfo( 0x33, RI_M200 ) },
            { "Bangladesh", new RegionInfo( 0x46, RI_M701 ) },
            { "Brazil", new RegionInfo( 0x34, RI_M200 ) },
            { "China (840.5-844.5)", new RegionInfo( 0x01, RI_M701 ) },
            { "China (920.5-924.5)", new RegionInfo( 0x02, (byte) (RI_M701 | RI_M200) ) },
            { "Europe", new RegionInfo( 0x04, (byte) (RI_M701 | RI_M200) ) },
            { "Europe 2", new RegionInfo( 0x35, RI_M200 ) },
            { "Hong Kong", new RegionInfo( 0x47, RI_M701 ) },
            { "India", new RegionInfo( 0x36, RI_M200 ) },
            { "Indonesia", new RegionInfo( 0x48, (byte) (RI_M701 | RI_M200) ) },
            { "Israel", new RegionInfo( 0x37, RI_M200 ) },
            { "Japan", new RegionInfo( 0x32, (byte) (RI_M701 | RI_M200) ) },
            { "Korea", new RegionInfo( 0x16, (byte) (RI_M701 | RI_M200) ) },
            { "Malaysia", new RegionInfo( 0x49, (byte) (RI_M701 | RI_M200) ) },
            { "Philippines", new RegionInfo( 0x4D, RI_M200 ) },
            { "Singapore", new RegionInfo( 0x4A, (byte) (RI_M701 | RI_M200) ) },
            { "Taiwan", new RegionInfo( 0x38, RI_M200 ) },
            { "Thailand", new RegionInfo( 0x4B, (byte) (RI_M701 | RI_M200) ) },
            { "US/Canada/Mexico", new RegionInfo( 0x08, (byte) (RI_M701 | RI_M200) ) },
            { "Vietnam", new RegionInfo( 0x4C, (byte) (RI_M701 | RI_M200) ) },
            { "Custom", new RegionInfo( 0xFE, RI_M200 ) }
        };

        /// <summary>
        /// Reverse lookup built from the name map, so adding a region there updates both
        /// directions.
        /// </summary>
        private static Dictionary<byte, string> RegionCodeToNameMap = NameToRegionCodeMap.ToDictionary( x => x.Value.regionCode, x => x.Key );

        /// <summary>
        /// An unknown code makes the indexer throw KeyNotFoundException, which is swallowed, so ""
        /// comes back. GetRegionSetting treats that "" as a failure.
        /// </summary>
        public static string GetRegionName( byte regionCode ) {
            string result = "";
            try {
                result = RegionCodeToNameMap[regionCode];
            } catch (Exception) {
            }
            return result;
        }

        /// <summary>
        /// An unknown name gives 0xFF. Matching ignores case, so "japan" gives 0x32.
        /// </summary>
        public static Byte GetRegionCode( string regionName ) {
            Byte result = 0xFF;
            try {
                result = NameToRegionCodeMap[regionName].regionCode;
            } catch (Exception) {
            }
            return result;
        }

        /// <summary>
        /// Filters the region table by module bit. MTYPE_01 yields 13 names and any other type
        /// yields 18, with 10 names in both lists.
        /// </summary>
        public static string[] GetRegionNameList( MODULE_TYPE modType ) {
            byte testMod = (modType == MODULE_TYPE.MTYPE_01 ? RI_M701 : RI_M200);

            return NameToRegionCodeMap
            .Where( item => ((item.Value.availableModules & testMod) != 0) )
            .Select( item => item.Key )
            .ToArray();
        }

        /// <summary>
        /// Builds a payload of the register id, the length of registerData and then registerData.
        /// GetSjcSetup sends 07 02 16 0B. The whole reply is copied out, but the status is OK only
        /// for a 16-byte reply.
        /// </summary>
        protected RFIDStatus GetRegisterContents( byte registerId, byte[] registerData, out byte[] registerContents ) {

            // build payload
            byte[] payload = new byte[ registerData.Length + 2 ];
            payload[0] = registerId;                    // register ID
            payload[1] = (byte) registerData.Length;    // register read length
            for (int ii = 0; ii < registerData.Length; ii++)
                payload[ii + 2] = registerData[ii];

            // do read
            int responseLength = client.SendMessage( ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller, (byte) SensorCommands.GET_MODULE_REGISTER_INFO, payload, payload.Length );

            if (responseLength > 0)
                registerContents = new byte[ responseLength ];
            else
                registerContents = new byte[ 0 ];

            // return result
            Array.Copy( responseBuffer, registerContents, registerContents.Length );
            return (responseLength == 16) ? RFIDStatus.OK : RFIDStatus.FAILED;
        }

        /// <summary>
        /// Sign-extends a big-endian 16-bit value. FF 9C becomes 0xFF9C, and setting the upper bits
        /// gives -100; 0A BE stays 2750.
        /// </summary>
        private static int ToSignedInt( byte b1, byte b2 ) {
            int retVal = (b1 << 8) | (b2);
            if ((retVal & 0x8000) != 0) {
                retVal = retVal | unchecked((int) 0xFFFF0000);
            }
            return retVal;
        }

        /// <summary>
        /// Reads four bytes big-endian from startLoc, so 00 00 1F 90 gives 8080. The buffer must
        /// have startLoc+3 in range.
        /// </summary>
        private static UInt32 ToUnsignedInt( byte[] buf, int startLoc ) {
            return (UInt32) ((buf[startLoc] << 24) | (buf[startLoc + 1] << 16) | (buf[startLoc + 2] << 8) | (buf[startLoc + 3]));
        }
        #endregion
    }

    }
