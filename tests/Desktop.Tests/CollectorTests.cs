using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Desktop.Classes;
using HIDLibrary;
using Xunit;
using Record = Desktop.Classes.Record;

namespace Desktop.Tests
{
    /// <summary>
    /// Jobs 3 to 8: SyrevexHID against the stand-in collector, set up by writing its memory file.
    /// </summary>
    public class CollectorTests
    {
        /// <summary>
        /// Every test starts in Agent mode. The configurator test switches away and back.
        /// </summary>
        public CollectorTests()
        {
            Assert.NotNull(TestFolder.Dir);
            SyrevexHID.Initialize(SyrevexHID.ApplicationType.Agent);
            TestFolder.Wait(() => true, 15000);
        }

        [Fact]
        public void ConfiguratorReadsTodaysRecordsIntoSensors()
        {
            TestFolder.Collector("type basic",
                TestFolder.Day("note", "30000001", "2026-01-05", 9, 50),
                TestFolder.Day("today", "30000001", "2026-01-06", 10, 7),
                TestFolder.Day("today", "30000002", "2026-01-06", 11, 9));
            // Only the two today lines come back; the note of 2026-01-05 is not among them.
            List<Record> handed = null, first = null;
            SyrevexHID.updateSensorsVoid = l => handed = new List<Record>(l);
            SyrevexHID.Initialize(SyrevexHID.ApplicationType.USBConfigurator);
            try
            {
                SyrevexHID.GetStatus();
                TestFolder.Wait(() => handed != null);
                // The first read's list is kept to prove that the second read does not attach its
                // records again.
                first = handed;
                handed = null;
                SyrevexHID.GetStatus();
                TestFolder.Wait(() => handed != null);
            }
            finally
            {
                SyrevexHID.Initialize(SyrevexHID.ApplicationType.Agent);
                SyrevexHID.updateSensorsVoid = null;
            }
            Assert.Equal(2, handed.Count);
            Record r = handed.Find(x => x.Serial == "30000001");
            Assert.Equal(new DateTime(2026, 1, 6), r.m_Date);
            // The line's 7 visits at hour 10 make up the whole day's total.
            Assert.Equal(7, r.m_Visits[10]);
            Assert.Equal("30000001", r.ownerSensor.m_Serial);
            Assert.Equal(7, r.m_Total);
            // Each read's records are attached once: the sensor holds one record of each read.
            Assert.Equal(2, r.ownerSensor.m_RecList.Count);
            Assert.Single(r.ownerSensor.m_RecList, x => x == first.Find(f => f.Serial == "30000001"));
            // A status read in configurator mode also sets the collector clock, seen as one clock
            // line.
            TestFolder.Wait(() => TestFolder.CollectorLines("clock").Count == 1);
        }

        [Fact]
        public void AllowedSerialListReadAddAndDelete()
        {
            long[] shown = null;
            SyrevexHID.serialsListUpdateVoid = l => shown = l;
            List<string> lines = new List<string> { "type basic" };
            for (int i = 1; i <= 64; i++)
                lines.Add("allowed " + (40000000 + i));
            TestFolder.Collector(lines.ToArray());
            SyrevexHID.GetAllowedSerials();
            TestFolder.Wait(() => shown != null && Array.IndexOf(shown, 40000064L) >= 0);
            for (int i = 1; i <= 64; i++)
                Assert.Equal(40000000L + i, shown[i - 1]);

            TestFolder.Collector("type basic", "allowed 41000001", "allowed 41000002", "allowed 41000003");
            shown = null;
            SyrevexHID.GetAllowedSerials();
            TestFolder.Wait(() => shown != null);
            // Slots past the stored count read as 0.
            Assert.Equal(new long[] { 41000001, 41000002, 41000003, 0 }, new ArraySegment<long>(shown, 0, 4));

            SyrevexHID.AddNewSerialToList(41000004);
            TestFolder.Wait(() => TestFolder.CollectorLines("allowed").Contains("allowed 41000004"));
            SyrevexHID.DeleteAllowedSerials(new long[] { 41000002, 41000003 });
            TestFolder.Wait(() => TestFolder.CollectorLines("allowed").Count == 2);
            Assert.Equal(new[] { "allowed 41000001", "allowed 41000004" }, TestFolder.CollectorLines("allowed"));
            SyrevexHID.serialsListUpdateVoid = null;
        }

