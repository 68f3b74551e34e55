/*
 * Drives a USB HID collector through 65-byte reports: it builds command reports, sends them one at
 * a time, parses the replies and turns collected records into saved per-sensor data that is
 * exported and may be uploaded. Write sends only while no command is in flight and otherwise
 * queues; the write callback starts a one-shot timer, and DataRead stops it, dispatches on the
 * reply's command byte and sends the next queued command. A collection starts with a status
 * request whose reply sets the counts that size the queued note and error reads, and finalization
 * runs once every expected reply is counted. FindDevice must succeed before any command, and
 * LoadSettings must have run before insertion or finalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HidLibrary;

namespace Desktop.Classes
{
    using System.Windows.Forms;
    using System.Net;
    using System.IO;

    public partial class Syrevex
    {
        /// <summary>
        /// Vendor and product IDs passed to HidDevices.Enumerate; FindDevice opens a device only
        /// when exactly one matches both.
        /// </summary>
        private const int SYREVEX_VID = 0x04d8;
        private const int SYREVEX_PID = 0xf9c6;
        public const string AllSensors = "All Sensors";
        public const string AllCashRegisters = "All Cash Registers";

        /// <summary>
        /// Set through Initialize(ApplicationType); USBConfigurator changes how status replies,
        /// note reads and insertion are handled, and every other value takes the default path.
        /// </summary>
        public enum ApplicationType
        {
            Unknown,
            EasyReport,
            Agent,
            USBConfigurator
        }

        /// <summary>
        /// Returned by GetDeviceType from the byte a GetDevType reply carries; any byte other than
        /// the two known device codes maps to Basic.
        /// </summary>
        public enum DevType
        {
            Basic,
            TCPIP,
            GPRS
        };
        /// <summary>
        /// Selects whether UpdateSensor_Phase1 adds a record as data through AddRec or as an error
        /// through AddErr.
        /// </summary>
        public enum RecType
        {
            Regular,
            Error
        };


        /// <summary>
        /// Offsets into collectorSettings, which holds a status reply shifted down by one byte, so
        /// each value sits at reply index offset + 1; both SetSettings overloads write at the same
        /// offset + 1 positions. Low/High pairs are 16-bit little-endian: StoredNotesLow 0x2C with
        /// StoredNotesHigh 0x01 gives 300.
        /// </summary>
        public enum Status
        {
            SensorsOnline = 1,
            StoredNotesLow = 2,
            StoredNotesHigh = 3,
            SensorAutoErase = 4,
            ClockAutoSync = 5,
            RFSyncPeriodLow = 6,
            RFSyncPeriodHigh = 7,
            SoundAlarmPeriodLow = 8,
            SoundAlarmPeriodHigh = 9,
            CollectorFirmwareVersion = 10,
            CollectorFirmwareSubversion = 11,
            /// <summary>
            /// Ten bytes, offsets 12 to 21 inclusive.
            /// </summary>
            DeviceDescriptionStart = 12,
            DeviceDescriptionEnd = 21,
            BeepWhenCrossing = 22,
            NotEraseCollectorMemory = 23,
            UploadIntervalLow = 24,
            UploadIntervalHigh = 25,
            /// <summary>
            /// These six fields map to bytes 59 to 64 of a SetSettings report.
            /// </summary>
            TimeHours = 58,
            TimeMinutes = 59,
            TimeSeconds = 60,
            DateDay = 61,
            DateMonth = 62,
            DateYear = 63
        };

        /// <summary>
        /// Offsets in a TCP/IP settings reply; as with Status, the byte read is reply[offset + 1].
        /// Multi-byte fields are little-endian: the name ending in 4 or Low marks the lowest byte
        /// and the name ending in 1 or High the highest, so RemoteServerIP4 at 2 and
        /// RemoteServerIP1 at 5 cover reply bytes 3 to 6, with byte 6 holding the first octet of
        /// the dotted address.
        /// </summary>
        public enum TCPIPsettings
        {
            DHCPEnabled = 1,
            RemoteServerIP4 = 2,
            RemoteServerIP1 = 5,
            RemoteServerPort2 = 6,
            RemoteServerPort1 = 7,
            FactoryNumber4 = 8,
            FactoryNumber1 = 11,
            LocalIP4 = 12,
            LocalIP1 = 15,
            IPMask4 = 16,
            IPMask1 = 19,
            IPGateway4 = 20,
            IPGateway1 = 23,
            UploadIntervalLow = 24,
            UploadIntervalHigh = 25,
            /// <summary>
            /// Six MAC bytes, offsets 26 to 31, copied in order into CollectorMac.
            /// </summary>
            CollectorMacLow = 26,
            CollectorMacHigh = 31,
            IncomingPresetLow = 32,
            IncomingPresetHigh = 35,
            OutgoingPresetLow = 36,
            OutgoingPresetHigh = 39,
            TotalInPresetLow = 40,
            TotalInPresetHigh = 43,
            RelayOnTimeLow = 44,
            RelayOnTimeHigh = 45,
            IncomingAction = 46,
            OutgoingAction = 47,
            TotalInAction = 47

        };
        /// <summary>
        /// The first GPRS reply uses the same offsets as the TCP/IP reply for server address and
        /// port.
        /// </summary>
        public enum GPRSsettings1
        {
            RemoteServerIP4 = 2,
            RemoteServerIP1 = 5,
            RemoteServerPort2 = 6,
            RemoteServerPort1 = 7

        };
        /// <summary>
        /// Inclusive byte ranges of three zero-terminated ASCII fields in the second GPRS reply and
        /// request: 31 bytes of access point name, then 16 each for user name and password, which
        /// together with the report ID and command byte fill all 65 bytes.
        /// </summary>
        public enum GPRSsettings2
        {
            APNASCIIFirst = 1,
            APNASCIILast = 31,
            GPRSNameFirst = 32,
            GPRSNameLast = 47,
            GPRSPassFirst = 48,
            GPRSPassLast = 63

        };

        #region HID stuff

        /// <summary>
        /// The one opened collector; null until FindDevice finds exactly one match. It is kept
        /// after removal, and FindDevice returns true early while it still reports connected or
        /// open.
        /// </summary>
        private static HidDevice collector;
        /// <summary>
        /// Created once in FindDevice and passed to every Write: the write callback starts the
        /// timeout and the read callback receives the reply.
        /// </summary>
        private static HidDevice.ReadCallback rc;
        private static HidDevice.WriteCallback wc;

        /// <summary>
        /// Command byte of the report last sent, kept for the timeout log message.
        /// </summary>
        private static byte lastCmd = 0;

        /// <summary>
        /// Device-type codes that arrive in byte 2 of a GetDevType reply.
        /// </summary>
        const byte _DeviceTypeTCPIP = 0xAA;
        const byte _DeviceTypeGPRS = 0xAB;

        /// <summary>
        /// Filler for every report byte a command does not use.
        /// </summary>
        const byte _NOT_USED = 0xff;
        /// <summary>
        /// Replies carrying this code are accepted and otherwise ignored.
        /// </summary>
        const byte _LED_TOGGLE = 0x80;

        /// <summary>
        /// Command codes go in byte 1 of each 65-byte report, after report ID 0 in byte 0; DataRead
        /// dispatches replies on the same code found at Data[1].
        /// </summary>
        const byte _GetStatus = 4;
        const byte _SetSettings = 5;
        const byte _ReadStoredNote = 6;
        const byte _ReadTodayData = 7;
        const byte _ReadStoredError = 8;
        const byte _ReadTodayError = 9;
        const byte _ReadAllowCounterList = 10;
        const byte _DeleteSerialsFromList = 11;
        const byte _CheckNewConnection = 12;
        const byte _AddNewSerialToList = 13;
        const byte _GetDevType = 14;
        const byte _GetTCPIPsettings = 15;
        const byte _GetGPRSsettings1 = 16;
        const byte _GetGPRSsettings2 = 17;
        const byte _SetTCPIPsettings = 18;
        const byte _SetGPRSsettings1 = 19;
        const byte _SetGPRSsettings2 = 20;
        const byte _ReadAllowCounterPage = 21;
        const byte _ConnectNewSensor = 25;

        /// <summary>
        /// GetAllowedSerials_Reply reads up to 10 serials straight from the list reply and switches
        /// to paged reads of 15 per page above that.
        /// </summary>
        const int _OldSerialsCountLimit = 10;
        const int _NewSerialsCountLimit = 15;

        /// <summary>
        /// 65-byte copy of the last status reply shifted down one byte (see Status); created in
        /// FindDevice and read back by the private SetSettings.
        /// </summary>
        static byte[] collectorSettings;

        /// <summary>
        /// True when no command is in flight: Write sends only while it is true and clears it, and
        /// DataRead, the timeout and insertion set it again.
        /// </summary>
        static bool ready = false;
        /// <summary>
        /// Expected counts from the last status reply, followed by running counts of note and error
        /// replies; ReadNote_Reply finishes a collection when all four running counts reach their
        /// expected values.
        /// </summary>
        static int StoredNotesCount = 0;
        static int ConnectedCount = 0;
        static int StoredNotesRead = 0;
        static int TodayNotesRead = 0;
        static int StoredErrorRead = 0;
        static int TodayErrorRead = 0;

        /// <summary>
        /// Raw device-type byte from the last GetDevType reply; it stays 0 until one arrives, which
        /// GetDeviceType reports as Basic.
        /// </summary>
        static int DeviceType = 0;

        /// <summary>
        /// All known sensors: filled by LoadSensors and extended during finalization when a record
        /// names an unknown serial.
        /// </summary>
        public static List<Sensor> sensorsList = new List<Sensor>();
        public static List<Sensor> onlineSensors = new List<Sensor>();
        /// <summary>
        /// Valid today's records gathered during a read, handed to the sensors callback and cleared
        /// at finalization.
        /// </summary>
        public static List<Record> onlineRecords = new List<Record>();

        /// <summary>
        /// While true, ReadNote_Reply drops note replies without counting them; it is set during
        /// finalization and while a valid record is handled, and cleared by removal, insertion and
        /// the timeout.
        /// </summary>
        public static bool readingRecords = false;


        /// <summary>
        /// Commands waiting for the collector to become ready, sent first-in first-out from
        /// DataRead; recreated by FindDevice and cleared on removal.
        /// </summary>
        static List<byte[]> cmdQueue;

        /// <summary>
        /// Valid records and valid error records accumulated across one collection and emptied by
        /// finalization.
        /// </summary>
        static List<Record> tmpRecList;
        static List<Record> tmpErrList;

        /// <summary>
        /// Cached working directory set by GetWorkingDirectory; LoadSettings reads it directly.
        /// </summary>
        static string m_WorkDir;
        public static Settings CurrentSettings;
        /// <summary>
        /// Upload targets for the current collection, set by Collect(AutoImportOptions) and tested
        /// as bit flags after export.
        /// </summary>
        private static AutoImportOptions aio;

        /// <summary>
        /// Erases the collector; the reply to this code runs the memory-cleared callback.
        /// </summary>
        const byte _ClearCollectorMemory = 0x6f;

        /// <summary>
        /// Reply code the collector uses to report an error; DataRead only logs it.
        /// </summary>
        const byte _Error = 0x81;
        public const int DefaultInterval = 30000;

        /// <summary>
        /// One-shot timer started when a write completes and stopped by the reply; if it elapses
        /// first, usbTimeout_Elapsed gives up on the command.
        /// </summary>
        private static System.Timers.Timer usbTimeout;
        /// <summary>
        /// Timer interval in milliseconds, so 500000 is 500 seconds; every TimeoutStop restores
        /// this value.
        /// </summary>
        public static double DefaultUsbTimeout = 500000;

        /// <summary>
        /// UI callbacks; each MainForm wrapper below checks for null before calling, so any of them
        /// may be left unset.
        /// </summary>
        public static Task collectorInsertedVoid;
        public static Task collectorRemovedVoid;
        public static Task serialSearchComplete;
        public static TaskLongA serialsListUpdateVoid;
        public static Task memoryClearVoid;
        public static TaskByteA updateFormVoid;
        public static TaskRecordL updateSensorsVoid;
        public static TaskString updateLogVoid;

        public static Delegate collectorRemovedVoid2;

        /// <summary>
        /// One-shot action run if the current command times out; Write sets it for
        /// CheckNewConnection, and usbTimeout_Elapsed runs it and clears it.
        /// </summary>
        private static Task usbTimeoutHandler;

        /// <summary>
        /// Capacity of allowedSerialNumbers; a zero entry marks an empty slot.
        /// </summary>
        public const int MAX_SERIAL_NUMBERS = 64;
        static long[] allowedSerialNumbers = new long[MAX_SERIAL_NUMBERS];

        /// <summary>
        /// Serial the last CheckNewConnection looks for. searchSerialResult ends as that serial
        /// when the reply matches, -1 when a different serial answers, and 0 when the command times
        /// out.
        /// </summary>
        static long searchSerial;
        public static long searchSerialResult = 0;

        /// <summary>
        /// Network settings parsed from TCP/IP and GPRS replies and sent back by SetTCPIPsettings
        /// and SetGPRSsettings1; the address fields are null until a reply or the caller assigns
        /// them.
        /// </summary>
        public static bool _TCPIPAutoGetSettings;
        public static IPAddress _TCPIPRemoteServerIP;
        public static uint _TCPIPRemoteServerPort;
        public static ulong _TCPIPFactoryNumber;
        public static IPAddress _TCPIPLocalIP;
        public static IPAddress _TCPIPLocalMask;
        public static IPAddress _TCPIPLocalGateway;
        public static uint _TCPIPUploadInterval = 1;

        /// <summary>
        /// Parsed from the second GPRS reply and written by SetGPRSsettings2; null until assigned.
        /// </summary>
        public static string _GPRSAccessPointName;
        public static string _GPRSUsername;
        public static string _GPRSPassword;

        private static ApplicationType currentAppType = ApplicationType.Unknown;

        /// <summary>
        /// Set after the first status reply in the configurator, so the collector's settings and
        /// the clock are pushed back only once per process.
        /// </summary>
        private static bool FirstStatusReceived = false;


        /// <summary>
        /// Call before FindDevice so that status replies, note reads and insertion take the branch
        /// for this application.
        /// </summary>
        public static void Initialize(ApplicationType at)
        {
            currentAppType = at;
        }

        /// <summary>
        /// DeviceType is set only by a GetDevType reply, so GetDevType must have been answered
        /// before this reports anything but Basic.
        /// </summary>
        public static DevType GetDeviceType()
        {
            switch (DeviceType) {
                case _DeviceTypeGPRS:
                    return DevType.GPRS;
                case _DeviceTypeTCPIP:
                    return DevType.TCPIP;
                default:
                    return DevType.Basic;
            }
        }

        public static void SetSerialSearchCompleteCallback(Task serialSearchCompleted)
        {
            serialSearchComplete = serialSearchCompleted;
        }

        /// <summary>
        /// Stores the UI callbacks the MainForm wrappers call; any argument may be null to turn
        /// that notification off.
        /// </summary>
        public static void Initialize(Task collectorInserted, Task collectorRemoved, TaskLongA serialsListUpdate, TaskByteA updateForm, TaskRecordL updateSensors, TaskString updateLog, Task memoryClear)
        {
            collectorInsertedVoid = collectorInserted;
            collectorRemovedVoid = collectorRemoved;
            serialsListUpdateVoid = serialsListUpdate;
            updateFormVoid = updateForm;
            updateSensorsVoid = updateSensors;
            updateLogVoid = updateLog;
            memoryClearVoid = memoryClear;
        }

        /// <summary>
        /// Opens the collector and wires its events and callbacks. A true ready flag returns at
        /// once, and an enabled timer means a command is in flight, so that case returns false
        /// without touching the device.
        /// </summary>
        public static bool FindDevice()
        {
            if (isReady()) return true;
            if (usbTimeout != null && usbTimeout.Enabled) return false;

            HidDevice[] list = HidDevices.Enumerate(SYREVEX_VID, SYREVEX_PID);
            ready = false;
            if (collector != null && (collector.IsConnected || collector.IsOpen))
                return true;

            // Zero or several matching devices leave ready false and return false; only a single
            // match is opened.
            if (list.Length == 1) {
                collector = list[0];
                // The timer is created disabled; the write callback enables it.
                usbTimeout = new System.Timers.Timer();
                usbTimeout.AutoReset = false;
                usbTimeout.Interval = DefaultUsbTimeout;
                usbTimeout.Elapsed += new System.Timers.ElapsedEventHandler(usbTimeout_Elapsed);
                usbTimeout.Enabled = false;
                collector.Open();
                collector.MonitorDeviceEvents = true;
                collector.Removed += new HidDevice.RemovedEventHandler(collector_Removed);
                collector.Inserted += new HidDevice.InsertedEventHandler(collector_Inserted);
                // A fresh queue and fresh record lists drop anything left from a previous device.
                cmdQueue = new List<byte[]>();
                tmpRecList = new List<Record>();
                tmpErrList = new List<Record>();
                // ready becomes true only when Open succeeded, so a device that fails to open
                // makes FindDevice return false.
                if (collector.IsOpen) {
                    collectorSettings = new byte[65];
                    rc = new HidDevice.ReadCallback(DataRead);
                    wc = new HidDevice.WriteCallback(DataSend);
                    ready = true;
                }
            }
            return ready;
        }

        public static void Close()
        {
        }

        /// <summary>
        /// Replacing the timer, not just stopping it, also restores DefaultUsbTimeout, so a longer
        /// interval set by Write for one command lasts only until that command's reply or timeout.
        /// </summary>
        private static void TimeoutStop()
        {
            usbTimeout.Stop();
            usbTimeout = new System.Timers.Timer();
            usbTimeout.AutoReset = false;
            usbTimeout.Interval = DefaultUsbTimeout;
            usbTimeout.Elapsed += new System.Timers.ElapsedEventHandler(usbTimeout_Elapsed);
            usbTimeout.Enabled = false;
        }

        private static void TimeoutStart()
        {
            usbTimeout.Enabled = true;
            usbTimeout.Start();
        }

        /// <summary>
        /// Runs when a command got no reply in time: runs and clears the one-shot handler, clears
        /// readingRecords and sets ready so the next Write sends at once. Queued commands are not
        /// sent from here; they go out after the next successful reply.
        /// </summary>
        private static void usbTimeout_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (usbTimeoutHandler != null) {
                usbTimeoutHandler();
                usbTimeoutHandler = null;
            }
            readingRecords = false;
            Log("USB operation timed out. cmd={0}", lastCmd);
            Close();
            TimeoutStop();
            ready = true;
        }

        /// <summary>
        /// Gets and sets the current timer's interval in milliseconds; FindDevice must have created
        /// the timer, and TimeoutStop sets it back to DefaultUsbTimeout.
        /// </summary>
        public static double Timeout
        {
            get
            {
                return usbTimeout.Interval;
            }
            set
            {
                usbTimeout.Interval = value;
            }
        }

        public static void Collect(AutoImportOptions opt)
        {
            aio = opt;
            Collect();
        }

        /// <summary>
        /// Queues a status request and a stored-note read with index -1. Outside the configurator
        /// that read is a marker: when the status reply arrives, DataRead removes it and queues the
        /// real reads sized by the new counts. Nothing happens unless the collector is ready.
        /// </summary>
        private static void Collect()
        {
            if (isReady()) {
                GetStatus();
                GetStoredNote(-1);
            }
        }

        /// <summary>
        /// Queues every note and error read for the counts of the last status reply, highest index
        /// first: stored notes, today's data, stored errors, then today's errors. The read counters
        /// are zeroed first so ReadNote_Reply counts only this batch.
        /// </summary>
        public static void GetNotes()
        {
            StoredNotesRead = 0;
            TodayNotesRead = 0;
            StoredErrorRead = 0;
            TodayErrorRead = 0;
            // The configurator reads only today's data: its stored count is forced to 0, and
            // ReadNote_Reply fills in TodayErrorRead because today's errors are never requested
            // here.
            if (currentAppType == ApplicationType.USBConfigurator) {
                StoredNotesCount = 0;
            }
            // With 2 stored notes and 1 connected sensor this queues stored notes 1 and 0, today's
            // data 0, stored errors 1 and 0 and today's error 0, six requests in all.
            for (int i = StoredNotesCount; i > 0; i--) {
                GetStoredNote(i - 1);
            }
            for (int i = ConnectedCount; i > 0; i--) {
                GetTodayData(i - 1);
            }
            for (int i = StoredNotesCount; i > 0; i--) {
                GetStoredError(i - 1);
            }
            if (currentAppType != ApplicationType.USBConfigurator) {
                for (int i = ConnectedCount; i > 0; i--) {
                    GetTodayError(i - 1);
                }
            }
            // With both counts zero no read is queued, so ReadNote_Reply never reaches
            // finalization for this status.
            if (StoredNotesCount == 0 && ConnectedCount == 0) {
                Log("No data to read. Collector has no stored notes and no records from connected sensors.");
                Close();
            } else if (StoredNotesCount > 0 || ConnectedCount > 0) {
                if (currentAppType == ApplicationType.USBConfigurator) {
                    Log("Collector has {0} today's notes.", ConnectedCount);
                } else {
                    Log("Collector has {0} stored notes and {1} today's notes.", StoredNotesCount, ConnectedCount);
                }
            }
        }

        /// <summary>
        /// Handles a re-inserted collector: marks it ready, pushes the stored settings outside the
        /// configurator (with the clock when time sync is on), then tells the UI. CurrentSettings
        /// must be loaded by then.
        /// </summary>
        private static void collector_Inserted()
        {
            readingRecords = false;
            ready = true;

            if (currentAppType == ApplicationType.USBConfigurator) {
            } else {
                SetSettings(CurrentSettings.m_ClearAfterReading, 
                    CurrentSettings.m_AutoTimeDateSync, 
                    (int)CurrentSettings.sensorQueryInterval, 
                    (int)CurrentSettings.alarmThreshold,
                    CurrentSettings.beepWhenCrossing);
            }

            MainFormOnlineCollectors();
        }

        /// <summary>
        /// Resets the counts and drops queued commands so none is sent to a later device; ready
        /// stays false until the collector returns.
        /// </summary>
        private static void collector_Removed()
        {
            StoredNotesCount = 0;
            ConnectedCount = 0;
            cmdQueue.Clear();
            Log("Collector removed.");
            MainFormCollectorRemoved();
            ready = false;
            readingRecords = false;
        }

        public static bool isReady()
        {
            return ready;
        }

        /// <summary>
        /// Assembles the found serial from reply bytes 2 to 5, low byte first: 0x39, 0x30, 0x00,
        /// 0x00 give 12345.
        /// </summary>
        private static void CheckNewConnection_Reply(byte[] reply)
        {
            long snRead;
            int ptr = 1;
            byte sn0 = reply[++ptr];
            int sn1sn0 = sn0 + (reply[++ptr] << 8);
            int sn2sn1sn0 = sn1sn0 + (reply[++ptr] << 16);
            snRead = sn2sn1sn0 + (reply[++ptr] << 24);
            if (snRead == searchSerial) {
                Log("Found sensor with serial = {0}", snRead);
                searchSerialResult = snRead;
            } else {
                Log("Found sensor with wrong serial = {0} != {1}", snRead, searchSerial);
                searchSerialResult = -1;
            }
        }

        /// <summary>
        /// Handles the allowed-serials list reply, whose serial count is in byte 2.
        /// </summary>
        private static void GetAllowedSerials_Reply(byte[] reply)
        {
            int countSerials = 0;
            int b = 2;
            int i = 0;

            countSerials = reply[b++];
            // More than 10 serials do not fit in one reply, so they are read in pages of 15; the
            // page count rounds up so a partial last page is read too.
            if (countSerials > _OldSerialsCountLimit) {
                // For 32 serials this is (32 + 14) / 15 = 3 pages; 15 serials give 1 page.
                int imax = (countSerials + _NewSerialsCountLimit - 1) / _NewSerialsCountLimit;
                ReadSerialsPages(imax);

            } else {
                // Clears every slot so serials from an earlier, longer list do not remain.
                for (i = 0; i < allowedSerialNumbers.Length; i++) {
                    allowedSerialNumbers[i] = 0;
                }
                // Serial bytes start at reply[3], four per serial, low byte first; 10 serials take
                // bytes 3 to 42.
                b = 2;
                for (i = 0; i < countSerials; i++) {
                    byte sn0 = reply[++b];
                    byte sn1 = reply[++b];
                    byte sn2 = reply[++b];
                    byte sn3 = reply[++b];
                    long sn = sn0 + (sn1 << 8) + (sn2 << 16) + (sn3 << 24);
                    allowedSerialNumbers[i] = sn;
                }
                MainFormUpdateSerialsList(allowedSerialNumbers);
            }
        }

        /// <summary>
        /// Copies reply[2..] into collectorSettings[1..], then derives the note counts from it. In
        /// the configurator this reply also drives the rest of the read: it pushes the settings
        /// back once and then queues the notes.
        /// </summary>
        private static void GetStatus_Reply(byte[] reply)
        {
            for (int i = 1; i < reply.Length - 1; i++) {
                collectorSettings[i] = reply[i + 1];
            }
            // The stored count is 16-bit, up to 65535, which fits GetStoredNote's two index bytes;
            // the connected count is one byte, which fits GetTodayData's single index byte.
            StoredNotesCount = collectorSettings[(byte)Status.StoredNotesLow] + (collectorSettings[(byte)Status.StoredNotesHigh] << 8);
            ConnectedCount = collectorSettings[(byte)Status.SensorsOnline];

            // Lists from the previous status are dropped so the UI and finalization see only this
            // read.
            onlineSensors.Clear();
            onlineRecords.Clear();


            if (currentAppType == ApplicationType.USBConfigurator) {
                if (!FirstStatusReceived) {
                    // The private overload writes back the settings just read together with the
                    // current clock, so the collector keeps its values and its time is synced.
                    SetSettings();
                    FirstStatusReceived = true;
                }
            }

            MainFormUpdate(collectorSettings);

            if (currentAppType == ApplicationType.USBConfigurator) {
                // GetNotes runs after the form update and uses the counts parsed above.
                GetNotes();
            }
        }
        /// <summary>
        /// Counts one note or error reply and starts finalization once every expected reply has
        /// been counted.
        /// </summary>
        private static void ReadNote_Reply(byte[] reply)
        {
            bool bReg = false, bErr = false;
            Record r;
            r = new Record(reply, 24);
            // A reply arriving while readingRecords is set is dropped uncounted, so the completion
            // check cannot fire again during finalization.
            if (readingRecords) {
                return;
            }

            if (r.isValid) {
                readingRecords = true;
            }

            // Byte 1 is the command code. Every reply counts toward its counter whether or not its
            // record is valid; only valid records are kept.
            switch (reply[1]) {
                // Only valid today's records go to onlineRecords for the UI.
                case _ReadTodayData:
                    TodayNotesRead++;
                    if (r.isValid) {
                        onlineRecords.Add(r);
                    }
                    bReg = true;
                    break;
                case _ReadStoredNote:
                    StoredNotesRead++;
                    bReg = true;
                    break;
                case _ReadStoredError:
                    StoredErrorRead++;
                    bErr = true;
                    break;
                case _ReadTodayError:
                    TodayErrorRead++;
                    bErr = true;
                    break;
                // An unknown code resets all counters, so the current collection cannot complete
                // from the replies counted so far.
                default:
                    TodayNotesRead = 0;
                    StoredNotesRead = 0;
                    StoredErrorRead = 0;
                    TodayErrorRead = 0;
                    readingRecords = false;
                    return;
            }

            if (bReg && r.isValid) {
                tmpRecList.Add(r);
            } else if (bErr && r.isValid) {
                tmpErrList.Add(r);
            }

            // The configurator never requests today's errors, so their count is set to the
            // expected value to let the check below pass.
            if (currentAppType == ApplicationType.USBConfigurator) {
                TodayErrorRead = ConnectedCount;
            }

            // Completion needs all four pairs equal. With 2 stored notes and 1 connected sensor,
            // after six replies stored 2 = 2, today 1 = 1, stored errors 2 = 2 and today errors 1
            // = 1. Counters are zeroed before finalizing so later replies start a new count.
            if (StoredNotesCount == StoredNotesRead && ConnectedCount == TodayNotesRead && StoredNotesCount == StoredErrorRead && ConnectedCount == TodayErrorRead) {
                if (currentAppType == ApplicationType.USBConfigurator) {
                    Log("Finished reading {0} today's notes.", TodayNotesRead);
                } else {
                    Log("Finished reading {0} stored notes and {1} today's notes.", StoredNotesRead, TodayNotesRead);
                }
                StoredNotesRead = 0;
                TodayNotesRead = 0;
                StoredErrorRead = 0;
                TodayErrorRead = 0;
                if (currentAppType == ApplicationType.USBConfigurator) {
                    FinalizeRecordRead_2();
                } else {
                    FinalizeRecordRead_1();
                }
            }
            readingRecords = false;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive string match; returns the first sensor with that
        /// serial or null.
        /// </summary>
        private static Sensor FindBySerial(string sn)
        {
            foreach (Sensor s in sensorsList) {
                if (s.m_Serial == sn) {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Configurator variant: an unknown serial gets a new sensor in sensorsList but in no
        /// group, and only regular records are added; error records only get their owner set.
        /// </summary>
        private static bool UpdateSensor_Phase1_2(Record r, RecType type)
        {
            Sensor s = null;
            Group siblingGroup = null;
            s = FindBySerial(r.Serial);

            if (s == null) {
                Console.WriteLine("Sensor {0} not found. Creating new.", r.Serial);
                s = new Sensor(r.Serial, r.Serial, "", siblingGroup);
                sensorsList.Add(s);
            }

            if (type == RecType.Regular) {
                s.AddRec(r);
            }
            r.ownerSensor = s;
            return true;
        }

        /// <summary>
        /// Returns the sensor with this serial, creating it in the first settings group when
        /// missing. LoadSettings guarantees that group exists; with no group, siblingGroup stays
        /// null and adding a new sensor to it throws.
        /// </summary>
        private static Sensor FindOrAddSensor(string serial)
        {
            Group siblingGroup = null;
            if (CurrentSettings.m_Groups.Count > 0) {
                siblingGroup = CurrentSettings.m_Groups[0];
            }
            Sensor s = FindBySerial(serial);

            if (s == null) {
                Console.WriteLine("Sensor {0} not found. Creating new.", serial);
                s = new Sensor(serial, serial, "", siblingGroup);
                sensorsList.Add(s);
                siblingGroup.m_Sensors.Add(s);
            }
            return s;
        }

        /// <summary>
        /// Attaches a record to its sensor, as data or as an error by type, and links the record
        /// back to that sensor.
        /// </summary>
        private static bool UpdateSensor_Phase1(Record r, RecType type)
        {
            Sensor s = FindOrAddSensor(r.Serial);

            if (type == RecType.Regular) {
                s.AddRec(r);
            } else if (type == RecType.Error) {
                s.AddErr(r);
            }
            r.ownerSensor = s;
            return true;
        }

        /// <summary>
        /// Saves one sensor and empties its in-memory records on success.
        /// </summary>
        private static bool UpdateSensor_Phase2(Sensor s)
        {
            // A sensor with no record count yet takes it from the records gathered now, with the
            // first record's date as its last record date.
            if (s.m_Records == 0) {
                if (s.m_RecList.Count > 0) {
                    s.m_LastRec = s.m_RecList[0].m_Date;
                    s.m_Records = (uint)s.m_RecList.Count;
                }
            }
            // A save failure is logged and reported, and the records stay in memory for the next
            // pass.
            try {
                s.Save();
                s.m_RecList.Clear();
            } catch (Exception ex) {
                Log("Saving sensor {0} data failed: {1}", s.m_Serial, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Configurator finalization: attaches the records to sensors and hands today's records to
        /// the UI; nothing is saved, exported or erased, and error records are discarded.
        /// </summary>
        private static void FinalizeRecordRead_2()
        {
            readingRecords = true;

            Log("Finalize data collection");

            // The lists are cleared afterwards, so the next configurator session adds only its own
            // records.
            foreach (Record r in tmpRecList) {
                UpdateSensor_Phase1_2(r, RecType.Regular);
            }
            tmpRecList.Clear();
            tmpErrList.Clear();

            MainFormUpdateSensors(onlineRecords);
            onlineRecords.Clear();
            readingRecords = false;
        }

        /// <summary>
        /// Main finalization, run once every expected reply is counted; readingRecords stays set
        /// throughout so stray note replies are dropped.
        /// </summary>
        private static void FinalizeRecordRead_1()
        {
            readingRecords = true;

            Log("Finalize data collection");

            foreach (Sensor s in sensorsList) {
                s.Close();
            }

            Log("Apply Records Phase 1");
            // Regular records are applied before error records; unknown serials get new sensors in
            // the first group.
            foreach (Record r in tmpRecList) {
                UpdateSensor_Phase1(r, RecType.Regular);
            }
            foreach (Record r in tmpErrList) {
                UpdateSensor_Phase1(r, RecType.Error);
            }
            tmpRecList.Clear();
            tmpErrList.Clear();

            Log("Apply Records Phase 2");
            bool saved = true;
            foreach (Sensor s in sensorsList) {
                // The call comes first so every sensor is saved even after an earlier one failed;
                // saved ends false if any failed. Written as saved && the call, the first failure
                // would skip the remaining saves.
                saved = UpdateSensor_Phase2(s) && saved;
            }

            MainFormUpdateSensors(onlineRecords);
            onlineRecords.Clear();

            // Save the data.
            CurrentSettings.Save();

            // The collector is erased only when the option is on and every sensor saved, so a
            // failed save leaves the data on the device.
            if (CurrentSettings.eraseCollectorAfterReading && saved) {
                ClearCollectorMemory();
            }

            // The export goes to export.syrevex in the working directory and replaces an earlier
            // one.
            string dest = Path.Combine(GetAppDirectory(), "export.syrevex");

            bool bValid = false;

            try {
                Log("Exporting database to file '{0}'", dest);
                if (File.Exists(dest)) {
                    File.Delete(dest);
                }
                ExportSettings(dest);
                bValid = true;
            } catch (Exception ex) {
                Console.WriteLine("Auto-export failed: {0}", ex.Message);
                bValid = false;
            }

            // A failed export skips both uploads; the sensors are already saved by then. aio holds
            // flags from the last Collect(AutoImportOptions), so the FTP and local copies can both
            // run.
            if (bValid) {
                if ((aio & AutoImportOptions.Ftp) == AutoImportOptions.Ftp) {
                    Log("Uploading exported file to FTP.");
                    UploadToFtp(dest);
                }
                if ((aio & AutoImportOptions.Local) == AutoImportOptions.Local) {
                    Log("Uploading exported file to Local/Network Directory.");
                    UploadToLocalDirectory(dest);
                }
            }

            readingRecords = false;

            Close();
        }

        /// <summary>
        /// Uploads the export as &lt;clientID&gt;.syrevex under the FTP directory. Host, directory
        /// and client id must all be non-empty, otherwise only a message is logged.
        /// </summary>
        private static void UploadToFtp(string srcFile)
        {
            string uri = null;
            if (CurrentSettings.ftpHost != "" && CurrentSettings.ftpDir != "" && CurrentSettings.clientID != "") {
                uri = string.Format("ftp://{0}/{1}/{2}.syrevex", CurrentSettings.ftpHost, CurrentSettings.ftpDir, CurrentSettings.clientID);
            } else {
                uri = null;
                Log("FTP URI Not available, please check host, dir and client id.");
            }

            if (uri != null) {
                string[] lpar = { CurrentSettings.ftpUser, CurrentSettings.ftpPass, uri };
                // The remote copy is deleted first; a failed delete is logged and the upload is
                // still attempted.
                try {
                    AsynchronousFtp.DeleteFileFromServer(lpar);
                    Log("FTP File deleted OK . '{0}'", uri);
                } catch (Exception ex) {
                    Log("FTP File delete FAILED. '{0}' ({1})", uri, ex.Message);
                }
                lpar = new string[] { CurrentSettings.ftpUser, CurrentSettings.ftpPass, srcFile, uri };
                try {
                    AsynchronousFtp.SendFile(lpar);
                    Log("FTP Upload OK. '{0}'->'{1}'", srcFile, uri);
                } catch (Exception ex) {
                    Log("FTP Upload FAILED. '{0}'->'{1}' ({2})", srcFile, uri, ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies the export to &lt;clientID&gt;.syrevex in the configured local or network
        /// directory; both path and client id must be non-empty.
        /// </summary>
        private static void UploadToLocalDirectory(string srcFile)
        {
            FileInfo fi = new FileInfo(srcFile);
            string destName;
            if (CurrentSettings.localNetworkResourcePath != "" && CurrentSettings.clientID != "") {
                destName = Path.Combine(CurrentSettings.localNetworkResourcePath, string.Format("{0}.syrevex", CurrentSettings.clientID));
            } else {
                Log("Cannot Upload. Please check Local/Network Directory Path and Client ID");
                return;
            }
            // File.Copy without overwrite throws when the target exists, so an existing copy is
            // deleted first; if that delete fails, the copy then fails too and both are logged.
            if (File.Exists(destName)) {
                try {
                    File.Delete(destName);
                } catch (Exception ex) {
                    Log("Unable to delete file '{0}'. Details: {1}", destName, ex.Message);
                }
            }
            try {
                File.Copy(srcFile, destName);
                Log("File successfully copied to '{0}'", destName);
            } catch (Exception ex) {
                Log("Unable to copy '{0}' to '{1}'. Details: {2}", srcFile, destName, ex.Message);
            }
        }

        /// <summary>
        /// Read callback for every command: stops the timeout, dispatches on the reply's command
        /// byte, marks the collector ready, then sends the next queued command.
        /// </summary>
        public static void DataRead(HidDeviceData buf)
        {
            byte response;
            // Any read, even a failed one, stops the timeout; after a failed read the collector
            // takes commands again, as after a timeout, unless it is gone.
            TimeoutStop();
            // After a failed read the queue is not advanced; queued commands wait for the next
            // successful reply.
            if (buf.Status != HidDeviceData.ReadStatus.Success) {
                ready = collector.IsConnected;
                return;
            }

            // Data[0] is the report ID, so the command code is at index 1.
            response = buf.Data[1];

            switch (response) {
                case _LED_TOGGLE:
                    break;
                case _GetStatus:
                    GetStatus_Reply(buf.Data);
                    break;
                case _ReadAllowCounterList:
                    GetAllowedSerials_Reply(buf.Data);
                    break;
                case _ReadAllowCounterPage:
                    GetAllowedSerialsPage_Reply(buf.Data);
                    break;
                case _CheckNewConnection:
                    CheckNewConnection_Reply(buf.Data);
                    break;
                case _SetSettings:
                    Log("Settings saved to collector. Time sync completed.");
                    break;
                case _ReadStoredNote:
                case _ReadTodayData:
                case _ReadStoredError:
                case _ReadTodayError:
                    ReadNote_Reply(buf.Data);
                    break;
                case _DeleteSerialsFromList:
                    Log("Serial number(s) removed from list.");
                    break;
                case _AddNewSerialToList:
                    Log("New serial number added to list.");
                    break;
                case _GetDevType:
                    GetDevType_Reply(buf.Data);
                    break;
                case _GetTCPIPsettings:
                    GetTCPIPsettings_Reply(buf.Data);
                    break;
                case _GetGPRSsettings1:
                case _GetGPRSsettings2:
                    GetGPRSsettings_Reply(buf.Data);
                    break;
                case _ConnectNewSensor:
                    ConnectNewSensor_Reply();
                    break;
                case _ClearCollectorMemory:
                    if (memoryClearVoid != null) {
                        memoryClearVoid();
                    }
                    Log("Collector memory cleared.");
                    break;
                case _Error:
                    Log("Error received from collector.");
                    break;
                case _SetTCPIPsettings:
                case _SetGPRSsettings1:
                case _SetGPRSsettings2:
                    break;
                default:
                    Log("Received reply for an unknown command={0}", response);
                    break;
            }

            // While a handler runs, ready is still false from the Write that sent this command, so
            // every command the handler writes is queued; setting ready here lets the block below
            // send the first of them.
            ready = true;

            if (cmdQueue.Count > 0) {
                // Marker from Collect: after a status reply, the placeholder stored-note read is
                // replaced with the real reads for the counts just parsed. As ready is now true,
                // the first of them is sent at once and the rest queue.
                if (response == _GetStatus && cmdQueue[0][1] == _ReadStoredNote && currentAppType != ApplicationType.USBConfigurator) {
                    cmdQueue.RemoveAt(0);
                    StoredNotesRead = 0;
                    TodayNotesRead = 0;
                    StoredErrorRead = 0;
                    TodayErrorRead = 0;
                    for (int i = StoredNotesCount; i > 0; i--) {
                        GetStoredNote(i - 1);
                    }
                    for (int i = ConnectedCount; i > 0; i--) {
                        GetTodayData(i - 1);
                    }
                    for (int i = StoredNotesCount; i > 0; i--) {
                        GetStoredError(i - 1);
                    }
                    for (int i = ConnectedCount; i > 0; i--) {
                        GetTodayError(i - 1);
                    }
                    if (StoredNotesCount == 0 && ConnectedCount == 0) {
                        Log("No data to read. Collector has no stored notes and no records from connected sensors.");
                        Close();
                    }

                } else {
                    // ready is true here, so Write sends this entry at once instead of appending
                    // it again.
                    Write(cmdQueue[0]);
                    cmdQueue.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Reports a finished pairing: the search callback runs first, then a modal message box;
        /// DataRead goes on, and the queue advances, only after the box is closed.
        /// </summary>
        private static void ConnectNewSensor_Reply()
        {
            if (serialSearchComplete != null) {
                serialSearchComplete();
            }
            MessageBox.Show("New sensor paired successfully", "Pairing completed.", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs after each report write completes; res is not examined.
        /// </summary>
        public static void DataSend(bool res)
        {
            /* timeout is the only way out */
            /* it may happen that we finalize the session before data is not send */
            TimeoutStart();
        }

        /// <summary>
        /// Timeout handler for CheckNewConnection; 0 in searchSerialResult marks no answer, as
        /// distinct from -1 for a different serial.
        /// </summary>
        private static void NewConnectionTimedOut()
        {
            Log("Unable to find sensor in range.");
            searchSerialResult = 0;
        }

        /// <summary>
        /// Sends a report when no command is in flight, otherwise queues it, so only one command is
        /// outstanding at a time. The read is started right after the write so its callback
        /// receives the reply.
        /// </summary>
        private static void Write(byte[] data)
        {
            if (collector == null) {
                Log("Unexpected critical error. Collector write failed.");
            } else if (ready) {
                lastCmd = data[1];
                if (lastCmd == _CheckNewConnection) {    // Longer timeout for CheckNewConnection
                    Timeout = 10000;
                    usbTimeoutHandler = new Task(NewConnectionTimedOut);
                }
                // Cleared before the write so commands issued meanwhile, such as from reply
                // handlers, queue behind this one.
                ready = false;
                collector.Write(data, wc);
                collector.Read(rc);
            } else {
                cmdQueue.Add(data);
            }
        }

        private static void DumpData(byte[] data)
        {
        }

        public static void GetDateTime()
        {
        }

        /// <summary>
        /// Each request is 65 bytes: report ID 0, command code, any arguments, and 0xff filler.
        /// </summary>
        public static void GetStatus()
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _GetStatus;
            for (uint x = 2; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// The index is 16-bit little-endian in bytes 2 and 3: index 300 goes out as 0x2C, 0x01,
        /// and Collect's marker index -1 as 0xff, 0xff.
        /// </summary>
        public static void GetStoredNote(int index)
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ReadStoredNote;
            b[2] = (byte)(index & 0xff);
            b[3] = (byte)(index >> 8);
            for (uint x = 4; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        public static void GetStoredError(int index)
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ReadStoredError;
            b[2] = (byte)(index & 0xff);
            b[3] = (byte)(index >> 8);
            for (uint x = 4; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// Only one index byte is sent; ConnectedCount comes from a single status byte, so it stays
        /// within 0 to 255.
        /// </summary>
        public static void GetTodayData(int index)
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ReadTodayData;
            b[2] = (byte)index;
            for (uint x = 3; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        public static void GetTodayError(int index)
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ReadTodayError;
            b[2] = (byte)index;
            for (uint x = 3; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// The local list is cleared before the request; the reply then fills it directly or
        /// through page requests.
        /// </summary>
        public static void GetAllowedSerials()
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ReadAllowCounterList;
            for (uint x = 2; x < 65; x++) b[x] = _NOT_USED;
            ClearAllowedSerials();
            Write(b);
        }

        /// <summary>
        /// Starts a search for a sensor with this serial; only searchSerial is set here, the serial
        /// itself is not in the report. The reply or the timeout sets searchSerialResult.
        /// </summary>
        public static void CheckNewConnection(long serial)
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            searchSerial = serial;
            b[bptr++] = 0;
            b[bptr++] = _CheckNewConnection;
            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// The serial goes out as four little-endian bytes in 2 to 5: 12345 becomes 0x39, 0x30,
        /// 0x00, 0x00.
        /// </summary>
        public static void AddNewSerialToList(long serial)
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            b[bptr++] = 0;
            b[bptr++] = _AddNewSerialToList;
            b[bptr++] = (byte)((serial) & 0xff);
            b[bptr++] = (byte)((serial >> 8) & 0xff);
            b[bptr++] = (byte)((serial >> 16) & 0xff);
            b[bptr++] = (byte)((serial >> 24) & 0xff);
            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// Builds one delete request holding all nonzero serials in the array.
        /// </summary>
        public static void DeleteAllowedSerials(long[] serialNumbers)
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            b[bptr++] = 0;
            b[bptr++] = _DeleteSerialsFromList;
            // Zero entries are skipped and not counted. More than 15 serials run past the 65-byte
            // buffer.
            b[bptr++] = (byte)serialNumbers.Count(sn => sn != 0);

            // Each nonzero serial follows the count as four little-endian bytes starting at byte
            // 3; two serials fill bytes 3 to 10.
            for (int i = 0; i < serialNumbers.Length; i++) {
                if (serialNumbers[i] == 0) {
                    continue;
                }
                b[bptr++] = (byte)((serialNumbers[i]) & 0xff);
                b[bptr++] = (byte)((serialNumbers[i] >> 8) & 0xff);
                b[bptr++] = (byte)((serialNumbers[i] >> 16) & 0xff);
                b[bptr++] = (byte)((serialNumbers[i] >> 24) & 0xff);
            }

            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// Requests pairing of a new sensor; the reply runs serialSearchComplete and shows a
        /// message.
        /// </summary>
        public static void ConnectNewSensor()
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ConnectNewSensor;
            for (uint x = 2; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// Erases the collector's memory; FinalizeRecordRead_1 sends it only after every sensor
        /// saved.
        /// </summary>
        public static void ClearCollectorMemory()
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ClearCollectorMemory;
            for (uint x = 2; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// Writes the collector's own settings back, copied from the last status reply, with the
        /// current clock. It uses the same offset + 1 layout as the public overload, so b[5]
        /// carries SensorAutoErase from status offset 4; bytes 2 to 4 stay 0.
        /// </summary>
        private static void SetSettings()
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            b[bptr++] = 0;
            b[bptr++] = _SetSettings;
            bptr++;
            bptr++;
            bptr++;
            b[bptr++] = collectorSettings[(byte)Status.SensorAutoErase];
            b[bptr++] = collectorSettings[(byte)Status.ClockAutoSync];
            b[bptr++] = collectorSettings[(byte)Status.RFSyncPeriodLow];
            b[bptr++] = collectorSettings[(byte)Status.RFSyncPeriodHigh];
            b[bptr++] = collectorSettings[(byte)Status.SoundAlarmPeriodLow];
            b[bptr++] = collectorSettings[(byte)Status.SoundAlarmPeriodHigh];

            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;
            // Written after the filler loop, which would otherwise overwrite them; each field is
            // one byte, and the year goes as its offset from 2000.
            b[59] = (byte)DateTime.Now.Hour;
            b[60] = (byte)DateTime.Now.Minute;
            b[61] = (byte)DateTime.Now.Second;
            b[62] = (byte)DateTime.Now.Day;
            b[63] = (byte)DateTime.Now.Month;
            b[64] = (byte)(DateTime.Now.Year - 2000);

            Write(b);
        }

        /// <summary>
        /// Builds a settings report from the arguments, each value at its Status offset + 1: the
        /// two flags as 0 or 1 in bytes 5 and 6, then sync interval and alarm threshold as 16-bit
        /// little-endian pairs. An interval of 300 goes out as 0x2C, 0x01 in bytes 7 and 8.
        /// </summary>
        public static void SetSettings(bool autoErase, bool timeSync, int rfSyncInterval, int alarmThreshold, int beepToggle)
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            b[bptr++] = 0;
            b[bptr++] = _SetSettings;
            // Bytes 2 to 4 are skipped and stay 0, not 0xff.
            bptr++; bptr++; bptr++;
            b[bptr++] = (byte)((autoErase) ? 1 : 0);
            b[bptr++] = (byte)((timeSync) ? 1 : 0);
            b[bptr++] = (byte)((rfSyncInterval) & 0xff);
            b[bptr++] = (byte)((rfSyncInterval >> 8) & 0xff);
            b[bptr++] = (byte)((alarmThreshold) & 0xff);
            b[bptr++] = (byte)((alarmThreshold >> 8) & 0xff);
            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;
            // The beep mode goes one above its Status offset, like the values above.
            b[(byte)Status.BeepWhenCrossing + 1] = (byte)beepToggle;
            // Without time sync, bytes 59 to 64 keep the 0xff filler.
            if (timeSync) {
                b[59] = (byte)DateTime.Now.Hour;
                b[60] = (byte)DateTime.Now.Minute;
                b[61] = (byte)DateTime.Now.Second;
                b[62] = (byte)DateTime.Now.Day;
                b[63] = (byte)DateTime.Now.Month;
                b[64] = (byte)(DateTime.Now.Year - 2000);
            }
            Write(b);
        }

        /// <summary>
        /// The reply sets DeviceType and, for TCP/IP or GPRS collectors, requests their network
        /// settings.
        /// </summary>
        public static void GetDevType()
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _GetDevType;
            for (uint x = 2; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        public static void GetTCPIPsettings()
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _GetTCPIPsettings;
            for (uint x = 2; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        /// <summary>
        /// Requests both GPRS parts; the second is queued behind the first, and both replies go to
        /// GetGPRSsettings_Reply.
        /// </summary>
        public static void GetGPRSsettings()
        {
            GetGPRSsettings(1);
            GetGPRSsettings(2);
        }

        private static void GetGPRSsettings(int part)
        {
            byte[] b = new byte[65];
            b[0] = 0;
            if (part == 1) {
                b[1] = _GetGPRSsettings1;
            } else if (part == 2) {
                b[1] = _GetGPRSsettings2;
            }
            for (uint x = 2; x < 65; x++) b[x] = _NOT_USED;
            Write(b);
        }

        private static void GetDevType_Reply(byte[] reply)
        {
            DeviceType = reply[2];
            // Any other type byte requests nothing further.
            switch (DeviceType) {
                case _DeviceTypeGPRS:
                    GetGPRSsettings();
                    break;
                case _DeviceTypeTCPIP:
                    GetTCPIPsettings();
                    break;
            }
        }

        /// <summary>
        /// Parses a TCP/IP settings reply into the public fields, each read at reply[offset + 1].
        /// </summary>
        private static void GetTCPIPsettings_Reply(byte[] reply)
        {
            // Only a byte of exactly 1 turns the DHCP flag on.
            _TCPIPAutoGetSettings = ((reply[2] == 1) ? true : false);
            // The address is stored low octet first: bytes a, b, c, d at reply positions 3 to 6
            // give the dotted address d.c.b.a. A parse failure falls back to 0.0.0.0.
            string adr = string.Format("{0}.{1}.{2}.{3}", reply[(int)TCPIPsettings.RemoteServerIP1 + 1], reply[(int)TCPIPsettings.RemoteServerIP1], reply[(int)TCPIPsettings.RemoteServerIP1 - 1], reply[(int)TCPIPsettings.RemoteServerIP4 + 1]);
            if (!System.Net.IPAddress.TryParse(adr, out _TCPIPRemoteServerIP)) {
                _TCPIPRemoteServerIP = new IPAddress(0);
            }
            // The port is little-endian in bytes 7 and 8: 0x90, 0x1F give 8080.
            _TCPIPRemoteServerPort = (uint)reply[(int)TCPIPsettings.RemoteServerPort2 + 1] + ((uint)(reply[(int)TCPIPsettings.RemoteServerPort1 + 1]) << 8);
            // The factory number is four little-endian bytes, 9 to 12.
            _TCPIPFactoryNumber = (uint)(reply[(int)TCPIPsettings.FactoryNumber4 + 1] + (reply[(int)TCPIPsettings.FactoryNumber4 + 2] << 8) + (reply[(int)TCPIPsettings.FactoryNumber4 + 3] << 16) + (reply[(int)TCPIPsettings.FactoryNumber1 + 1] << 24));

            adr = string.Format("{0}.{1}.{2}.{3}", reply[(int)TCPIPsettings.LocalIP1 + 1], reply[(int)TCPIPsettings.LocalIP1], reply[(int)TCPIPsettings.LocalIP1 - 1], reply[(int)TCPIPsettings.LocalIP4 + 1]);
            if (!System.Net.IPAddress.TryParse(adr, out _TCPIPLocalIP)) {
                _TCPIPLocalIP = new IPAddress(0);
            }
            adr = string.Format("{0}.{1}.{2}.{3}", reply[(int)TCPIPsettings.IPMask1 + 1], reply[(int)TCPIPsettings.IPMask1], reply[(int)TCPIPsettings.IPMask1 - 1], reply[(int)TCPIPsettings.IPMask4 + 1]);
            if (!System.Net.IPAddress.TryParse(adr, out _TCPIPLocalMask)) {
                _TCPIPLocalMask = new IPAddress(0);
            }
            adr = string.Format("{0}.{1}.{2}.{3}", reply[(int)TCPIPsettings.IPGateway1 + 1], reply[(int)TCPIPsettings.IPGateway1], reply[(int)TCPIPsettings.IPGateway1 - 1], reply[(int)TCPIPsettings.IPGateway4 + 1]);
            if (!System.Net.IPAddress.TryParse(adr, out _TCPIPLocalGateway)) {
                _TCPIPLocalGateway = new IPAddress(0);
            }
            // The upload interval is little-endian in bytes 25 and 26.
            _TCPIPUploadInterval = (uint)reply[(int)TCPIPsettings.UploadIntervalLow + 1] + ((uint)reply[(int)TCPIPsettings.UploadIntervalHigh + 1] << 8);

            // Each preset is a 32-bit little-endian value: incoming in bytes 33 to 36, outgoing in
            // 37 to 40 and total-in in 41 to 44.
            RelayIncomingPreset = (reply[(int)TCPIPsettings.IncomingPresetLow + 1] + (reply[(int)TCPIPsettings.IncomingPresetLow + 1 + 1] << 8) + (reply[(int)TCPIPsettings.IncomingPresetLow + 2 + 1] << 16) + (reply[(int)TCPIPsettings.IncomingPresetLow + 3 + 1] << 24));
            RelayOutgoingPreset = (reply[(int)TCPIPsettings.OutgoingPresetLow + 1] + (reply[(int)TCPIPsettings.OutgoingPresetLow + 1 + 1] << 8) + (reply[(int)TCPIPsettings.OutgoingPresetLow + 2 + 1] << 16) + (reply[(int)TCPIPsettings.OutgoingPresetLow + 3 + 1] << 24));
            TotalInPreset = (reply[(int)TCPIPsettings.TotalInPresetLow + 1] + (reply[(int)TCPIPsettings.TotalInPresetLow + 1 + 1] << 8) + (reply[(int)TCPIPsettings.TotalInPresetLow + 2 + 1] << 16) + (reply[(int)TCPIPsettings.TotalInPresetLow + 3 + 1] << 24));

            // Relay on-time is in bytes 45 and 46, followed by the two action bytes at 47 and 48.
            RelayTimeOn = reply[(int)TCPIPsettings.RelayOnTimeLow + 1] + (reply[(int)TCPIPsettings.RelayOnTimeLow + 2] << 8);

            IncomingAction = reply[(int)TCPIPsettings.IncomingAction + 1];
            OutgoingAction = reply[(int)TCPIPsettings.OutgoingAction + 1];

            // Reply bytes 27 to 32 fill CollectorMac[0] to CollectorMac[5] in order.
            for (int i = (int)TCPIPsettings.CollectorMacLow; i <= (int)TCPIPsettings.CollectorMacHigh; i++) {
                int idx = i - (int)TCPIPsettings.CollectorMacLow;
                CollectorMac[idx] = reply[i + 1];
            }

            // The callback receives the status buffer, not these values; the new values are
            // already in the static fields when it runs.
            MainFormUpdate(collectorSettings);
        }

        /// <summary>
        /// Handles either GPRS reply, telling them apart by byte 1.
        /// </summary>
        private static void GetGPRSsettings_Reply(byte[] reply)
        {
            // Part 1 uses the TCP/IP reply layout for server address, port and factory number.
            if (reply[1] == _GetGPRSsettings1) {
                string adr = string.Format("{0}.{1}.{2}.{3}", reply[(int)GPRSsettings1.RemoteServerIP1 + 1], reply[(int)GPRSsettings1.RemoteServerIP1], reply[(int)GPRSsettings1.RemoteServerIP1 - 1], reply[(int)GPRSsettings1.RemoteServerIP4 + 1]);
                if (!System.Net.IPAddress.TryParse(adr, out _TCPIPRemoteServerIP)) {
                    _TCPIPRemoteServerIP = new IPAddress(0);
                }
                _TCPIPRemoteServerPort = (uint)reply[(int)GPRSsettings1.RemoteServerPort2 + 1] + ((uint)(reply[(int)GPRSsettings1.RemoteServerPort1 + 1]) << 8);
                _TCPIPFactoryNumber = (uint)(reply[(int)TCPIPsettings.FactoryNumber4 + 1] + (reply[(int)TCPIPsettings.FactoryNumber4 + 2] << 8) + (reply[(int)TCPIPsettings.FactoryNumber4 + 3] << 16) + (reply[(int)TCPIPsettings.FactoryNumber1 + 1] << 24));

            } else if (reply[1] == _GetGPRSsettings2) {
                StringBuilder sb = new StringBuilder();
                // Each string is read byte by byte as characters until a zero byte or its field's
                // last byte: access point name from reply[2] to reply[32], user name from 33 to
                // 48, password from 49 to 64.
                for (int i = (int)GPRSsettings2.APNASCIIFirst; i <= (int)GPRSsettings2.APNASCIILast; i++) {
                    if (reply[i + 1] == 0x00) {
                        break;
                    }
                    sb.Append((char)reply[i + 1]);
                }
                _GPRSAccessPointName = sb.ToString();
                sb = new StringBuilder();
                for (int i = (int)GPRSsettings2.GPRSNameFirst; i <= (int)GPRSsettings2.GPRSNameLast; i++) {
                    if (reply[i + 1] == 0x00) {
                        break;
                    }
                    sb.Append((char)reply[i + 1]);
                }
                _GPRSUsername = sb.ToString();
                sb = new StringBuilder();
                for (int i = (int)GPRSsettings2.GPRSPassFirst; i <= (int)GPRSsettings2.GPRSPassLast; i++) {
                    if (reply[i + 1] == 0x00) {
                        break;
                    }
                    sb.Append((char)reply[i + 1]);
                }
                _GPRSPassword = sb.ToString();
            }
            MainFormUpdate(collectorSettings);
        }

        /// <summary>
        /// Builds the TCP/IP settings report from the public fields in the layout
        /// GetTCPIPsettings_Reply reads; every address field must be set first, as a reply does,
        /// because GetAddressBytes is called on each.
        /// </summary>
        public static void SetTCPIPsettings()
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            b[bptr++] = 0;
            b[bptr++] = _SetTCPIPsettings;
            b[bptr++] = (byte)((_TCPIPAutoGetSettings) ? 1 : 0);

            // Octets go out reversed, so the reply's reversed reading yields the same address.
            byte[] baddr = _TCPIPRemoteServerIP.GetAddressBytes();
            b[bptr++] = baddr[3];
            b[bptr++] = baddr[2];
            b[bptr++] = baddr[1];
            b[bptr++] = baddr[0];
            b[bptr++] = (byte)((_TCPIPRemoteServerPort) & 0xff);
            b[bptr++] = (byte)((_TCPIPRemoteServerPort >> 8) & 0xff);
            // Bytes 9 to 12, where the reply carries the factory number, are skipped and stay 0.
            bptr++; bptr++; bptr++; bptr++;
            baddr = _TCPIPLocalIP.GetAddressBytes();
            b[bptr++] = baddr[3];
            b[bptr++] = baddr[2];
            b[bptr++] = baddr[1];
            b[bptr++] = baddr[0];
            baddr = _TCPIPLocalMask.GetAddressBytes();
            b[bptr++] = baddr[3];
            b[bptr++] = baddr[2];
            b[bptr++] = baddr[1];
            b[bptr++] = baddr[0];
            baddr = _TCPIPLocalGateway.GetAddressBytes();
            b[bptr++] = baddr[3];
            b[bptr++] = baddr[2];
            b[bptr++] = baddr[1];
            b[bptr++] = baddr[0];

            // Upload interval in bytes 25 and 26, where the reply parser reads it.
            b[bptr++] = (byte)((_TCPIPUploadInterval) & 0xff);
            b[bptr++] = (byte)((_TCPIPUploadInterval >> 8) & 0xff);
            // The six CollectorMac slots are skipped and left as 0 too, so the presets land at
            // the offsets GetTCPIPsettings_Reply reads them from.
            bptr += 6;
            // Presets, relay time and actions fill bytes 33 to 48; bytes 49 onward are 0xff
            // filler.
            b[bptr++] = (byte)(RelayIncomingPreset & 0xff);
            b[bptr++] = (byte)(RelayIncomingPreset >> 8 & 0xff);
            b[bptr++] = (byte)(RelayIncomingPreset >> 16 & 0xff);
            b[bptr++] = (byte)(RelayIncomingPreset >> 24 & 0xff);
            b[bptr++] = (byte)(RelayOutgoingPreset & 0xff);
            b[bptr++] = (byte)(RelayOutgoingPreset >> 8 & 0xff);
            b[bptr++] = (byte)(RelayOutgoingPreset >> 16 & 0xff);
            b[bptr++] = (byte)(RelayOutgoingPreset >> 24 & 0xff);
            b[bptr++] = (byte)(TotalInPreset & 0xff);
            b[bptr++] = (byte)(TotalInPreset >> 8 & 0xff);
            b[bptr++] = (byte)(TotalInPreset >> 16 & 0xff);
            b[bptr++] = (byte)(TotalInPreset >> 24 & 0xff);

            b[bptr++] = (byte)((RelayTimeOn) & 0xff);
            b[bptr++] = (byte)((RelayTimeOn >> 8) & 0xff);

            b[bptr++] = (byte)(IncomingAction);
            b[bptr++] = (byte)(OutgoingAction);

            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;

            Write(b);
        }

        /// <summary>
        /// First GPRS part: server address and port at the TCP/IP offsets, with filler in byte 2
        /// where the TCP/IP report carries the DHCP flag.
        /// </summary>
        public static void SetGPRSsettings1()
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            b[bptr++] = 0;
            b[bptr++] = _SetGPRSsettings1;
            {
                b[bptr++] = _NOT_USED;
                // As in SetTCPIPsettings, the octets are written in reverse, the order
                // GetGPRSsettings_Reply reads them in.
                byte[] baddr = _TCPIPRemoteServerIP.GetAddressBytes();
                b[bptr++] = baddr[3];
                b[bptr++] = baddr[2];
                b[bptr++] = baddr[1];
                b[bptr++] = baddr[0];
                b[bptr++] = (byte)((_TCPIPRemoteServerPort) & 0xff);
                b[bptr++] = (byte)((_TCPIPRemoteServerPort >> 8) & 0xff);
            }
            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;

            Write(b);
        }

        /// <summary>
        /// Second GPRS part: three zero-padded ASCII fields covering bytes 2 to 64, so the final
        /// filler loop writes nothing. All three strings must be non-null, and each character is
        /// cast to a byte, keeping only its low byte.
        /// </summary>
        public static void SetGPRSsettings2()
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            char[] apn = _GPRSAccessPointName.ToCharArray();
            char[] username = _GPRSUsername.ToCharArray();
            char[] password = _GPRSPassword.ToCharArray();

            b[bptr++] = 0;
            b[bptr++] = _SetGPRSsettings2;

            // Each string must fit its field of 31, 16 or 16 bytes; a string of full length leaves
            // no zero byte, and the reader then stops at the field's last byte.
            for (int i = 0; i < apn.Length; i++) {
                b[bptr++] = (byte)apn[i];
            }
            // Unused field space is padded with 0x00, where GetGPRSsettings_Reply stops reading.
            for (int i = 0; i < ((int)GPRSsettings2.APNASCIILast - (int)GPRSsettings2.APNASCIIFirst + 1) - apn.Length; i++) {
                b[bptr++] = 0;
            }

            for (int i = 0; i < username.Length; i++) {
                b[bptr++] = (byte)username[i];
            }
            for (int i = 0; i < ((int)GPRSsettings2.GPRSNameLast - (int)GPRSsettings2.GPRSNameFirst + 1) - username.Length; i++) {
                b[bptr++] = 0;
            }

            for (int i = 0; i < password.Length; i++) {
                b[bptr++] = (byte)password[i];
            }
            for (int i = 0; i < ((int)GPRSsettings2.GPRSPassLast - (int)GPRSsettings2.GPRSPassFirst + 1) - password.Length; i++ ) {
                b[bptr++] = 0;
            }

            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;

            Write(b);
        }

        /// <summary>
        /// Sends both GPRS parts; Write queues the second until the first is answered.
        /// </summary>
        public static void SetGPRSsettings()
        {
            SetGPRSsettings1();
            SetGPRSsettings2();
        }

        private static void SetGPRSsettings(int part)
        {
            byte[] b = new byte[65];
            uint bptr = 0;

            b[bptr++] = 0;
            b[bptr++] = _SetTCPIPsettings;
            for (; bptr < 65; bptr++) b[bptr] = _NOT_USED;

            Write(b);
        }

        /// <summary>
        /// Serials per page reply, the same as _NewSerialsCountLimit.
        /// </summary>
        private const int MAX_SERIAL_NUMBERS_PAGE = 15;
        /// <summary>
        /// Next free slot in allowedSerialNumbers while pages arrive.
        /// </summary>
        public static int currentSerialNumber = 0;
        /// <summary>
        /// Requests one page of allowed serials; pages are numbered from 1.
        /// </summary>
        public static void GetAllowedSerialsPage(int page)
        {
            byte[] b = new byte[65];
            b[0] = 0;
            b[1] = _ReadAllowCounterPage;
            b[2] = (byte)page;
            for (uint x = 3; x < 65; x++) b[x] = _NOT_USED;

            Write(b);
        }

        /// <summary>
        /// Empties the allowed-serials array and restarts page filling at slot 0.
        /// </summary>
        private static void ClearAllowedSerials()
        {
            for (int i = 0; i < allowedSerialNumbers.Length; i++) {
                allowedSerialNumbers[i] = 0;
            }
            currentSerialNumber = 0;
        }

        /// <summary>
        /// Clears the UI list and the local array, then queues one request per page, 1 through
        /// pages.
        /// </summary>
        private static void ReadSerialsPages(int pages)
        {
            MainFormUpdateSerialsList(new long[0]);
            ClearAllowedSerials();
            for (int i = 1; i <= pages; i++) {
                GetAllowedSerialsPage(i);
            }
        }

        /// <summary>
        /// Page serials start at reply[3], four little-endian bytes each, so a full page uses bytes
        /// 3 to 62. The UI receives the whole array after each page, with zeros in the slots not
        /// yet filled.
        /// </summary>
        private static void GetAllowedSerialsPage_Reply(byte[] reply)
        {
            int ptr = 2;
            int i = 0;
            for (i = 0; i < MAX_SERIAL_NUMBERS_PAGE && currentSerialNumber < allowedSerialNumbers.Length; i++) {
                byte sn0 = reply[++ptr];
                int sn1sn0 = sn0 + (reply[++ptr] << 8);
                int sn2sn1sn0 = sn1sn0 + (reply[++ptr] << 16);
                // Each page appends up to 15 serials at currentSerialNumber, which only
                // ClearAllowedSerials resets; 64 slots hold 4 full pages and 4 of the fifth.
                allowedSerialNumbers[currentSerialNumber++] = sn2sn1sn0 + (reply[++ptr] << 24);
            }
            MainFormUpdateSerialsList(allowedSerialNumbers);
        }
        #endregion

        /// <summary>
        /// Both the application and data directories resolve to the working directory.
        /// </summary>
        public static string GetAppDirectory()
        {
            return GetWorkingDirectory();
        }

        public static string GetDataDirectory()
        {
            return GetWorkingDirectory();
        }

        /// <summary>
        /// Makes sure the registry value ImportDir exists under the current user: when GetValue
        /// returns the "NULL" default, the Desktop path is stored, otherwise the stored path is
        /// read. If creating the key throws, k stays the current-user root and the value is read
        /// and written there.
        /// </summary>
        public static void InstallRegAutorun()
        {
            Microsoft.Win32.RegistryKey d = Microsoft.Win32.Registry.CurrentUser;
            Microsoft.Win32.RegistryKey k = d;

            object o;
            string dir_s = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            try {
                k = d.CreateSubKey(@"SOFTWARE\Syrevex\Statistic");
            } catch { }

            o = k.GetValue("ImportDir", "NULL");
            if ((string)o == "NULL") {
                k.SetValue("ImportDir", dir_s);
            } else {
                dir_s = o.ToString();
            }
            if (!Directory.Exists(dir_s)) {
                dir_s = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
        }

        /// <summary>
        /// Returns the working directory, creating rfclient under the roaming application data
        /// folder on first use and caching it. Sensor.workingDir is set on each call, so sensors
        /// use the same directory.
        /// </summary>
        public static string GetWorkingDirectory()
        {
            if ((m_WorkDir == null) || m_WorkDir.Length == 0) {
                string sbPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\rfclient";
                if (!Directory.Exists(sbPath)) {
                    Directory.CreateDirectory(sbPath);
                }
                m_WorkDir = sbPath;
            }
            Sensor.workingDir = m_WorkDir;
            return m_WorkDir;
        }

        /// <summary>
        /// Loads settings.xml from the working directory and every sensor in its groups, returning
        /// true when the file did not exist. GetWorkingDirectory must run first, since m_WorkDir is
        /// used directly and Path.Combine throws on null.
        /// </summary>
        public static bool LoadSettings()
        {
            bool bNew = false;
            string appFile = Path.Combine(m_WorkDir, "settings.xml");

            if (!File.Exists(appFile)) {
                bNew = true;
            }

            Settings s = new Settings(appFile);
            CurrentSettings = s;

            Group siblingGroup = null;
            if (CurrentSettings.m_Groups.Count > 0) {
                siblingGroup = CurrentSettings.m_Groups[0];
            }

            // Guarantees a first group, which FindOrAddSensor puts new sensors in.
            if (siblingGroup == null) {
                siblingGroup = new Group(0, "Unsorted", "");
                CurrentSettings.m_Groups.Add(siblingGroup);
            }

            // sensorsList is appended to, not cleared, so each call adds the sensors again.
            foreach (Group g in CurrentSettings.m_Groups) {
                LoadSensors(g);
            }

            // Defaults for a new settings file, applied after the groups are loaded.
            if (bNew) {
                CurrentSettings.m_ShowSensorsData = true;
                CurrentSettings.m_ClearAfterReading = true;
            }

            return bNew;
        }

        /// <summary>
        /// Adds the group's sensors and cash registers to the flat lists, then recurses into child
        /// groups. A sensor without an id gets the current Sensor.lastId, which is then
        /// incremented.
        /// </summary>
        public static void LoadSensors(Group g)
        {
            if (g == null) {
                return;
            }
            foreach (Sensor s in g.m_Sensors) {
                if (s.m_Id == 0) {
                    s.m_Id = Sensor.lastId++;
                }
                sensorsList.Add(s);
            }
            cashRegistersList.AddRange(g.m_CashRegisters);
            foreach (Group tmpgrp in g.m_Groups) {
                // Child groups without an id get the next id from Group.lastId.
                if (tmpgrp.m_Id == 0) {
                    tmpgrp.m_Id = Group.lastId++;
                }
                LoadSensors(tmpgrp);
            }
        }

        /// <summary>
        /// Formats with AppendFormat, prefixes the current time and writes the line to the console
        /// and to the log callback. The message is always treated as a format string, so literal
        /// braces in it must be doubled even when no arguments are passed.
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(format, args);
            string logStr = string.Format("[{0}] {1}", DateTime.Now, sb.ToString());
            Console.WriteLine(logStr);
            UpdateMainFormStatus(logStr);
        }

        /// <summary>
        /// Packs each sensor's &lt;serial&gt;.sdb and settings.xml from the data directory into one
        /// archive at dest, replacing an existing file, with each sensor closed before its file is
        /// added. Exceptions propagate to the caller; otherwise the result is true.
        /// </summary>
        public static bool ExportSettings(string dest)
        {
            List<string> lines = new List<string>();
            FileArchive fs = new FileArchive(dest);
            string dataDir = GetDataDirectory();

            if (File.Exists(dest)) {
                File.Delete(dest);
            }

            foreach (Sensor s in sensorsList) {
                s.Close();
                FileObject fo = new FileObject(Path.Combine(dataDir, s.m_Serial + ".sdb"));
                fs.Files.Add(fo);
            }
            FileObject f = new FileObject(Path.Combine(dataDir, "settings.xml"));
            fs.Files.Add(f);
            fs.Save(true);
            return true;
        }

        /// <summary>
        /// Each MainForm wrapper calls its callback only when one was registered; unset callbacks
        /// are skipped.
        /// </summary>
        public static void MainFormUpdateSensors(List<Record> onlineRecords)
        {
            if (updateSensorsVoid != null) updateSensorsVoid(onlineRecords);
        }

        public static void MainFormUpdateSerialsList(long[] allowedSerialNumbers)
        {
            if (serialsListUpdateVoid != null) serialsListUpdateVoid(allowedSerialNumbers);
        }

        public static void MainFormOnlineCollectors()
        {
            if (collectorInsertedVoid != null) collectorInsertedVoid();
        }

        public static void MainFormCollectorRemoved()
        {
            if (collectorRemovedVoid != null) collectorRemovedVoid();
        }

        public static void MainFormUpdate(byte[] collectorSettings)
        {
            if (updateFormVoid != null) updateFormVoid(collectorSettings);
        }

        public static void UpdateMainFormStatus(string line)
        {
            if (updateLogVoid != null) updateLogVoid(line);
        }

        /// <summary>
        /// Unchecks every node FlattenTree yields; highlights set by the searches are left
        /// unchanged.
        /// </summary>
        public static void UncheckAllNodes(TreeView t)
        {
            IEnumerable<TreeNode> l = t.FlattenTree();
            foreach (TreeNode n in l) {
                n.Checked = false;
            }
        }

        /// <summary>
        /// Highlights every node whose text contains searchName, case-sensitively, and expands its
        /// ancestors up to rootNode. A null or empty term does nothing, and highlights are only
        /// added here, never removed.
        /// </summary>
        public static void SearchTreeByName(TreeView t, TreeNode rootNode, string searchName)
        {
            if (String.IsNullOrEmpty(searchName)) return;
            IEnumerable<TreeNode> l = t.FlattenTree()
                .Where(n => n.Text.Contains(searchName));

            foreach (TreeNode n in l) {
                n.BackColor = System.Drawing.Color.LawnGreen;
                // Walks from the match up to rootNode, expanding each parent on the way; rootNode
                // must be an ancestor of the match or the match itself.
                for (TreeNode p = n; p != rootNode; p = p.Parent) {
                    p.Parent.Expand();
                }
            }
        }

        /// <summary>
        /// Matches sensors, cash registers and loyalty buttons by serial. Every node's Tag must be
        /// a DevNode, since each node is cast and read.
        /// </summary>
        public static void SearchTreeBySerialNumber(TreeView t, TreeNode rootNode, string searchSerialNumber)
        {
            // The search term is lowercased like the serials, so the search ignores case.
            if (String.IsNullOrEmpty(searchSerialNumber)) return;
            searchSerialNumber = searchSerialNumber.ToLower();
            IEnumerable<TreeDevNode> l =
              from n in t.FlattenTree()
              let dn = new TreeDevNode() { node = n, devNode = (DevNode)n.Tag }
              where (dn.devNode.m_Type == NodeType.Sensor && dn.devNode.m_Sensor.Serial.ToLower().Contains(searchSerialNumber)) ||
                   (dn.devNode.m_Type == NodeType.CashRegister && dn.devNode.m_CashRegister.m_Serial.ToLower().Contains(searchSerialNumber)) ||
                   (dn.devNode.m_Type == NodeType.LoyaltyButton && dn.devNode.m_LoyaltyButton.Serial.ToLower().Contains(searchSerialNumber))
              select dn;

            foreach (TreeDevNode dn in l) {
                TreeNode n = dn.node;
                n.BackColor = System.Drawing.Color.LawnGreen;
                for (TreeNode p = n; p != rootNode; p = p.Parent) {
                    p.Parent.Expand();
                }
            }
        }

        /// <summary>
        /// Matches sensors, cash registers and loyalty buttons by POS id, skipping nodes without
        /// one; as with the serial search, every node's Tag must be a DevNode.
        /// </summary>
        public static void SearchTreeByPOSID(TreeView t, TreeNode rootNode, string searchPOSID)
        {
            if (String.IsNullOrEmpty(searchPOSID)) return;
            IEnumerable<TreeDevNode> l =
              from n in t.FlattenTree()
              let dn = new TreeDevNode() { node = n, devNode = (DevNode)n.Tag }
              where (dn.devNode.m_Type == NodeType.Sensor && dn.devNode.m_Sensor.PosId != null && dn.devNode.m_Sensor.PosId.ToLower().Contains(searchPOSID)) ||
                   (dn.devNode.m_Type == NodeType.CashRegister && dn.devNode.m_CashRegister.PosId != null && dn.devNode.m_CashRegister.PosId.ToLower().Contains(searchPOSID)) ||
                   (dn.devNode.m_Type == NodeType.LoyaltyButton && dn.devNode.m_LoyaltyButton.PosId != null && dn.devNode.m_LoyaltyButton.PosId.ToLower().Contains(searchPOSID))
              select dn;

            foreach (TreeDevNode dn in l) {
                TreeNode n = dn.node;
                n.BackColor = System.Drawing.Color.LawnGreen;
                for (TreeNode p = n; p != rootNode; p = p.Parent) {
                    p.Parent.Expand();
                }
            }
        }

        /// <summary>
        /// Relay settings parsed from TCP/IP settings replies and sent back by SetTCPIPsettings.
        /// </summary>
        public static int IncomingAction = 0;
        public static int OutgoingAction = 0;

        public static long RelayIncomingPreset = 0;
        public static long RelayOutgoingPreset = 0;
        public static long TotalInPreset = 0;

        public static int RelayTimeOn = 0;

        /// <summary>
        /// Six MAC bytes from the last TCP/IP settings reply.
        /// </summary>
        public static byte[] CollectorMac = new byte[6];

        /// <summary>
        /// Callback types for the UI notifications; inside this class Task names this parameterless
        /// delegate, not the .NET task type.
        /// </summary>
        public delegate void Task();
        public delegate void TaskByteA(byte[] b);
        public delegate void TaskLongA(long[] l);
        public delegate void TaskRecordL(List<Record> l);
        public delegate void TaskString(string s);
    }
}
