using System;
using System.IO;
using System.Text;
using Desktop.Classes;
using Shared;
using Xunit;

namespace Desktop.Tests
{
    /// <summary>
    /// Job 9: the settings file as XML or encrypted .dat.
    /// </summary>
    public class SettingsTests
    {
        private static string NewPath(string ext)
        {
            Assert.NotNull(TestFolder.Dir);
            // Each case gets its own folder so files and ".bak" copies of other cases do not
            // clash.
            string dir = Path.Combine(TestFolder.Dir, "settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "options" + ext);
        }

        [Theory]
        [InlineData(".xml")]
        [InlineData(".dat")]
        public void SettingsSurviveSaveAndLoad(string ext)
        {
            string path = NewPath(ext);
            // Opening a missing path creates the file with no groups.
            Settings s = new Settings(path);
            Assert.True(File.Exists(path));
            Assert.Empty(s.m_Groups);

            Group g = new Group(0, "Shop", "main floor");
            Sensor sensor = new Sensor("12345678", "Door", "", g);
            sensor.StaffSub = 2;
            g.m_Sensors.Add(sensor);
            s.m_Groups.Add(g);
            SavedReport report = new SavedReport();
            report.name = "Weekly";
            report.step = STEP.WEEK;
            s.SavedReports.Add(report);
            s.ftpInfos.Add(new FtpInfo { Host = "ftp.example", Login = "me", Passive = true });
            s.ftpHost = "127.0.0.1:2121";
            s.ftpDir = "uploads";
            s.ftpUser = "counter";
            s.ftpPass = "pa55";
            s.lockPass = "lock-secret";
            s.StartOfDay = 6;
            s.updateHttpHost = "https://updates.example/";
            s.hideRevenueDecimals = false;
            s.autoExport = AutoExportOptions.CSV | AutoExportOptions.XLS;
            s.Save();

            if (ext == ".dat")
            {
                // A .dat file must not show the root element or the group name as plain text.
                string raw = Encoding.UTF8.GetString(File.ReadAllBytes(path));
                Assert.DoesNotContain("Settings", raw);
                Assert.DoesNotContain("Shop", raw);
            }

            try
            {
                // Load, save, then load again, so that a field lost by a save after loading shows
                // up.
                Settings loaded = new Settings(path);
                loaded.Save();
                loaded = new Settings(path);
                Assert.Equal("Shop", loaded.m_Groups[0].m_Name);
                Assert.Equal("12345678", loaded.m_Groups[0].m_Sensors[0].m_Serial);
                Assert.Equal(2, loaded.m_Groups[0].m_Sensors[0].StaffSub);
                Assert.Equal(STEP.WEEK, loaded.SavedReports[0].step);
                Assert.Equal("ftp.example", loaded.ftpInfos[0].Host);
                Assert.Equal(new[] { "127.0.0.1:2121", "uploads", "counter", "pa55" },
                    new[] { loaded.ftpHost, loaded.ftpDir, loaded.ftpUser, loaded.ftpPass });
                Assert.Equal("lock-secret", loaded.lockPass);
                Assert.Equal(6, loaded.StartOfDay);
                Assert.Equal("https://updates.example/", loaded.updateHttpHost);
                Assert.False(loaded.hideRevenueDecimals);
                Assert.Equal(AutoExportOptions.CSV | AutoExportOptions.XLS, loaded.autoExport);
            }
            finally
            {
                // The loaded settings carry StartOfDay 6. Sensor.StartOfDay is static and shared
                // with other tests.
                Sensor.StartOfDay = 0;
            }
        }

        [Theory]
        [InlineData(".xml")]
        [InlineData(".dat")]
        public void UnreadableFileIsReplacedWithDefaults(string ext)
        {
            string path = NewPath(ext);
            File.WriteAllText(path, "<Settings><Groups>broken");
            Settings s = new Settings(path);
            Assert.Empty(s.m_Groups);
            // The second open still gets no groups, and ".bak" still holds the broken text. So the
            // replacement file reads back and does not replace the backup again.
            Assert.Empty(new Settings(path).m_Groups);
            Assert.Equal("<Settings><Groups>broken", File.ReadAllText(path + ".bak"));
            if (ext == ".xml")
                Assert.Contains("<Settings", File.ReadAllText(path));
        }
    }
}