        [Fact]
        public void SensorSearchAndPairing()
        {
            TestFolder.Collector("type basic", "inrange 50000001");
            // A value that is neither outcome, so the wait cannot pass on a result left by an
            // earlier search.
            SyrevexHID.searchSerialResult = 7;
            SyrevexHID.CheckNewConnection(50000001);
            TestFolder.Wait(() => SyrevexHID.searchSerialResult == 50000001);
            SyrevexHID.CheckNewConnection(50000002);
            // A serial that is not in range gives -1.
            TestFolder.Wait(() => SyrevexHID.searchSerialResult == -1);

            TestFolder.Collector("type basic");
            SyrevexHID.CheckNewConnection(50000001);
            // A read that fails while the search waits leaves its timeout running.
            Thread.Sleep(500);
            SyrevexHID.DataRead(new HidDeviceData(new byte[65], (HidDeviceData.ReadStatus)1));
            TestFolder.Wait(() => SyrevexHID.searchSerialResult == 0, 15000);

            TestFolder.Collector("type basic", "inrange 50000003");
            bool paired = false;
            SyrevexHID.SetSerialSearchCompleteCallback(() => paired = true);
            SyrevexHID.ConnectNewSensor();
            // The confirmation box blocks the reply thread until it is closed.
            TestFolder.Wait(() =>
            {
                try
                {
                    // Each form is closed on its own thread through BeginInvoke. The list is
                    // copied because closing changes OpenForms, and a form may vanish between the
                    // check and the call.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        if (f.IsHandleCreated) f.BeginInvoke(new Action(f.Close));
                }
                catch (Exception) { }
                return paired;
            });
            Assert.Equal(new[] { "allowed 50000003" }, TestFolder.CollectorLines("allowed"));
            SyrevexHID.SetSerialSearchCompleteCallback(null);
        }

        [Fact]
        public void CollectorSettingsStatusAndMemoryClear()
        {
            TestFolder.Collector("type basic",
                TestFolder.Day("note", "60000001", "2026-01-05", 9, 5),
                TestFolder.Day("error", "60000001", "2026-01-05", 9, 1));
            byte[] status = null;
            SyrevexHID.updateFormVoid = b => status = (byte[])b.Clone();
            SyrevexHID.SetSettings(true, true, 300, 50, 2);
            SyrevexHID.GetStatus();
            TestFolder.Wait(() => status != null);
            // One stored note, so the low byte of the count is 1.
            Assert.Equal(1, status[(int)SyrevexHID.Status.StoredNotesLow]);
            Assert.Equal(1, status[(int)SyrevexHID.Status.SensorAutoErase]);
            Assert.Equal(1, status[(int)SyrevexHID.Status.ClockAutoSync]);
            // The 16-bit values are sent low byte first: 300 is 0x2C then 0x01.
            Assert.Equal(300, status[(int)SyrevexHID.Status.RFSyncPeriodLow] + (status[(int)SyrevexHID.Status.RFSyncPeriodHigh] << 8));
            Assert.Equal(50, status[(int)SyrevexHID.Status.SoundAlarmPeriodLow] + (status[(int)SyrevexHID.Status.SoundAlarmPeriodHigh] << 8));
            Assert.Equal(2, status[(int)SyrevexHID.Status.BeepWhenCrossing]);
            DateTime clock = new DateTime(2000 + status[(int)SyrevexHID.Status.DateYear], status[(int)SyrevexHID.Status.DateMonth],
                status[(int)SyrevexHID.Status.DateDay], status[(int)SyrevexHID.Status.TimeHours],
                status[(int)SyrevexHID.Status.TimeMinutes], status[(int)SyrevexHID.Status.TimeSeconds]);
            // The clock was set from this machine's time, so it must read back within a few
            // seconds of now.
            Assert.True(Math.Abs((clock - DateTime.Now).TotalSeconds) < 5);

            bool cleared = false;
            SyrevexHID.memoryClearVoid = () => cleared = true;
            SyrevexHID.ClearCollectorMemory();
            TestFolder.Wait(() => cleared);
            Assert.Empty(TestFolder.CollectorLines("note"));
            Assert.Empty(TestFolder.CollectorLines("error"));
            SyrevexHID.memoryClearVoid = null;
            SyrevexHID.updateFormVoid = null;
        }

