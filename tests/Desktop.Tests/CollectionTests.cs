using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Desktop.Classes;
using Microsoft.Win32;
using Xunit;

namespace Desktop.Tests
{
    /// <summary>
    /// Jobs 1, 2, 15 and 16: the start, the collection and its uploads, and the registry.
    /// </summary>
    public class CollectionTests
    {
        /// <summary>
        /// SyrevexHID is static, so settings and callbacks set by one test carry over to the next.
        /// That is why each test puts its callbacks back to null.
        /// </summary>
        public CollectionTests()
        {
            Assert.NotNull(TestFolder.Dir);
            SyrevexHID.Initialize(SyrevexHID.ApplicationType.Agent);
            TestFolder.Wait(() => true, 15000);
        }

        [Fact]
        public void ProgramStartsAndCollects()
        {
            // The program gets its own folder and its own collector file through HID_DEVICE_FILE,
            // so it leaves the in-process collector of TestFolder.Dir alone.
            string dir = Path.Combine(TestFolder.Dir, "start");
            Directory.CreateDirectory(dir);
            string collector = Path.Combine(dir, "collector.txt");
            File.WriteAllLines(collector, new[] { "type basic", TestFolder.Day("note", "71000001", "2026-03-02", 9, 6) });
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Desktop.exe") + "\"");
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["HID_DEVICE_FILE"] = collector;
            bool exported = false;
            Process p = Process.Start(psi);
            // Output events start only at BeginOutputReadLine, so adding the handler after the
            // start loses no line.
            p.OutputDataReceived += (o, e) => { if (e.Data != null && e.Data.StartsWith("Compressed")) exported = true; };
            p.BeginOutputReadLine();
            try
            {
                // The "Compressed" line is taken as the sign that the export ran. The program must
                // still be running then.
                TestFolder.Wait(() => exported, 30000);
                Assert.False(p.HasExited);
                Assert.Contains("<serial>71000001</serial>", File.ReadAllText(Path.Combine(dir, "settings.xml")));
                Assert.True(File.Exists(Path.Combine(dir, "71000001.sdb")));
                Assert.True(File.Exists(Path.Combine(dir, "export.syrevex")));
            }
            finally
            {
                // Killed in finally, so a failed assertion does not leave the program running.
                p.Kill();
            }
        }

        [Fact]
        public void CollectionSavesRecordsExportsCopiesAndClears()
        {
            TestFolder.Collector("type basic",
                TestFolder.Day("note", "72000001", "2026-02-02", 9, 10),
                TestFolder.Day("note", "72000001", "2026-02-03", 10, 12),
                TestFolder.Day("today", "72000001", "2026-02-04", 11, 3),
                TestFolder.Day("error", "72000001", "2026-02-03", 12, 1));
            string share = Path.Combine(TestFolder.Dir, "share");
            Directory.CreateDirectory(share);
            string copied = Path.Combine(share, "shop1.syrevex");
            Settings cs = SyrevexHID.CurrentSettings;
            // With erasing on, memoryClearVoid marks the end of the collection.
            cs.eraseCollectorAfterReading = true;
            cs.localNetworkResourcePath = share;
            cs.clientID = "shop1";
            bool cleared = false;
            SyrevexHID.memoryClearVoid = () => cleared = true;
            SyrevexHID.Collect(AutoImportOptions.Local);
            TestFolder.Wait(() => cleared);
            SyrevexHID.memoryClearVoid = null;
            cs.eraseCollectorAfterReading = false;

            Sensor s = new Sensor("72000001", "", "", null);
            s.LoadAll();
            // The two stored notes come first, in file order, and then today's record.
            Assert.Equal(new[] { 10, 12, 3 }, s.m_RecList.ConvertAll(r => r.m_Total));
            Assert.Equal(new DateTime(2026, 2, 3), Assert.Single(s.m_ErrList).m_Date);
            Assert.Empty(TestFolder.CollectorLines("note"));

            Settings saved = new Settings(Path.Combine(TestFolder.Dir, "settings.xml"));
            Assert.Equal("Unsorted", saved.m_Groups[0].m_Name);
            Assert.Contains(saved.m_Groups[0].m_Sensors, x => x.m_Serial == "72000001");

            string export = Path.Combine(TestFolder.Dir, "export.syrevex");
            FileArchive fa = new FileArchive(export);
            fa.Open();
            FileObject sdb = fa.Files.Find(f => f.m_FileName == "72000001.sdb");
            Assert.Equal(File.ReadAllBytes(Path.Combine(TestFolder.Dir, "72000001.sdb")), sdb.m_FileBytes);
            Assert.Contains(fa.Files, f => f.m_FileName == "settings.xml");
            // The copy on the share is named after clientID and must match the local export byte
            // for byte.
            Assert.Equal(File.ReadAllBytes(export), File.ReadAllBytes(copied));

            // A sensor file that cannot be written keeps the collector's memory.
            string unwritable = Path.Combine(TestFolder.Dir, "72000002.sdb");
            // A folder standing at the sensor file's path makes writing that file fail. The
            // collector's note must then survive.
            Directory.CreateDirectory(unwritable);
            TestFolder.Collector("type basic", TestFolder.Day("note", "72000002", "2026-02-06", 9, 4));
            cs.eraseCollectorAfterReading = true;
            bool copiedAgain = false;
            SyrevexHID.updateLogVoid = line => copiedAgain |= line.Contains("successfully copied");
            SyrevexHID.Collect(AutoImportOptions.Local);
            TestFolder.Wait(() => copiedAgain);
            // The pause gives an erase, if one ran, time to reach the collector file before the
            // count is checked.
            Thread.Sleep(200);
            TestFolder.Wait(() => true);
            SyrevexHID.updateLogVoid = null;
            cs.eraseCollectorAfterReading = false;
            // Removed so that later tests can write this sensor file.
            Directory.Delete(unwritable);
            Assert.Single(TestFolder.CollectorLines("note"));
        }

