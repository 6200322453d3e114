using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Desktop.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Desktop.Tests
{
    /// <summary>
    /// The one working folder of the test run. SyrevexHID and Sensor keep it in statics, so it is
    /// set up once: a settings.xml with one saved sensor, loaded as the program loads it, and the
    /// stand-in collector's memory file, which the collector tests write.
    /// </summary>
    public static class TestFolder
    {
        public static readonly string Dir;
        public static readonly string CollectorFile;
        public const string StaffSensor = "20990001";

        static TestFolder()
        {
            Dir = Path.Combine(Path.GetTempPath(), "desktop-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            CollectorFile = Path.Combine(Dir, "collector.txt");
            Environment.SetEnvironmentVariable("HID_DEVICE_FILE", CollectorFile);
            File.WriteAllText(CollectorFile, "type basic\n");

            Settings first = new Settings(Path.Combine(Dir, "settings.xml"));
            Group g = new Group(0, "Unsorted", "");
            Sensor s = new Sensor(StaffSensor, "staff", "", g);
            s.m_Bidirectional = false;
            s.StaffSub = 3;
            g.m_Sensors.Add(s);
            first.m_Groups.Add(g);
            first.Save();

            SyrevexHID.Initialize(SyrevexHID.ApplicationType.Agent);
            SyrevexHID.GetWorkingDirectory();
            SyrevexHID.LoadSettings();
            SyrevexHID.FindDevice();
        }

        public static void Collector(params string[] lines)
        {
            File.WriteAllLines(CollectorFile, lines);
        }

        public static List<string> CollectorLines(string key)
        {
            return new List<string>(File.ReadAllLines(CollectorFile)).FindAll(l => l.StartsWith(key + " "));
        }

        /// <summary>
        /// Waits for done and, with idle, for the collector to be idle, so that the next command
        /// is not queued behind a reply that is still being handled.
        /// </summary>
        public static void Wait(Func<bool> done, int ms = 10000, bool idle = true)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() || (idle && !SyrevexHID.isReady()))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A day line of the collector's memory with count visits at hour.
        /// </summary>
        public static string Day(string kind, string serial, string date, int hour, int count)
        {
            int[] c = new int[24];
            c[hour] = count;
            return String.Format("{0} {1} {2} 08:00:00 17:30:00 1 {3}", kind, serial, date, String.Join(" ", c));
        }
    }
}