        [Fact]
        public void NetworkCollectorSettingsRoundTrip()
        {
            // Factory number 0x0A0B0C0D at bytes 9 to 12 and MAC 01..06 at bytes 27 to 32.
            TestFolder.Collector("type tcpip",
                "tcpip 01040302010050" + "0D0C0B0A" + "".PadRight(28, '0') + "010203040506" + "".PadRight(64, '0'));
            int updates = 0;
            SyrevexHID.updateFormVoid = b => updates++;
            SyrevexHID.GetDevType();
            TestFolder.Wait(() => updates == 1);
            Assert.Equal(SyrevexHID.DevType.TCPIP, SyrevexHID.GetDeviceType());
            Assert.Equal(IPAddress.Parse("1.2.3.4"), SyrevexHID._TCPIPRemoteServerIP);
            Assert.Equal(0x5000u, SyrevexHID._TCPIPRemoteServerPort);
            Assert.Equal(0x0A0B0C0DUL, SyrevexHID._TCPIPFactoryNumber);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, SyrevexHID.CollectorMac);

            SyrevexHID._TCPIPAutoGetSettings = true;
            SyrevexHID._TCPIPRemoteServerIP = IPAddress.Parse("10.20.30.40");
            SyrevexHID._TCPIPRemoteServerPort = 8081;
            SyrevexHID._TCPIPLocalIP = IPAddress.Parse("192.168.1.50");
            SyrevexHID._TCPIPLocalMask = IPAddress.Parse("255.255.255.0");
            SyrevexHID._TCPIPLocalGateway = IPAddress.Parse("192.168.1.1");
            SyrevexHID._TCPIPUploadInterval = 900;
            SyrevexHID.RelayIncomingPreset = 100000;
            SyrevexHID.RelayOutgoingPreset = 200000;
            SyrevexHID.TotalInPreset = 300000;
            SyrevexHID.RelayTimeOn = 1500;
            SyrevexHID.IncomingAction = 1;
            SyrevexHID.OutgoingAction = 2;
            SyrevexHID.SetTCPIPsettings();
            // Cleared before reading back, so the assertions below prove the values came from the
            // collector.
            SyrevexHID._TCPIPRemoteServerIP = SyrevexHID._TCPIPLocalIP = SyrevexHID._TCPIPLocalMask = SyrevexHID._TCPIPLocalGateway = IPAddress.Any;
            SyrevexHID._TCPIPRemoteServerPort = SyrevexHID._TCPIPUploadInterval = 0;
            SyrevexHID.RelayIncomingPreset = SyrevexHID.RelayOutgoingPreset = SyrevexHID.TotalInPreset = 0;
            SyrevexHID.RelayTimeOn = SyrevexHID.IncomingAction = SyrevexHID.OutgoingAction = 0;
            SyrevexHID._TCPIPAutoGetSettings = false;
            SyrevexHID.GetTCPIPsettings();
            TestFolder.Wait(() => updates == 2);
            Assert.True(SyrevexHID._TCPIPAutoGetSettings);
            Assert.Equal(IPAddress.Parse("10.20.30.40"), SyrevexHID._TCPIPRemoteServerIP);
            Assert.Equal(8081u, SyrevexHID._TCPIPRemoteServerPort);
            Assert.Equal(IPAddress.Parse("192.168.1.50"), SyrevexHID._TCPIPLocalIP);
            Assert.Equal(IPAddress.Parse("255.255.255.0"), SyrevexHID._TCPIPLocalMask);
            Assert.Equal(IPAddress.Parse("192.168.1.1"), SyrevexHID._TCPIPLocalGateway);
            Assert.Equal(900u, SyrevexHID._TCPIPUploadInterval);
            Assert.Equal(new long[] { 100000, 200000, 300000 }, new[] { SyrevexHID.RelayIncomingPreset, SyrevexHID.RelayOutgoingPreset, SyrevexHID.TotalInPreset });
            Assert.Equal(new[] { 1500, 1, 2 }, new[] { SyrevexHID.RelayTimeOn, SyrevexHID.IncomingAction, SyrevexHID.OutgoingAction });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, SyrevexHID.CollectorMac);
            Assert.Equal(0x0A0B0C0DUL, SyrevexHID._TCPIPFactoryNumber);

