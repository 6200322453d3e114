/*
 * Drives a single USB HID data collector through 65-byte reports and turns its replies into sensor
 * records, settings fields and form callbacks. Each request builder puts report ID 0 at byte 0 and
 * a command code at byte 1, pads the end of the report with 0xFF and hands it to Write. Write
 * sends at once when no request is awaiting a reply and otherwise appends the report to cmdQueue.
 * DataRead receives each reply, stops the timeout, dispatches on the echoed command code, marks
 * the link ready and sends the next queued report, so requests go out one after another. Record
 * replies are counted until every expected note has arrived, then saved per sensor, exported to an
 * archive and optionally copied to FTP or a folder. All state is static, and FindDevice has to run
 * first to create the queue, timer and callbacks the rest relies on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using HIDLibrary;
using System.Timers;
using System.Net;
using Microsoft.Win32;
using System.Threading;

namespace Desktop.Classes
{
    public class SyrevexHID
    {
        #region Properties and Definitions
        /// <summary>
        /// Chosen through Initialize. USBConfigurator skips stored notes and today's errors, starts
        /// a note read after every status reply and keeps records only in memory. The other values
        /// take the full read, save and export path.
        /// </summary>
        public enum ApplicationType
        {
            Unknown = 0,
            EasyReport = 1,
            Agent = 2,
            USBConfigurator = 3
        };

        /// <summary>
        /// Host-side view of the device type byte: GetDeviceType maps 0xAB to GPRS, 0xAA to TCPIP
        /// and any other value to Basic.
        /// </summary>
        public enum DevType
        {
            Basic = 0,
            TCPIP = 1,
            GPRS = 2
        };

        /// <summary>
        /// Positions in the first GPRS settings block. The matching reply byte is one index higher,
        /// so the server address comes from reply[3] to reply[6], with reply[6] as the first octet.
        /// The port comes from reply[7], the low byte, and reply[8].
        /// </summary>
        public enum GPRSsettings1
        {
            RemoteServerIP4 = 2,
            RemoteServerIP1 = 5,
            RemoteServerPort2 = 6,
            RemoteServerPort1 = 7
        };

        /// <summary>
        /// Inclusive ranges of the three text fields in the second GPRS block. As elsewhere, the
        /// reply byte sits at position plus one: reply[2] to reply[32] hold the access point name
        /// (31 bytes), reply[33] to reply[48] the user name and reply[49] to reply[64] the
        /// password.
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

        /// <summary>
        /// Positions within collectorSettings, which GetStatus_Reply fills with reply[i + 1] at
        /// index i. Two-byte values are split into Low and High entries, low byte first:
        /// StoredNotesLow = 0x2C and StoredNotesHigh = 0x01 give 300 stored notes. The time and
        /// date entries at 58 to 63 match bytes 59 to 64 of a SetSettings report.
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
            DeviceDescriptionStart = 12,
            DeviceDescriptionEnd = 21,
            BeepWhenCrossing = 22,
            NotEraseCollectorMemory = 23,
            UploadIntervalLow = 24,
            UploadIntervalHigh = 25,
            TimeHours = 58,
            TimeMinutes = 59,
            TimeSeconds = 60,
            DateDay = 61,
            DateMonth = 62,
            DateYear = 63
        };

        /// <summary>
        /// Positions in the TCP/IP settings block, read from reply[position + 1] and written at
        /// that same report index. Names ending in 4 and 1 bound a four-byte address stored last
        /// octet first, so LocalIP4 = 12 holds the last octet and LocalIP1 = 15 the first. Low and
        /// High bound multi-byte values stored low byte first.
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
        /// Vendor and product IDs that FindDevice passes to HidDevices.Enumerate; the collector is
        /// opened only when exactly one matching device is attached.
        /// </summary>
        private const int SYREVEX_VID = 0x04d8;
        private const int SYREVEX_PID = 0xF9C6;
        /// <summary>
        /// Values of reply[2] in a _GetDevType reply. GetDevType_Reply uses them to choose which
        /// settings block to request next.
        /// </summary>
        private const byte _DeviceTypeTCPIP = 0xAA;          //Collector with TCP/IP      
        private const byte _DeviceTypeGPRS = 0xAB;           //Collector with GPRS + SMTP                 
        /// <summary>
        /// Filler byte written after the last meaningful byte of outgoing reports, up to index 64.
        /// </summary>
        private const byte _NOT_USED = 0xFF;

        /// <summary>
        /// Command codes carried at byte 1 of each report. The collector echoes the code at byte 1
        /// of its reply, and DataRead dispatches on that echo, so a code without a case there is
        /// logged as an unknown reply.
        /// </summary>
        private const byte _LED_TOGGLE = 0x80;
        private const byte _GetStatus = 4;
        private const byte _SetSettings = 5;
        private const byte _ReadStoredNote = 6;
        private const byte _ReadTodayData = 7;
        private const byte _ReadStoredError = 8;
        private const byte _ReadTodayError = 9;
        private const byte _ReadAllowCounterList = 10;
        private const byte _DeleteSerialsFromList = 11;
        private const byte _CheckNewConnection = 12;
        private const byte _AddNewSerialToList = 13;
        private const byte _GetDevType = 14;
        private const byte _GetTCPIPsettings = 15;
        private const byte _GetGPRSsettings1 = 16;
        private const byte _GetGPRSsettings2 = 17;
        private const byte _SetTCPIPsettings = 18;
        private const byte _SetGPRSsettings1 = 19;
        private const byte _SetGPRSsettings2 = 20;
        private const byte _ReadAllowCounterPage = 21;
        private const byte _ConnectNewSensor = 25;
        /// <summary>
        /// Allowed-serial lists longer than this are not decoded from the single list reply.
        /// GetAllowedSerials_Reply switches to page requests instead.
        /// </summary>
        private const int _OldSerialsCountLimit = 10;
        private const int _NewSerialsCountLimit = 15;
        /* sent */
        private const byte _ClearCollectorMemory = 0x6F;   // 111;
        /* received */
        private const byte _Error = 0x81;                       //   Collector error.

        public const int DefaultInterval = 30000;
        /// <summary>
        /// Capacity of allowedSerialNumbers; page replies stop filling once this many serials are
        /// stored. MAX_SERIAL_NUMBERS_PAGE is the number of serials carried by one page reply.
        /// </summary>
        public const int MAX_SERIAL_NUMBERS = 64;
        private const int MAX_SERIAL_NUMBERS_PAGE = 15;
                
        /// <summary>
        /// The opened device and its read and write completion callbacks, all created in
        /// FindDevice. wc points at DataSend, which starts the timeout, and rc at DataRead, which
        /// handles the reply.
        /// </summary>
        private static HidDevice collector = null;
        private static HidDevice.ReadCallback rc;
        private static HidDevice.WriteCallback wc;

                
        /// <summary>
        /// Copy of the last status reply shifted down one byte and indexed by Status. FindDevice
        /// allocates it with 65 bytes, and it is passed to the form on every status and network
        /// settings reply.
        /// </summary>
        private static byte[] collectorSettings;

        //Initializing and sizing.
        private static bool ready = false;

        /// <summary>
        /// Reports waiting for the link to become free, sent first in, first out by DataRead. They
        /// pair with the ready flag: Write clears it before each send, and DataRead,
        /// collector_Inserted and the timeout handler set it again.
        /// </summary>
        private static List<Byte[]> cmdQueue;
        /// <summary>
        /// Command code of the report in flight. It is used for the timeout log line and to spot a
        /// CheckNewConnection request.
        /// </summary>
        private static byte lastCmd;

        /// <summary>
        /// Expected and received record counts for one read cycle. StoredNotesCount and
        /// ConnectedCount come from the status reply. The four Read counters grow in ReadNote_Reply
        /// until each matches its target: stored errors are checked against StoredNotesCount and
        /// today's errors against ConnectedCount.
        /// </summary>
        static int StoredNotesCount = 0;
        static int ConnectedCount = 0;
        static int StoredNotesRead = 0;
        static int TodayNotesRead = 0;
        static int StoredErrorRead = 0;
        static int TodayErrorRead = 0;

        /// <summary>
        /// Raw device type byte from the last _GetDevType reply. It is 0 until a reply arrives,
        /// which GetDeviceType reports as Basic.
        /// </summary>
        static int DeviceType = 0;

        /// <summary>
        /// Working directory cached by GetWorkingDirectory; LoadSettings builds the settings path
        /// from it.
        /// </summary>
        private static string m_WorkDir = null;

        /// <summary>
        /// Known sensors loaded from the settings groups. FindBySerial searches this list, and both
        /// update paths append newly seen serials to it.
        /// </summary>
        private static List<Sensor> sensorsList = new List<Sensor>();
        /// <summary>
        /// Valid regular and error records gathered during a read cycle, held until the finalize
        /// step applies them to sensors and clears them.
        /// </summary>
        private static List<Record> tmpRecList = new List<Record>();
        private static List<Record> tmpErrList = new List<Record>();
        /// <summary>
        /// onlineRecords collects the valid today's-data records of the current cycle for the form.
        /// Both lists are cleared on each status reply.
        /// </summary>
        public static List<Sensor> onlineSensors = new List<Sensor>();
        public static List<Record> onlineRecords = new List<Record>();
        public static Settings CurrentSettings;
        /// <summary>
        /// Set while a record reply or a finalize step is being processed; ReadNote_Reply drops any
        /// reply that arrives while it is set.
        /// </summary>
        public static bool readingRecords = false;
        /// <summary>
        /// Upload targets chosen through the public Collect overload and checked as flags in
        /// FinalizeRecordRead.
        /// </summary>
        private static AutoImportOptions autoImport;
        /// <summary>
        /// One-shot timer for the request in flight, in milliseconds; DefaultUsbTimeout is 500000,
        /// a little over eight minutes.
        /// </summary>
        private static System.Timers.Timer usbTimeout = null;
        public static double DefaultUsbTimeout = 500000;
        /// <summary>
        /// Callback shapes for the form: no argument, a record list, the raw status bytes, the
        /// serial array and a log line.
        /// </summary>
        public delegate void Task();
        public delegate void TaskRecordL(List<Record> l);
        public delegate void TaskByteA(byte[] b);
        public delegate void TaskLongA(long[] l);
        public delegate void TaskString(string s);

        /// <summary>
        /// Form callbacks. Each MainForm helper at the end checks its delegate for null before
        /// calling it, so any of them may be left unset.
        /// </summary>
        public static Task collectorInsertedVoid;
        public static Task collectorRemovedVoid;
        public static Task serialSearchComplete;
        public static TaskLongA serialsListUpdateVoid;
        public static Task memoryClearVoid;
        public static TaskByteA updateFormVoid;
        public static TaskRecordL updateSensorsVoid;
        public static TaskString updateLogVoid;

        public static System.Delegate collectorRemovedVoid2;        
        /// <summary>
        /// Allowed serial numbers as last read from the collector. Unused slots hold 0, and the
        /// whole array is handed to serialsListUpdateVoid.
        /// </summary>
        private static long[] allowedSerialNumbers = new long[MAX_SERIAL_NUMBERS];                
        /// <summary>
        /// Outcome of CheckNewConnection: the serial when the reply matches searchSerial, -1 when
        /// the collector reports another serial, and 0 after the ten-second timeout.
        /// </summary>
        public static long searchSerialResult = 0;
        private static long searchSerial;
        
        /// <summary>
        /// Stays Unknown, which takes the non-configurator branches, until
        /// Initialize(ApplicationType) sets it.
        /// </summary>
        private static ApplicationType currentAppType = ApplicationType.Unknown;
        #endregion

        /// <summary>
        /// Records which program hosts this class. Reply handling branches on this value, so it
        /// should be set before any device traffic.
        /// </summary>
        public static void Initialize(ApplicationType at)
        {
            currentAppType = at;
        }
           
        #region Device Access

        /// <summary>
        /// Maps the stored DeviceType byte to DevType. It reflects only the last _GetDevType reply,
        /// so GetDevType has to be answered first.
        /// </summary>
        public static DevType GetDeviceType()
        {
            switch (DeviceType)
            {
                case _DeviceTypeGPRS:
                    return DevType.GPRS;
                case _DeviceTypeTCPIP:
                    return DevType.TCPIP;
                default:
                    return DevType.Basic;
            }
        }

        /// <summary>
        /// Stores the callback that ConnectNewSensor_Reply invokes after pairing succeeds.
        /// </summary>
        public static void SetSerialSearchCompleteCallback(Task searchComplete) {
            serialSearchComplete = searchComplete;
        }


        /// <summary>
        /// Wires the form callbacks for insertion, removal, serial lists, status bytes, sensor
        /// records, log lines and memory clearing; any of them may be null.
        /// </summary>
        public static void Initialize(Task collectorInserted,
            Task collectorRemoved, TaskLongA serialsListUpdate, TaskByteA updateForm,
            TaskRecordL updateSensors, TaskString updateLog, Task memoryClear)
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
        /// Opens the collector once and prepares per-session state. It returns true at once while
        /// ready, and false while a request is timing out. A previously opened collector that is
        /// still connected or open also returns true, without setting ready. With exactly one
        /// matching device it opens it, subscribes to insertion and removal events, builds a fresh
        /// queue and record lists, and becomes ready only if the open succeeds. Zero or several
        /// matching devices leave ready false.
        /// </summary>
        public static bool FindDevice()
        {
            if (isReady())
                return true;

            if (usbTimeout != null && usbTimeout.Enabled)
                return false;

            HidDevice[] hidDeviceList = HidDevices.Enumerate(SYREVEX_VID, SYREVEX_PID);            
            ready = false;

            if (collector != null
                && (collector.IsConnected || collector.IsOpen))
                return true;

            if (hidDeviceList.Length == 1)
            {
                collector = hidDeviceList[0];
                // A new timer is built for the session; it stays disabled until DataSend starts it
                // after a write completes.
                usbTimeout = new System.Timers.Timer();
                usbTimeout.AutoReset = false;
                usbTimeout.Interval = DefaultUsbTimeout;
                usbTimeout.Elapsed += new ElapsedEventHandler(usbTimeout_Elapsed);
                usbTimeout.Enabled = false;

                collector.Open();
                // Event monitoring drives collector_Removed and collector_Inserted when the
                // collector is unplugged and attached again.
                collector.MonitorDeviceEvents = true;
                collector.Removed += new HidDevice.RemovedEventHandler(collector_Removed);
                collector.Inserted += new HidDevice.InsertedEventHandler(collector_Inserted);

                // Fresh lists here discard any queued reports and half-gathered records from an
                // earlier session.
                cmdQueue = new List<byte[]>();
                tmpRecList = new List<Record>();
                tmpErrList = new List<Record>();

                if (collector.IsOpen)
                {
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
        /// Stops the current timer and replaces it with a fresh disabled one at DefaultUsbTimeout.
        /// An interval set through Timeout, such as the ten seconds for CheckNewConnection,
        /// therefore applies to one request only.
        /// </summary>
        private static void TimeoutStop()
        {
            usbTimeout.Stop();
            usbTimeout = new System.Timers.Timer();
            usbTimeout.AutoReset = false;
            usbTimeout.Interval = DefaultUsbTimeout;
            usbTimeout.Elapsed += new ElapsedEventHandler(usbTimeout_Elapsed);
            usbTimeout.Enabled = false;
        }

        private static Task usbTimeoutHandler;
        /// <summary>
        /// Arms the one-shot timer; it is called from DataSend once a write has completed.
        /// </summary>
        private static void TimeoutStart() {
            usbTimeout.Enabled = true;
            usbTimeout.Start();
        }

        /// <summary>
        /// Runs when a request gets no reply in time. A one-shot handler registered by Write runs
        /// first and is cleared. Reading is then marked finished, the event is logged with the
        /// pending command code and the timer is rebuilt. Setting ready lets the next Write send
        /// directly instead of queueing.
        /// </summary>
        private static void usbTimeout_Elapsed(object sender, ElapsedEventArgs e) {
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
        /// Reads or sets the interval of the current timer. It throws a NullReferenceException
        /// before FindDevice has created the timer, and TimeoutStop restores DefaultUsbTimeout when
        /// the next reply or timeout arrives.
        /// </summary>
        public static double Timeout {
            get { return usbTimeout.Interval; }
            set { usbTimeout.Interval = value; }
        }
        #endregion

        #region Base
        
        /// <summary>
        /// Stores the upload options for the finalize step, then starts a read cycle.
        /// </summary>
        public static void Collect(AutoImportOptions opt)
        {
            autoImport = opt;
            Collect();
        }        

        /// <summary>
        /// Sends a status request and queues GetStoredNote(-1) behind it. Outside the configurator
        /// the -1 request acts as a marker: when the status reply arrives, DataRead finds it at the
        /// head of the queue, removes it unsent and queues the real reads sized from the counts
        /// just received. Nothing happens unless the link is ready.
        /// </summary>
        private static void Collect()
        {
            if (isReady())
            {
                GetStatus(); // FIRST: read sensor state
                GetStoredNote(-1);
            }
        }

        /// <summary>
        /// Queues one request per expected record, highest index first: stored notes, then today's
        /// data, then stored errors, then today's errors. The counters are zeroed first so
        /// ReadNote_Reply can tell when the whole batch has arrived. The configurator sets the
        /// stored count to 0 and skips today's errors, so it reads only today's data.
        /// </summary>
        public static void GetNotes()
        {
            StoredNotesRead = 0;
            TodayNotesRead = 0;
            StoredErrorRead = 0;
            TodayErrorRead = 0;

            if (currentAppType == ApplicationType.USBConfigurator)                
                StoredNotesCount = 0;

            // With 3 stored notes and 2 connected sensors, these loops queue 3 + 2 + 3 + 2 = 10
            // requests.
            for (int i = StoredNotesCount; i > 0; i--)
            {                          
                GetStoredNote(i - 1);                               
            }

            for (int i = ConnectedCount; i > 0; i--)
            {                
                GetTodayData(i - 1);                                
            }

            for (int i = StoredNotesCount; i > 0; i--)
            {               
                GetStoredError(i - 1);               
            }

            if(currentAppType != ApplicationType.USBConfigurator)
                for (int i = ConnectedCount; i > 0; i--)
                {                
                    GetTodayError(i - 1);                    
                }

            // With both counts at 0 no request was queued, so no reply will ever reach the
            // finalize step, and the cycle ends here.
            if (StoredNotesCount == 0 && ConnectedCount == 0)
            {

                Log("No data to read. Collector has no stored notes and no records from connected sensors.");
                Close();                
            }
            else if (StoredNotesCount > 0 || ConnectedCount > 0)
            {
                if (currentAppType == ApplicationType.USBConfigurator)
                    Log("Collector has {0} today's notes.", ConnectedCount);
                else
                    Log("Collector has {0} stored notes and {1} today's notes.", StoredNotesCount, ConnectedCount);
            }
        }
                
        /// <summary>
        /// Handles reattachment. It clears the reading flag and marks the link ready, so the
        /// settings report below is sent at once. Outside the configurator it pushes the saved
        /// collector settings with time sync, so CurrentSettings must already be loaded. The form
        /// is told last.
        /// </summary>
        private static void collector_Inserted()
        {
            readingRecords = false;
            ready = true;
                        
            if (currentAppType == ApplicationType.USBConfigurator)
            { 
                // nothing
            }
            else
            {
                SetSettings(CurrentSettings.m_ClearAfterReading, CurrentSettings.m_AutoTimeDateSync, (int)CurrentSettings.sensorQueryInterval, (int)CurrentSettings.alarmThreshold, CurrentSettings.beepWhenCrossing);
            }           

            MainFormOnlineCollectors();            
        }

        /// <summary>
        /// Drops pending reports and record counts so nothing stale is sent after a reconnection,
        /// then tells the form and marks the link as busy until reinsertion.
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

        /// <summary>
        /// Reports whether a new Write would be sent immediately rather than queued.
        /// </summary>
        public static bool isReady() {
            return ready;            
        }

        /// <summary>
        /// Assembles the reported serial from reply[2] to reply[5], low byte first, and compares it
        /// with the serial passed to CheckNewConnection. For example, bytes 0x40, 0xE2, 0x01, 0x00
        /// give 123456.
        /// </summary>
        private static void CheckNewConnection_Reply(byte[] reply) {
            long foundSerial = reply[2] + (reply[3] << 8) + (reply[4] << 16) + (reply[5] << 24);
            if (foundSerial == searchSerial) {
                Log("Found sensor with serial = {0}", foundSerial);
                searchSerialResult = foundSerial;
            } else {
                Log("Found sensor with wrong serial = {0} != {1}", foundSerial, searchSerial);
                searchSerialResult = -1;
            }
            
        }
        
        /// <summary>
        /// Reads the allowed-serial list from one reply. reply[2] holds the count, and each serial
        /// follows in four bytes, low byte first, starting at reply[3]. Up to ten serials are
        /// decoded here after the array is zeroed.
        /// </summary>
        private static void GetAllowedSerials_Reply(byte[] reply) {
            int serialsCount = 0;
            int currentIndex = 2;
            serialsCount = reply[currentIndex++];
            // Larger lists are read in pages of 15, rounded up, so 40 serials request pages 1 to
            // 3.
            if (serialsCount > _OldSerialsCountLimit) {
                ReadSerialsPages((serialsCount + MAX_SERIAL_NUMBERS_PAGE - 1) / MAX_SERIAL_NUMBERS_PAGE);
                return;
            }

            for (int i = 0; i < allowedSerialNumbers.Length; i++) {
                allowedSerialNumbers[i] = 0;
            }
            // The index goes back to 2 because the loop pre-increments it, so the first serial
            // starts at reply[3], right after the count.
            currentIndex = 2;
            for (int i = 0; i < serialsCount; i++) {
                byte bLowByteA = reply[++currentIndex];
                byte bHighByteA = reply[++currentIndex];
                byte bLowByteB = reply[++currentIndex];
                byte bHighByteB = reply[++currentIndex];
                long iSerial = bLowByteA + (bHighByteA << 8) + (bLowByteB << 16) + (bHighByteB << 24);
                allowedSerialNumbers[i] = iSerial;
            }
            
            MainFormUpdateSerialsList(allowedSerialNumbers);

        }

        /// <summary>
        /// Copies the status into collectorSettings one byte down, derives the stored-note and
        /// online-sensor counts and clears the online lists for the new cycle. In the configurator
        /// the first status is written back through SetSettings with the current clock, and every
        /// status starts a GetNotes read.
        /// </summary>
        private static void GetStatus_Reply(byte[] reply)
        {
            for (int i = 1; i < reply.Length - 1; i++)
            {
                collectorSettings[i] = reply[i + 1];
            }

            StoredNotesCount = collectorSettings[(int)Status.StoredNotesLow] + (collectorSettings[(int)Status.StoredNotesHigh] << 8);
            // The online count is a single byte, so at most 255 today's records are expected,
            // matching the one-byte index that GetTodayData sends.
            ConnectedCount = collectorSettings[(int)Status.SensorsOnline];

            onlineSensors.Clear();
            onlineRecords.Clear();

            if (currentAppType == ApplicationType.USBConfigurator)
            {
                if (!FirstStatusReceived)
                {
                    SetSettings();
                    FirstStatusReceived = true;
                }
            }

            MainFormUpdate(collectorSettings);

            if (currentAppType == ApplicationType.USBConfigurator)
                GetNotes();
        }

        /// <summary>
        /// Set only in GetStatus_Reply and never cleared in this class, so the configurator's
        /// settings echo happens once per run.
        /// </summary>
        private static bool FirstStatusReceived = false;
        
        /// <summary>
        /// Handles one record reply. A Record is built from the raw report, and the reply is
        /// counted by the echoed command code. Valid records go to tmpRecList or tmpErrList, and
        /// valid today's data also goes to onlineRecords. A reply that arrives while readingRecords
        /// is set is dropped without being counted. When all four counters reach their targets they
        /// are zeroed and the finalize step for the current program runs.
        /// </summary>
        private static void ReadNote_Reply(byte[] reply)
        {
            Record rec;
            bool isRegular = false;
            bool isError = false;

            rec = new Record(reply);

            if (readingRecords)            
                return;

            /* We are now reading collector records. 
             * This place busy, any others records comes to wait position. */

            if (rec.isValid)
                readingRecords = true;

            // Invalid records are still counted, so a bad reply does not keep the completion check
            // below from passing.
            switch (reply[1])
            {
                case _ReadTodayData:
                    TodayNotesRead++;
                    if (rec.isValid)
                        onlineRecords.Add(rec);

                    isRegular = true;
                    break;
                case _ReadStoredNote:
                    StoredNotesRead++;
                    isRegular = true;
                    break;
                case _ReadStoredError:
                    StoredErrorRead++;
                    isError = true;
                    break;
                case _ReadTodayError:
                    TodayErrorRead++;
                    isError = true;
                    break;
                default:
                    // Any other code abandons the cycle: all counters go back to 0 and the reading
                    // flag is released.
                    TodayNotesRead = 0;
                    StoredNotesRead = 0;
                    StoredErrorRead = 0;
                    TodayErrorRead = 0;
                    readingRecords = false;
                    return;
            }

            if (isRegular && rec.isValid)
                tmpRecList.Add(rec);
            else
            if (isError && rec.isValid)
                tmpErrList.Add(rec);


            // The configurator never requests today's errors, so that counter is forced to its
            // target to let the check below pass.
            if (currentAppType == ApplicationType.USBConfigurator)
            {
                TodayErrorRead = ConnectedCount; // USB Configurator does not want to read error quantity;
            }

            // Completion needs every counter to match its target. With 3 stored notes and 2
            // connected sensors, finalize runs on the tenth counted reply, after 3 stored notes, 2
            // today's records, 3 stored errors and 2 today's errors.
            if (StoredNotesCount == StoredNotesRead && ConnectedCount == TodayNotesRead &&
                StoredNotesCount == StoredErrorRead && ConnectedCount == TodayErrorRead)
            {
                if (currentAppType == ApplicationType.USBConfigurator)
                    Log("Finished reading {0} today's notes.", TodayNotesRead);
                else
                    Log("Finished reading {0} stored notes and {1} today's notes.", StoredNotesRead, TodayNotesRead);
                StoredNotesRead = 0;
                TodayNotesRead = 0;
                StoredErrorRead = 0;
                TodayErrorRead = 0;

                if (currentAppType == ApplicationType.USBConfigurator)
                    FinalizeConfiguratorRecordRead();
                else
                    FinalizeRecordRead();
            }
            // The flag is released after the finalize step, which sets and clears it itself, so
            // the next reply is accepted.
            readingRecords = false;
        }     

        /// <summary>
        /// Linear search by serial string; returns the first match, or null when the serial is
        /// unknown.
        /// </summary>
        private static Sensor FindBySerial(string sn)
        {
            foreach (Sensor s in sensorsList)
            {
                if (s.m_Serial == sn)
                    return s;
            }
            return null;
        }

        public enum RecType
        {
            Regular,
            Error
        };

        /// <summary>
        /// Configurator version of phase 1. An unknown serial gets a new sensor with no group,
        /// added only to sensorsList. Only regular records are attached to the sensor; an error
        /// record just has its owner set. It always returns true.
        /// </summary>
        private static bool UpdateConfiguratorSensor(Record r, RecType type)
        {
            Sensor s = null;
            Group g = null;
            
            s = FindBySerial(r.Serial);
            if (s == null)
            {
                Console.WriteLine("Sensor {0} not found. Creating new.", r.Serial);
                s = new Sensor(r.Serial, r.Serial, "", g);
                sensorsList.Add(s);
            }
            if (type == RecType.Regular)
                s.AddRec(r);

            r.ownerSensor = s;
            return true;
        }
                
        /// <summary>
        /// Attaches a record to its sensor, creating one in the first settings group when the
        /// serial is unknown. LoadSettings adds an Unsorted group when none exists, so m_Groups[0]
        /// is present once it has run. It always returns true.
        /// </summary>
        private static bool UpdateSensor_Phase1(Record r, RecType type)
        {
            Sensor s = null;
            Group g = null;
            if (CurrentSettings.m_Groups.Count > 0)
                g = CurrentSettings.m_Groups[0];

            s = FindBySerial(r.Serial);
            if (s == null)
            {
                Console.WriteLine("Sensor {0} not found. Creating new.", r.Serial);
                s = new Sensor(r.Serial, r.Serial, "", g);
                sensorsList.Add(s);
                g.m_Sensors.Add(s);
            }
            if (type == RecType.Regular)
                s.AddRec(r);
            else if (type == RecType.Error)
                s.AddErr(r);

            r.ownerSensor = s;
            return true;
        }

        /// <summary>
        /// A sensor with no saved records takes its last-record date and count from the batch. A
        /// save failure is logged and returns false, and the batch is then kept in memory.
        /// </summary>
        private static bool UpdateSensor_Phase2(Sensor s)
        {
            if (s.m_Records == 0)
            {
                if (s.m_RecList.Count > 0)
                {
                    s.m_LastRec = s.m_RecList[0].m_Date;
                    s.m_Records = (uint)s.m_RecList.Count;
                }
            }
            try
            {
                s.Save();
                s.m_RecList.Clear();
            }
            catch (Exception e)
            {
                Log("Saving sensor {0} failed: {1}", s.m_Serial, e.Message);
                return false;
            }
            return true;
        }
                
        /// <summary>
        /// The export file and the sensor data files both live in the working directory.
        /// </summary>
        public static string GetAppDirectory()
        {
            return GetWorkingDirectory();
        }

        public static string GetDataDirectory()
        {
            //The database will be loacated inside the working directory always
            return GetWorkingDirectory();
        }

        /// <summary>
        /// Ensures the application's key under HKEY_CURRENT_USER\SOFTWARE has an ImportDir value,
        /// writing the desktop path when the value is missing. It falls back to the desktop when
        /// the stored folder does not exist. The string NULL is the default passed to GetValue and
        /// marks a missing value.
        /// </summary>
        public static void InstallRegAutorun()
        {
            RegistryKey oHkcuKey = Registry.CurrentUser;
            object oImportDir;
            string importDir;

            importDir = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // If CreateSubKey throws, the empty catch leaves oHkcuKey at the CurrentUser root, so
            // ImportDir is then read and written there.
            try
            {
                oHkcuKey = oHkcuKey.CreateSubKey("SOFTWARE\\Syrevex\\Statistic");
            }
            catch { }
            oImportDir = oHkcuKey.GetValue("ImportDir", "NULL");
            if (((string)oImportDir).Equals("NULL"))
            {
                oHkcuKey.SetValue("ImportDir", importDir);
            }
            else
            {
                importDir = oImportDir.ToString();
            }
            if (!Directory.Exists(importDir))
            {
                importDir = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
        }

        #endregion

        #region Client

        /// <summary>
        /// Attaches the gathered regular records to in-memory sensors, hands today's records to the
        /// form and clears both lists. Nothing is saved or exported, and readingRecords is held for
        /// the duration.
        /// </summary>
        static void FinalizeConfiguratorRecordRead()
        {
            readingRecords = true;

            Log("Finalize data collection");

            foreach (Record r in tmpRecList)
            {
                UpdateConfiguratorSensor(r, RecType.Regular);
            }
            tmpRecList.Clear();
            
            MainFormUpdateSensors(onlineRecords);
            onlineRecords.Clear();
            
            readingRecords = false;
        }

        /// <summary>
        /// Ends a full read cycle in a fixed order. Sensors are closed, phase 1 distributes records
        /// and errors to sensors, phase 2 saves each sensor, the form gets today's records and the
        /// settings are saved. Only after that may the collector be cleared, followed by the export
        /// and any uploads.
        /// </summary>
        static void FinalizeRecordRead()
        {
            readingRecords = true;
         
            Log("Finalize data collection");
                        
            foreach (Sensor s in sensorsList)
                s.Close();
           
            Log("Apply Records Phase 1");
            foreach (Record r in tmpRecList)
            {
                UpdateSensor_Phase1(r, RecType.Regular);
            }
            
            foreach (Record r in tmpErrList)
            {
                UpdateSensor_Phase1(r, RecType.Error);
            }
            
            tmpRecList.Clear();
            tmpErrList.Clear();

            Log("Apply Records Phase 2");
            bool saved = true;
            foreach (Sensor s in sensorsList)
            {
                // The compound &= does not short-circuit and the call sits on its right, so every
                // sensor is saved even after an earlier failure, while saved stays false.
                saved &= UpdateSensor_Phase2(s);
            }

            MainFormUpdateSensors(onlineRecords);
            onlineRecords.Clear();

            CurrentSettings.Save();

            // The clear command is queued only after every sensor's data has been saved locally.
            if (CurrentSettings.eraseCollectorAfterReading && saved)            
                ClearCollectorMemory();                

            // The archive is rebuilt at the same path every cycle. Uploads are attempted only when
            // ExportSettings returned without an exception.
            string exFile = System.IO.Path.Combine(GetAppDirectory(), "export.syrevex");
            bool exportOk = false;

            try
            {
                Log("Exporting database to file '{0}'", exFile);
                if (File.Exists(exFile)) //Delete the file previously exported
                    File.Delete(exFile);

                ExportSettings(exFile);
                exportOk = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Auto-export failed: {0}", ex.Message);
                exportOk = false;
            }

            if (exportOk)
            {
                // autoImport is a flags value, so the FTP upload and the local copy can both run
                // in one cycle.
                if ((autoImport & AutoImportOptions.Ftp) == AutoImportOptions.Ftp)
                {
                    Log("Uploading exported file to FTP.");
                    UploadToFtp(exFile);
                }
                if ((autoImport & AutoImportOptions.Local) == AutoImportOptions.Local)
                {
                    Log("Uploading exported file to Local/Network Directory.");
                    UploadToLocalDirectory(exFile);
                }
            }

            readingRecords = false;

            Close();
        }

        /// <summary>
        /// The remote name is host/dir/clientID.syrevex. Any empty field skips the upload. The old
        /// remote file is deleted first, and a failed delete does not stop the upload.
        /// </summary>
        static void UploadToFtp(string srcFile)
        {
            string ftpFileName = null;            
            if (CurrentSettings.ftpHost != "" && CurrentSettings.ftpDir != "" && CurrentSettings.clientID != "")
            {                
                ftpFileName = String.Format("ftp://{0}/{1}/{2}.syrevex", 
                    CurrentSettings.ftpHost, CurrentSettings.ftpDir,
                    CurrentSettings.clientID);
            }
            else
            {
                ftpFileName = null;

                Log("FTP URI Not available, please check host, dir and client id.");
            }
            if (ftpFileName != null)
            {
                // Note: Always use forward slashes for FTP and HTTP

                // Delete existing file

                string[] deleteFtpArgs = { CurrentSettings.ftpUser, CurrentSettings.ftpPass, ftpFileName };
                // Exceptions from either FTP call are logged and not rethrown, so
                // FinalizeRecordRead carries on to the local copy.
                try
                {
                   AsynchronousFtp.DeleteFileFromServer(deleteFtpArgs);
                    Log("FTP File deleted OK . '{0}'", ftpFileName);
                }
                catch (Exception ex)
                {
                    Log("FTP File delete FAILED. '{0}' ({1})", ftpFileName, ex.Message);
                }

                // The argument arrays are positional: user and password, then the remote name for
                // the delete, or the local source and remote name for the upload.
                string[] ftpArgs = { CurrentSettings.ftpUser, CurrentSettings.ftpPass, srcFile, ftpFileName };
                try
                {
                    AsynchronousFtp.SendFile(ftpArgs);
                    Log("FTP Upload OK. '{0}'->'{1}'", srcFile, ftpFileName);
                }
                catch (Exception ex)
                {
                    Log("FTP Upload FAILED. '{0}'->'{1}' ({2})",
                        srcFile, ftpFileName, ex.Message);
                }
            }
        }

        /// <summary>
        /// The target is clientID.syrevex in the configured folder. It is deleted before the copy
        /// because File.Copy without overwrite fails when the target exists.
        /// </summary>
        static void UploadToLocalDirectory(string srcFile)
        {
            FileInfo fi = new FileInfo(srcFile);
            string destLocationLocalNetwork;
            if (CurrentSettings.localNetworkResourcePath != "" && CurrentSettings.clientID != "")
            {
                destLocationLocalNetwork = Path.Combine(CurrentSettings.localNetworkResourcePath,
                    String.Format("{0}.syrevex", CurrentSettings.clientID));
            }
            else
            {
                Log("Cannot Upload. Please check Local/Network Directory Path and Client ID");
                return;
            }
            // A failed delete is only logged. File.Copy then finds the target still present and
            // throws, and that failure is logged as well.
            if (File.Exists(destLocationLocalNetwork))
            {
                try
                {
                    File.Delete(destLocationLocalNetwork);
                }
                catch (Exception ex)
                {
                    Log("Unable to delete file '{0}'. Details: {1}",
                        destLocationLocalNetwork, ex.Message);
                }
            }
            try
            {
                File.Copy(srcFile, destLocationLocalNetwork);
                Log("File successfully copied to '{0}'", destLocationLocalNetwork);
            }
            catch (Exception ex)
            {
                Log("Unable to copy '{0}' to '{1}'. Details: {2}",
                    srcFile, destLocationLocalNetwork, ex.Message);
            }
        }
#endregion

        #region Utilities
        /// <summary>
        /// Completion callback for each read. After a successful reply it stops the timeout,
        /// dispatches on the echoed command code at Data[1], marks the link ready and moves the
        /// queue on. Handlers run before ready is set, so any request they issue is queued behind
        /// the reports already waiting.
        /// </summary>
        public static void DataRead(HidDeviceData buf) {
            // A failed read returns before the timeout is stopped, before ready is reset and
            // before the queue is drained, so the stalled command ends when the timeout fires.
            if (buf.Status != HidDeviceData.ReadStatus.Success)            
                return;

            TimeoutStop();           

            switch (buf.Data[1])
            {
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
                    if (memoryClearVoid != null)
                        memoryClearVoid();                    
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
                    Log("Received reply for an unknown command={0}", buf.Data[1]);                    
                    break;
            }

            // ready must be set before the queue is drained, because Write sends only when it is
            // set and would otherwise append the next report again.
            ready = true;           

            // After a status reply outside the configurator, a GetStoredNote(-1) marker at the
            // head is replaced by the real reads, sized from that reply. The first of them goes
            // out directly because ready is already set, and the rest queue behind it.
            if (cmdQueue.Count > 0)
            {
                if (buf.Data[1] == _GetStatus 
                    && cmdQueue[0][1] == _ReadStoredNote
                    && currentAppType != ApplicationType.USBConfigurator)
                {
                    // Special case to read data
                    cmdQueue.RemoveAt(0);
                    StoredNotesRead = 0;
                    TodayNotesRead = 0;
                    StoredErrorRead = 0;
                    TodayErrorRead = 0;
                    for (int i = StoredNotesCount; i > 0; i--)
                    {                    
                        GetStoredNote(i - 1);                                                
                    }
                    for (int i = ConnectedCount; i > 0; i--)
                    {
                        GetTodayData(i - 1);                                                
                    }
                    for (int i = StoredNotesCount; i > 0; i--)
                    {
                        GetStoredError(i - 1);                                                
                    }
                    for (int i = ConnectedCount; i > 0; i--)
                    {
                        GetTodayError(i - 1);                                                
                    }
                    if (StoredNotesCount == 0 && ConnectedCount == 0)
                    {
                        Log("No data to read. Collector has no stored notes and no records from connected sensors.");
                        Close();                        
                    }
                }
                else
                {
                    // With ready set, Write sends this report instead of queueing it, and the head
                    // entry is removed afterwards.
                    Write(cmdQueue[0]);
                    cmdQueue.RemoveAt(0);
                }
            }
        }
        
        /// <summary>
        /// Calls the pairing callback, if set, then shows a modal confirmation box inside the read
        /// callback. DataRead does not mark the link ready or move the queue until the box is
        /// dismissed.
        /// </summary>
        private static void ConnectNewSensor_Reply() {
            if (serialSearchComplete != null)
                serialSearchComplete();
            System.Windows.Forms.MessageBox.Show("New sensor paired successfully", "Pairing completed.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Write completion callback. It ignores the result and starts the timeout, so the timer
        /// measures the wait for the reply.
        /// </summary>
        public static void DataSend(bool res) {            
            TimeoutStart();
        }

        /// <summary>
        /// One-shot handler that Write registers for CheckNewConnection; the timeout handler runs
        /// it once and then clears it.
        /// </summary>
        static void NewConnectionTimedOut() {
            Log("Unable to find sensor in range.");
            searchSerialResult = 0;
        }

        /// <summary>
        /// Single gateway for outgoing reports. When the link is free it records the command code,
        /// marks the link busy, writes the report and arms a read for the reply; otherwise the
        /// report joins cmdQueue. A CheckNewConnection request also gets a ten-second timeout and
        /// the NewConnectionTimedOut handler.
        /// </summary>
        static void Write(byte[] data) {
            if (collector == null) {
                Log("Unexpected critical error. Collector write failed.");
                return;
            }
            if (ready) {
                lastCmd = data[1];                
                if (lastCmd == _CheckNewConnection) {
                    Timeout = 10000;
                    usbTimeoutHandler = new Task(NewConnectionTimedOut);
                }
                ready = false;
                collector.Write(data, wc);
                collector.Read(rc);
            } else {
                cmdQueue.Add(data);
            }
            
        }

        static void DumpData(byte[] data) {
        }
        
        public static void GetDateTime() {
        }
        
        /// <summary>
        /// Each request builder below has the same shape: byte 0 is report ID 0, byte 1 the command
        /// code, then any parameters, with 0xFF filling the rest up to byte 64.
        /// </summary>
        public static void GetStatus() {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _GetStatus;
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        //Get a stored note in the record buffer [i]
        public static void GetStoredNote(int index) {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ReadStoredNote;
            // The index goes out as two bytes, low first, so index 300 becomes 0x2C, 0x01. The -1
            // marker used by Collect encodes as 0xFF, 0xFF.
            data[i++] = (byte)(index & 0x00FF);
            data[i++] = (byte)(index >> 8);
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// Uses the same two-byte index as GetStoredNote; GetNotes calls it once per stored note.
        /// </summary>
        public static void GetStoredError(int index) {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ReadStoredError;
            data[i++] = (byte)(index & 0x00FF);
            data[i++] = (byte)(index >> 8);
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// Today's records are addressed by a single byte, so the cast keeps only the low eight
        /// bits of the index.
        /// </summary>
        public static void GetTodayData(int index) {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ReadTodayData;
            data[i++] = (byte)index;
            while (i < 65) data[i++] = _NOT_USED;

            Write(data);
        }

        /// <summary>
        /// Uses the same one-byte index as GetTodayData; the configurator never sends this request.
        /// </summary>
        public static void GetTodayError(int index) {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ReadTodayError;
            data[i++] = (byte)index;
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// Zeroes the local list and resets the page position before the request, so a paged reply
        /// fills the array from slot 0.
        /// </summary>
        public static void GetAllowedSerials() {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ReadAllowCounterList;
            while (i < 65) data[i++] = _NOT_USED;

            ClearAllowedSerials();            
            Write(data);
        }

        /// <summary>
        /// The report carries no serial. The expected serial is kept in searchSerial and compared
        /// when the reply arrives, and Write arms a ten-second timeout for this command.
        /// </summary>
        public static void CheckNewConnection(long serial) {
            byte[] data = new byte[65];
            int i = 0;
            searchSerial = serial;
            data[i++] = 0;
            data[i++] = _CheckNewConnection;
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// The serial goes out as four bytes, low first: 123456 (0x0001E240) becomes 0x40, 0xE2,
        /// 0x01, 0x00. Bits above 32 are dropped.
        /// </summary>
        public static void AddNewSerialToList(long serial) {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0;
            data[i++] = _AddNewSerialToList;
            data[i++] = (byte)(serial & 0xFF);
            data[i++] = (byte)((serial & 0xFF00) >> 8);
            data[i++] = (byte)((serial & 0xFF0000) >> 16);
            data[i++] = (byte)((serial & 0xFF000000) >> 24);
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        //This method deletes the serials specified.
        public static void DeleteAllowedSerials(long[] serialNumbers) {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0;
            data[i++] = _DeleteSerialsFromList;
            // Byte 2 counts the non-zero entries. Zeros act as empty slots and are skipped both
            // here and in the loop. Each serial takes four bytes from index 3, so at most 15 fit
            // before byte 64; a sixteenth would index past the end of the report.
            data[i++] = (byte)Array.FindAll(serialNumbers, s => s != 0).Length;            
            for (int j = 0; j < serialNumbers.Length; j++) {
                if (serialNumbers[j] == 0) continue;                
                data[i++] = (byte)(serialNumbers[j] & 0xFF);
                data[i++] = (byte)((serialNumbers[j] & 0xFF00) >> 8);
                data[i++] = (byte)((serialNumbers[j] & 0xFF0000) >> 16);
                data[i++] = (byte)((serialNumbers[j] & 0xFF000000) >> 24);                
            }
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        public static void ConnectNewSensor() {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ConnectNewSensor;
            while (i < 65) data[i++] = _NOT_USED;

            Write(data);
        }

        /// <summary>
        /// Asks the collector to erase its stored data; the reply invokes memoryClearVoid.
        /// FinalizeRecordRead issues it only after every sensor has been saved.
        /// </summary>
        public static void ClearCollectorMemory() {

            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ClearCollectorMemory;
            while (i < 65) data[i++] = _NOT_USED;

            Write(data);
        }

        //Write to the collector's memory the following:
        //rf sync period,
        //sound alarm threshold, etc....       
        private static void SetSettings() {
            // Echoes the settings from the last status reply back to the collector with the PC
            // clock. Payload byte n carries collectorSettings[n - 1], so SensorAutoErase (4) lands
            // at byte 5 and the clock at bytes 59 to 64.
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _SetSettings;
            // Bytes 2 to 4 are skipped and keep the array's zero default.
            i += 3;
            data[i++] = collectorSettings[(int)Status.SensorAutoErase];
            data[i++] = collectorSettings[(int)Status.ClockAutoSync];
            data[i++] = collectorSettings[(int)Status.RFSyncPeriodLow];
            data[i++] = collectorSettings[(int)Status.RFSyncPeriodHigh];
            data[i++] = collectorSettings[(int)Status.SoundAlarmPeriodLow];
            data[i++] = collectorSettings[(int)Status.SoundAlarmPeriodHigh];
            while (i < 65) data[i++] = _NOT_USED;
            data[59] = (byte)DateTime.Now.Hour;
            data[60] = (byte)DateTime.Now.Minute;
            data[61] = (byte)DateTime.Now.Second;
            data[62] = (byte)DateTime.Now.Day;
            data[63] = (byte)DateTime.Now.Month;
            // The year is sent as an offset from 2000, so 2024 goes out as 24.
            data[64] = (byte)(DateTime.Now.Year - 2000);
            Write(data);
        }

        /// <summary>
        /// The interval and threshold are sent as 16-bit values, low byte first. Higher bits are
        /// dropped. beepToggle goes to byte 23, Status.BeepWhenCrossing shifted by one.
        /// </summary>
        public static void SetSettings(bool autoErase, bool timeSync, int rfSyncInterval, int alarmThreshold, int beepToggle) {
            // Bytes 2 to 4 stay 0, and the two flags go out as 1 or 0. Example: an rfSyncInterval
            // of 600 (0x0258) is sent as 0x58, then 0x02.
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _SetSettings;
            i += 3;
            data[i++] = (byte)(autoErase ? 1 : 0);
            data[i++] = (byte)(timeSync ? 1 : 0);
            data[i++] = (byte)(rfSyncInterval & 0x00FF);
            data[i++] = (byte)(rfSyncInterval >> 8);
            data[i++] = (byte)(alarmThreshold & 0x00FF);
            data[i++] = (byte)(alarmThreshold >> 8);
            while (i < 65) data[i++] = _NOT_USED;
            data[(int)Status.BeepWhenCrossing + 1] = (byte)beepToggle;

            // Without time sync, bytes 59 to 64 keep the 0xFF filler instead of the clock.
            if (timeSync) {
                data[59] = (byte)DateTime.Now.Hour;
                data[60] = (byte)DateTime.Now.Minute; 
                data[61] = (byte)DateTime.Now.Second;
                data[62] = (byte)DateTime.Now.Day; 
                data[63] = (byte)DateTime.Now.Month; 
                data[64] = (byte)(DateTime.Now.Year - 2000);
            }

            Write(data);            
        }



        /// <summary>
        /// The reply chains further requests: GetDevType_Reply asks for the settings block that
        /// matches the reported type.
        /// </summary>
        public static void GetDevType() {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _GetDevType;
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// The reply is decoded by GetTCPIPsettings_Reply into the public network fields below.
        /// </summary>
        public static void GetTCPIPsettings() {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _GetTCPIPsettings;
            while (i < 65) data[i++] = _NOT_USED;
            
            Write(data);
        }

        /// <summary>
        /// Issues both halves. The second always follows the first, because the first Write marks
        /// the link busy and the second is queued.
        /// </summary>
        public static void GetGPRSsettings() {
            GetGPRSsettings(1);
            GetGPRSsettings(2);
        }

        /// <summary>
        /// Part 1 requests the server block and part 2 the text block; any other value leaves byte
        /// 1 at 0.
        /// </summary>
        private static void GetGPRSsettings(int part)
        {            
            byte[] data = new byte[65];
            int i = 2;
            data[0] = 0x00;
            if (part == 1) {
                data[1] = _GetGPRSsettings1;
            } else if (part == 2) {
                data[1] = _GetGPRSsettings2;
            }
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }
                
        /// <summary>
        /// Stores reply[2] and follows up with the matching settings read; a Basic collector gets
        /// no further request.
        /// </summary>
        private static void GetDevType_Reply(byte[] reply)
        {
            DeviceType = reply[2];
                        
            switch (DeviceType)
            {
                case _DeviceTypeGPRS:
                    GetGPRSsettings();
                    break;
                case _DeviceTypeTCPIP:
                    GetTCPIPsettings();
                    break;
            }
        }
        /// <summary>
        /// Network settings decoded from the TCP/IP or GPRS replies and encoded back by the
        /// setters. The remote server fields are shared by both kinds of collector.
        /// _TCPIPUploadInterval holds 1 until a reply overwrites it.
        /// </summary>
        public static IPAddress _TCPIPRemoteServerIP;
        public static uint _TCPIPRemoteServerPort;
        public static ulong _TCPIPFactoryNumber;
        public static IPAddress _TCPIPLocalIP;
        public static IPAddress _TCPIPLocalMask;
        public static IPAddress _TCPIPLocalGateway;
        public static uint _TCPIPUploadInterval = 1;
        public static long RelayIncomingPreset = 0;
        public static long RelayOutgoingPreset = 0;
        public static long TotalInPreset = 0;
        public static int RelayTimeOn = 0;
        public static byte[] CollectorMac = new byte[6];
        public static int IncomingAction = 0;
        public static int OutgoingAction = 0;

        /// <summary>
        /// _TCPIPAutoGetSettings reflects the DHCP byte. The three GPRS strings stay null until a
        /// second-block reply arrives and must be set before SetGPRSsettings2 runs, because it
        /// calls ToCharArray on each. currentSerialNumber is the next slot a page reply writes in
        /// allowedSerialNumbers.
        /// </summary>
        public static bool _TCPIPAutoGetSettings;
        public static String _GPRSAccessPointName;
        public static String _GPRSUsername;
        public static String _GPRSPassword;
        public static int currentSerialNumber = 0;
        private static void GetTCPIPsettings_Reply(byte[] reply) {
            _TCPIPAutoGetSettings = (reply[2] == 0x01);
            string sTCPIPRemoteServerIP = String.Format("{0}.{1}.{2}.{3}", reply[6], reply[5], reply[4], reply[3]);
            if (!IPAddress.TryParse(sTCPIPRemoteServerIP, out _TCPIPRemoteServerIP))
                _TCPIPRemoteServerIP = new IPAddress(0);

            _TCPIPRemoteServerPort = reply[7] + ((uint)reply[8] << 8);
            // The sum is cast to uint before widening, so a high byte of 0x80 or more still gives
            // a positive factory number.
            _TCPIPFactoryNumber = (uint)(reply[9] + (reply[10] << 8) + (reply[11] << 16) + (reply[12] << 24));

            string sTCPIPLocalIP = String.Format("{0}.{1}.{2}.{3}", reply[16], reply[15], reply[14], reply[13]);
            if (!IPAddress.TryParse(sTCPIPLocalIP, out _TCPIPLocalIP))
                _TCPIPLocalIP = new IPAddress(0);

            string sTCPIPLocalMask = String.Format("{0}.{1}.{2}.{3}", reply[20], reply[19], reply[18], reply[17]);
            if (!IPAddress.TryParse(sTCPIPLocalMask, out _TCPIPLocalMask))
                _TCPIPLocalMask = new IPAddress(0);

            string sTCPIPLocalGateway = String.Format("{0}.{1}.{2}.{3}", reply[24], reply[23], reply[22], reply[21]);
            if (!IPAddress.TryParse(sTCPIPLocalGateway, out _TCPIPLocalGateway))
                _TCPIPLocalGateway = new IPAddress(0);

            _TCPIPUploadInterval = reply[25] + ((uint)reply[26] << 8);

            RelayIncomingPreset = reply[33] + (reply[34] << 8) + (reply[35] << 16) + (reply[36] << 24);
            RelayOutgoingPreset = reply[37] + (reply[38] << 8) + (reply[39] << 16) + (reply[40] << 24);
            TotalInPreset = reply[41] + (reply[42] << 8) + (reply[43] << 16) + (reply[44] << 24);

            RelayTimeOn = reply[45] + (reply[46] <<  8);
            IncomingAction = reply[47];
            OutgoingAction = reply[48];

            // Maps CollectorMacLow to CollectorMacHigh (26 to 31) onto reply[27] to reply[32],
            // filling CollectorMac[0] to CollectorMac[5].
            for (int i = (int)TCPIPsettings.CollectorMacLow; i <= (int)TCPIPsettings.CollectorMacHigh; i++) {
                CollectorMac[i - (int)TCPIPsettings.CollectorMacLow] = reply[i + 1];
            }
            
            // The form is signalled with the status bytes; the decoded network values are in the
            // public static fields.
            MainFormUpdate(collectorSettings);
        }

        /// <summary>
        /// Handles both GPRS halves, told apart by reply[1]. The first half uses the same server
        /// address, port and factory number layout as the TCP/IP block. The second holds three text
        /// fields, each read byte by byte as characters until a 0x00 or the end of its range.
        /// </summary>
        private static void GetGPRSsettings_Reply(byte[] reply) {
            string sip;
            StringBuilder sb;
            int j;
            if (reply[1] == _GetGPRSsettings1) {
                sip = String.Format("{0}.{1}.{2}.{3}", reply[6], reply[5], reply[4], reply[3]);
                if (!IPAddress.TryParse(sip, out _TCPIPRemoteServerIP))
                    _TCPIPRemoteServerIP = new IPAddress(0);

                _TCPIPRemoteServerPort = reply[7] + ((uint)reply[8] << 8);
                _TCPIPFactoryNumber = (uint)(reply[9] + (reply[10] << 8) + (reply[11] << 16) + (reply[12] << 24));
            } else if (reply[1] == _GetGPRSsettings2) {
                sb = new StringBuilder();
                for (j = (int)GPRSsettings2.APNASCIIFirst; j <= (int)GPRSsettings2.APNASCIILast; j++) {
                    if (reply[j + 1] == 0x00) break; //Stop reading if NULL character is hit.
                    sb.Append((Char)reply[j + 1]);
                }
                _GPRSAccessPointName = sb.ToString();
                sb = new StringBuilder();
                for (j = (int)GPRSsettings2.GPRSNameFirst; j <= (int)GPRSsettings2.GPRSNameLast; j++) {
                    if (reply[j + 1] == 0x00) break; //Stop reading if NULL character is hit.
                    sb.Append((Char)reply[j + 1]);
                }
                _GPRSUsername = sb.ToString();
                sb = new StringBuilder();
                for (j = (int)GPRSsettings2.GPRSPassFirst; j <= (int)GPRSsettings2.GPRSPassLast; j++) {
                    if (reply[j + 1] == 0x00) break; //Stop reading if NULL character is hit.
                    sb.Append((Char)reply[j + 1]);
                }
                _GPRSPassword = sb.ToString();
            }
            MainFormUpdate(collectorSettings);
        }

        /// <summary>
        /// This builds the layout GetTCPIPsettings_Reply reads. Addresses go out last octet first,
        /// and the factory number bytes at 9 to 12 and the MAC bytes at 27 to 32 are skipped and
        /// left at 0. The address fields must be IPv4, because only indexes 0 to 3 are used.
        /// </summary>
        public static void SetTCPIPsettings()
        {
            byte[] ip;
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _SetTCPIPsettings;
            data[i++] = (byte)(_TCPIPAutoGetSettings ? 1 : 0);
            ip = _TCPIPRemoteServerIP.GetAddressBytes();
            data[i++] = ip[3];
            data[i++] = ip[2];
            data[i++] = ip[1];
            data[i++] = ip[0];
            data[i++] = (byte)(_TCPIPRemoteServerPort & 0x000000FF);
            data[i++] = (byte)(_TCPIPRemoteServerPort >> 8);
            i += 4;
            ip = _TCPIPLocalIP.GetAddressBytes();
            data[i++] = ip[3];
            data[i++] = ip[2];
            data[i++] = ip[1];
            data[i++] = ip[0];
            ip = _TCPIPLocalMask.GetAddressBytes();
            data[i++] = ip[3];
            data[i++] = ip[2];
            data[i++] = ip[1];
            data[i++] = ip[0];
            ip = _TCPIPLocalGateway.GetAddressBytes();
            data[i++] = ip[3];
            data[i++] = ip[2];
            data[i++] = ip[1];
            data[i++] = ip[0];
            data[i++] = (byte)(_TCPIPUploadInterval & 0x000000FF);
            data[i++] = (byte)(_TCPIPUploadInterval >> 8);
            i += 6;
            // Each preset goes out in four bytes, low first; for example, 1000 (0x3E8) becomes
            // 0xE8, 0x03, 0x00, 0x00.
            data[i++] = (byte)(RelayIncomingPreset & 0x000000FF);
            data[i++] = (byte)((RelayIncomingPreset & 0x0000FF00) >> 8);
            data[i++] = (byte)((RelayIncomingPreset & 0x00FF0000) >> 16);
            data[i++] = (byte)((RelayIncomingPreset & 0xFF000000) >> 24);
            data[i++] = (byte)(RelayOutgoingPreset & 0x000000FF);
            data[i++] = (byte)((RelayOutgoingPreset & 0x0000FF00) >> 8);
            data[i++] = (byte)((RelayOutgoingPreset & 0x00FF0000) >> 16);
            data[i++] = (byte)((RelayOutgoingPreset & 0xFF000000) >> 24);
            data[i++] = (byte)(TotalInPreset & 0x000000FF);
            data[i++] = (byte)((TotalInPreset & 0x0000FF00) >> 8);
            data[i++] = (byte)((TotalInPreset & 0x00FF0000) >> 16);
            data[i++] = (byte)((TotalInPreset & 0xFF000000) >> 24);
            data[i++] = (byte)(RelayTimeOn & 0x00FF);
            data[i++] = (byte)(RelayTimeOn >> 8);
            data[i++] = (byte)IncomingAction;
            data[i++] = (byte)OutgoingAction;
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// Sends the server address last octet first at bytes 3 to 6 and the port low byte first at
        /// bytes 7 and 8. Byte 2, the DHCP flag in the TCP/IP layout, is always 0xFF, and the
        /// factory number is not sent.
        /// </summary>
        public static void SetGPRSsettings1() {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _SetGPRSsettings1;

            byte[] ip = _TCPIPRemoteServerIP.GetAddressBytes();
            data[i++] = 0xFF;
            data[i++] = ip[3];
            data[i++] = ip[2];
            data[i++] = ip[1];
            data[i++] = ip[0];
            data[i++] = (byte)(_TCPIPRemoteServerPort & 0x000000FF);
            data[i++] = (byte)(_TCPIPRemoteServerPort >> 8);
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// The field widths are 31, 16 and 16 bytes, and each field is padded with 0xFF. A string
        /// longer than its width is cut to the width. Characters are cast to a byte each, so only
        /// single-byte text round-trips.
        /// </summary>
        public static void SetGPRSsettings2() {
            byte[] data = new byte[65];
            int i = 0;
            char[] apn = _GPRSAccessPointName.ToCharArray();
            char[] user = _GPRSUsername.ToCharArray();
            char[] pass = _GPRSPassword.ToCharArray();

            data[i++] = 0x00; //Ignored by collector, part of USB protocol
            data[i++] = _SetGPRSsettings2;
            // Example: an 8-character access point name fills bytes 2 to 9, and the padding loop
            // adds 31 - 8 = 23 bytes of 0xFF up to byte 32, so the user name always starts at byte
            // 33. With a name longer than 31 characters the padding count is negative and that
            // loop does not run.
            for (int j = 0; j < apn.Length && j <= (int)GPRSsettings2.APNASCIILast - (int)GPRSsettings2.APNASCIIFirst; j++) {
                data[i++] = (byte)apn[j];
            }
            for (int j = 0; j < (int)GPRSsettings2.APNASCIILast - (int)GPRSsettings2.APNASCIIFirst + 1 - apn.Length; j++) {
                data[i++] = _NOT_USED;
            }
            for (int j = 0; j < user.Length && j <= (int)GPRSsettings2.GPRSNameLast - (int)GPRSsettings2.GPRSNameFirst; j++) {
                data[i++] = (byte)user[j];
            }
            for (int j = 0; j < (int)GPRSsettings2.GPRSNameLast - (int)GPRSsettings2.GPRSNameFirst + 1 - user.Length; j++) {
                data[i++] = _NOT_USED;
            }
            for (int j = 0; j < pass.Length && j <= (int)GPRSsettings2.GPRSPassLast - (int)GPRSsettings2.GPRSPassFirst; j++) {
                data[i++] = (byte)pass[j];
            }
            for (int j = 0; j < (int)GPRSsettings2.GPRSPassLast - (int)GPRSsettings2.GPRSPassFirst + 1 - pass.Length; j++) {
                data[i++] = _NOT_USED;
            }
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// Sends both halves in order; the second follows the first through the queue.
        /// </summary>
        public static void SetGPRSsettings() {
            SetGPRSsettings1();
            SetGPRSsettings2();
        }

        private static void SetGPRSsettings(int part)
        {            
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _SetTCPIPsettings;
            while (i < 65) data[i++] = _NOT_USED;
            Write(data);
        }

        /// <summary>
        /// Zeroes every slot and moves the page write position back to the start.
        /// </summary>
        private static void ClearAllowedSerials() {
            for (int i = 0; i < allowedSerialNumbers.Length; i++) {
                allowedSerialNumbers[i] = 0;
            }
            currentSerialNumber = 0;            
        }

        /// <summary>
        /// asks the collector for the allowed serials pages
        /// count where count = serials.count / MAX_SERIAL_NUMBERS_PAGE, rounded up
        /// </summary>
        private static void ReadSerialsPages(int pages) {
            MainFormUpdateSerialsList(new long[0]);
            ClearAllowedSerials();            
            for (int i = 1; i <= pages; i++) {                
                GetAllowedSerialsPage(i);
            }
        }

        private static int SerialsPagesLeft = 0;
        /// <summary>
        /// Pages are numbered from 1, as ReadSerialsPages sends them, and travel in a single byte.
        /// </summary>
        public static void GetAllowedSerialsPage(int page) {
            byte[] data = new byte[65];
            int i = 0;
            data[i++] = 0x00;
            data[i++] = _ReadAllowCounterPage;
            data[i++] = (byte)page;
            while (i < 65) data[i++] = _NOT_USED;

            Write(data);
        }

        /// <summary>
        /// Each page reply carries 15 serials from reply[3], 4 bytes each. They are appended at
        /// currentSerialNumber, which ClearAllowedSerials resets to 0, up to the end of
        /// allowedSerialNumbers.
        /// </summary>
        private static void GetAllowedSerialsPage_Reply(byte[] reply) {
            int currentIndex = 2;

            // Example: 64 serials need five pages. Pages one to four fill slots 0 to 59, and the
            // slot cap stops page five after four entries.
            for (int j = 0; j < MAX_SERIAL_NUMBERS_PAGE && currentSerialNumber < allowedSerialNumbers.Length; j++) {
                byte bLowByteA = reply[++currentIndex];
                byte bHighByteA = reply[++currentIndex];
                byte bLowByteB = reply[++currentIndex];
                byte bHighByteB = reply[++currentIndex];
                long iSerial = bLowByteA + (bHighByteA << 8) + (bLowByteB << 16) + (bHighByteB << 24);
                allowedSerialNumbers[currentSerialNumber++] = iSerial;
            }
            MainFormUpdateSerialsList(allowedSerialNumbers);
        }
        #endregion

        /// <summary>
        /// Captures the process's current directory on first use and keeps it for later calls. Each
        /// call also pushes the value into Sensor.workingDir.
        /// </summary>
        public static string GetWorkingDirectory()
        {
            if (m_WorkDir == null || m_WorkDir.Length == 0)
            {
                m_WorkDir = Directory.GetCurrentDirectory();
            }

            // this static field is referenced by Sensor class
            Sensor.workingDir = m_WorkDir;

            return m_WorkDir;
        }

        /// <summary>
        /// Loads settings.xml from the working directory, so m_WorkDir must already be set by
        /// GetWorkingDirectory, since Path.Combine throws on a null path. It ensures a first group
        /// exists and registers every sensor of every group and nested group. On a first run,
        /// meaning the file did not exist, it turns on sensor data display and clearing after
        /// reading. It returns whether this was a first run.
        /// </summary>
        public static bool LoadSettings()
        {
            bool firstRun = false;
            String sXmlPath = Path.Combine(m_WorkDir, "settings.xml");
            if (!File.Exists(sXmlPath))
            {
                firstRun = true;
            }

            CurrentSettings = new Settings(sXmlPath);

            Group g = null;
            if (CurrentSettings.m_Groups.Count > 0)
                g = CurrentSettings.m_Groups[0];
            if (g == null)
            {
                g = new Group(0, "Unsorted", "");
                CurrentSettings.m_Groups.Add(g);
            }

            foreach (Group gr in CurrentSettings.m_Groups)
            {
                LoadSensors(gr);
            }

            if (firstRun)
            {
                CurrentSettings.m_ShowSensorsData = true;
                CurrentSettings.m_ClearAfterReading = true;
            }


            return firstRun;
        }

        /// <summary>
        /// Walks a group tree depth first, adding each sensor to sensorsList. Sensors and groups
        /// with id 0 get the current lastId, which is then incremented, so the ids handed out in
        /// one load are distinct.
        /// </summary>
        private static void LoadSensors(Group g)
        {
            if (g == null)
                return;
            foreach (Sensor s in g.m_Sensors)
            {
                if (s.m_Id == 0)
                {
                    s.m_Id = Sensor.lastId++;
                }
                // The saved staff subtraction becomes the active one for the first Load.
                s.UnsetCorrection();
                sensorsList.Add(s);
            }
            foreach (Group gr in g.m_Groups)
            {
                if (gr.m_Id == 0)
                {
                    gr.m_Id = Group.lastId++;
                }
                LoadSensors(gr);
            }
        }

        /// <summary>
        /// Prefixes the message with the current local time and sends it to the console and the
        /// form. The format goes through string.Format, so literal braces in it must be doubled.
        /// </summary>
        public static void Log(string format, params object[] args) {
            string log = string.Format("[{0}] {1}", DateTime.Now, string.Format(format, args));
            Console.WriteLine(log);
            UpdateMainFormStatus(log);
        }
        #region Export
        /// <summary>
        /// Packs each known sensor's .sdb file and settings.xml from the data directory into one
        /// archive at dest. Each sensor is closed before its file path is added, and any existing
        /// file at dest is deleted first. The method returns true unless something throws.
        /// </summary>
        public static bool ExportSettings(string dest)
        {
            FileArchive fa = null;
            FileObject fo = null;

            fa = new FileArchive(dest);                
            
            string folder = GetDataDirectory();

            if (File.Exists(dest)) //Delete the file previously exported
                File.Delete(dest);

            foreach (Sensor s in sensorsList)
            {

                s.Close(); //Closes file at the end
                fo = new FileObject(Path.Combine(folder, s.m_Serial + ".sdb"));
                fa.Files.Add(fo);
            }

            fo = new FileObject(Path.Combine(folder, "settings.xml"));
            fa.Files.Add(fo);

            fa.Save(true);

            return true;
        }
        #endregion


        #region MainForm
        /// <summary>
        /// These forwarders call the matching form delegate only when it is set, so a host may
        /// leave any callback null.
        /// </summary>
        public static void MainFormUpdateSensors(List<Record> onlineRecords) {
            if (updateSensorsVoid != null) updateSensorsVoid(onlineRecords);
        }

        // Serial Numbers List.
        public static void MainFormUpdateSerialsList(long[] allowedSerialNumbers) {
            if (serialsListUpdateVoid != null) serialsListUpdateVoid(allowedSerialNumbers);
        }

        public static void MainFormOnlineCollectors() {
            if (collectorInsertedVoid != null) collectorInsertedVoid();
        }

        public static void MainFormCollectorRemoved() {
            if (collectorRemovedVoid != null) collectorRemovedVoid();
        }

        public static void MainFormUpdate(byte[] collectorSettings) {
            if (updateFormVoid != null) updateFormVoid(collectorSettings);
        }

        public static void UpdateMainFormStatus(string line)
        {
            if (updateLogVoid != null) updateLogVoid(line);
        }
        #endregion

    }
}