        [Fact]
        public void CollectionWithNothingStoredStops()
        {
            TestFolder.Collector("type basic");
            string export = Path.Combine(TestFolder.Dir, "export.syrevex");
            // Deleted first, so an export left by another test cannot pass the check.
            File.Delete(export);
            int sensorFiles = Directory.GetFiles(TestFolder.Dir, "*.sdb").Length;
            bool noData = false;
            SyrevexHID.updateLogVoid = line => noData |= line.Contains("No data to read");
            SyrevexHID.Collect(AutoImportOptions.Local);
            TestFolder.Wait(() => noData);
            SyrevexHID.updateLogVoid = null;
            Assert.False(File.Exists(export));
            Assert.Equal(sensorFiles, Directory.GetFiles(TestFolder.Dir, "*.sdb").Length);
        }

        [Fact]
        public void CollectionUploadsToFtpReplacingTheOldFile()
        {
            // Port 0 lets the system choose an unused port. It is released so the FTP server can
            // bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string root = Path.Combine(TestFolder.Dir, "ftproot");
            string remote = Path.Combine(root, "up", "shop2.syrevex");
            Directory.CreateDirectory(Path.Combine(root, "up"));
            // An existing remote file shows that the upload replaces it rather than appending or
            // skipping.
            File.WriteAllText(remote, "old");
            Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                String.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d \"{1}\" -u tester -P secret", port, root)) { UseShellExecute = false });
            try
            {
                // The collection starts only once the server accepts connections.
                TestFolder.Wait(() =>
                {
                    try { new TcpClient("127.0.0.1", port).Close(); return true; }
                    catch (SocketException) { return false; }
                });
                TestFolder.Collector("type basic", TestFolder.Day("note", "73000001", "2026-02-05", 9, 4));
                Settings cs = SyrevexHID.CurrentSettings;
                cs.ftpHost = "127.0.0.1:" + port;
                cs.ftpDir = "up";
                cs.ftpUser = "tester";
                cs.ftpPass = "secret";
                cs.clientID = "shop2";
                bool uploaded = false;
                SyrevexHID.updateLogVoid = line => uploaded |= line.Contains("FTP Upload");
                SyrevexHID.Collect(AutoImportOptions.Ftp);
                TestFolder.Wait(() => uploaded, 30000);
                SyrevexHID.updateLogVoid = null;
                Assert.Equal(File.ReadAllBytes(Path.Combine(TestFolder.Dir, "export.syrevex")), File.ReadAllBytes(remote));
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void RegistryImportDirIsStoredOnceAndKept()
        {
            const string path = "SOFTWARE\\Syrevex\\Statistic";
            // With false, a missing key throws nothing.
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
            SyrevexHID.InstallRegAutorun();
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Registry.CurrentUser.OpenSubKey(path).GetValue("ImportDir"));
            Registry.CurrentUser.OpenSubKey(path, true).SetValue("ImportDir", "/srv/import");
            // A second install keeps an ImportDir that is already set instead of restoring the
            // Desktop folder.
            SyrevexHID.InstallRegAutorun();
            Assert.Equal("/srv/import", Registry.CurrentUser.OpenSubKey(path).GetValue("ImportDir"));
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
        }
    }
}