            TestFolder.Collector("type gprs");
            SyrevexHID._TCPIPRemoteServerIP = IPAddress.Parse("10.20.30.41");
            SyrevexHID._TCPIPRemoteServerPort = 9000;
            SyrevexHID._GPRSAccessPointName = "internet.example";
            SyrevexHID._GPRSUsername = "user";
            SyrevexHID._GPRSPassword = "secret";
            SyrevexHID.SetGPRSsettings();
            SyrevexHID._TCPIPRemoteServerIP = IPAddress.Any;
            SyrevexHID._GPRSAccessPointName = SyrevexHID._GPRSUsername = SyrevexHID._GPRSPassword = "";
            SyrevexHID.GetDevType();
            // Reading the GPRS collector takes two more form updates.
            TestFolder.Wait(() => updates == 4);
            Assert.Equal(SyrevexHID.DevType.GPRS, SyrevexHID.GetDeviceType());
            Assert.Equal(IPAddress.Parse("10.20.30.41"), SyrevexHID._TCPIPRemoteServerIP);
            Assert.Equal(9000u, SyrevexHID._TCPIPRemoteServerPort);
            Assert.Equal("internet.example", SyrevexHID._GPRSAccessPointName);
            Assert.Equal("user", SyrevexHID._GPRSUsername);
            Assert.Equal("secret", SyrevexHID._GPRSPassword);
            SyrevexHID.updateFormVoid = null;
        }

        [Fact]
        public void UnplugDropsTheQueueAndReplugPushesSettings()
        {
            TestFolder.Collector("type basic");
            bool removed = false, inserted = false;
            SyrevexHID.collectorRemovedVoid = () => removed = true;
            SyrevexHID.collectorInsertedVoid = () => inserted = true;
            System.IO.File.Delete(TestFolder.CollectorFile);
            TestFolder.Wait(() => removed, 10000, false);
            Assert.False(SyrevexHID.isReady());

            // Changed while unplugged, so the replug must push them to the collector.
            SyrevexHID.CurrentSettings.beepWhenCrossing = 3;
            SyrevexHID.CurrentSettings.sensorQueryInterval = 120;
            TestFolder.Collector("type basic");
            TestFolder.Wait(() => inserted);
            TestFolder.Wait(() => TestFolder.CollectorLines("status").Count == 1);
            string status = TestFolder.CollectorLines("status")[0].Substring(7);
            // Status bytes 5 to 10 and 23, as hex from report byte 2.
            Assert.Equal("01" + "01" + "7800", status.Substring(6, 8));
            Assert.Equal("03", status.Substring(42, 2));
            Assert.Single(TestFolder.CollectorLines("clock"));
            SyrevexHID.collectorRemovedVoid = null;
            SyrevexHID.collectorInsertedVoid = null;
        }
    }
}
