using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Desktop.Classes;
using Xunit;
using Record = Desktop.Classes.Record;

namespace Desktop.Tests
{
    /// <summary>
    /// Jobs 10 and 11: a sensor's SQLite file and the reports built from it.
    /// </summary>
    public class SensorTests
    {
        public SensorTests()
        {
            // StartOfDay and AccumulateValues are static and some tests change them, so each test
            // starts from 0 and off.
            Assert.NotNull(TestFolder.Dir);
            Sensor.StartOfDay = 0;
            Sensor.AccumulateValues = false;
        }

        private static DateTime D(int y, int m, int d)
        {
            return new DateTime(y, m, d);
        }

        private static Record Day(DateTime date, int hour, int count)
        {
            int[] v = new int[24];
            v[hour] = count;
            // The record has one hour with visits, and its total equals that count.
            return new Record(date, date.AddHours(8), date.AddHours(18), String.Join(",", v), count, 1);
        }

        private static Sensor Saved(string serial, bool twoWay, params Record[] days)
        {
            // Save writes "<serial>.sdb" in the test folder. The group is null.
            Sensor s = new Sensor(serial, serial, "", null);
            s.m_Bidirectional = twoWay;
            s.m_RecList = new List<Record>(days);
            s.Save();
            return s;
        }

        private static int[] Totals(Sensor s)
        {
            return s.m_RecList.ConvertAll(r => r.m_Total).ToArray();
        }

        [Fact]
        public void DatabaseSaveUpdateLoadMergeAndDelete()
        {
            Sensor s = Saved("81000001", false, Day(D(2025, 3, 3), 9, 10));
            // Saving again does not just overwrite stored days: 3 Mar stays at 10 after a save of
            // 5, while 4 Mar goes from 7 to 20.
            s.m_RecList = new List<Record> { Day(D(2025, 3, 3), 9, 5), Day(D(2025, 3, 4), 9, 7) };
            s.Save();
            s.m_RecList = new List<Record> { Day(D(2025, 3, 4), 9, 20) };
            s.m_ErrList = new List<Record> { Day(D(2025, 3, 4), 12, 1) };
            s.Save();
            s.LoadAll();
            Assert.Equal(new[] { 10, 20 }, Totals(s));
            Assert.Single(s.m_ErrList);
            s.Update();
            // Update counts the stored days (2) and takes the latest date.
            Assert.Equal(2u, s.m_Records);
            Assert.Equal(D(2025, 3, 4), s.m_LastRec);
            s.LoadErrors(D(2025, 3, 1), D(2025, 3, 31));
            Assert.Equal(1, Assert.Single(s.m_ErrList).m_Visits[12]);
            s.Close();

            // An errors row without visits or total is kept with total 0.
            using (SQLiteConnection c = new SQLiteConnection("Data Source=" + Path.Combine(TestFolder.Dir, "81000001.sdb")))
            {
                c.Open();
                // The row has no visits or total, and loading must not drop it.
                SQLiteCommand insert = new SQLiteCommand("INSERT INTO errors (date, first_entry, last_entry) VALUES (@d, @d, @d)", c);
                insert.Parameters.AddWithValue("@d", D(2025, 3, 6));
                insert.ExecuteNonQuery();
            }
            s.LoadAll();
            Assert.Equal(new[] { 1, 0 }, s.m_ErrList.ConvertAll(r => r.m_Total).ToArray());
            s.LoadErrors(D(2025, 3, 6), D(2025, 3, 6));
            Assert.Equal(D(2025, 3, 6), Assert.Single(s.m_ErrList).m_Date);
            s.Close();

            Sensor other = Saved("81000002", false, Day(D(2025, 3, 5), 9, 3));
            string otherFile = Path.Combine(TestFolder.Dir, "81000002.sdb");
            // Merge adds the other file's days to this sensor's days.
            s.Merge(otherFile);
            s.LoadAll();
            Assert.Equal(new[] { 10, 20, 3 }, Totals(s));
            s.Close();

            // A sensor with another serial can open a foreign file and clear that file's records.
            Sensor reader = new Sensor("81000003", "", "", null);
            reader.ConnectForeign(otherFile);
            reader.DeleteAll();
            reader.Close();
            other.LoadAll();
            Assert.Empty(other.m_RecList);
            other.Close();
            // dbDelete returns true only when the file existed and was removed.
            Assert.True(other.dbDelete());
            Assert.False(File.Exists(otherFile));
            Assert.False(other.dbDelete());
        }

        [Fact]
        public void ReportsByEveryStep()
        {
            Sensor s = Saved("82000001", false, Day(D(2024, 12, 31), 10, 2), Day(D(2025, 1, 1), 10, 4),
                Day(D(2025, 1, 2), 10, 8), Day(D(2025, 2, 1), 10, 16), Day(D(2025, 4, 1), 10, 32));

            // Hour 10 on every day makes each bucket's total easy to check.
            s.Load(D(2025, 1, 1), D(2025, 1, 2), STEP.DAY);
            Assert.Equal(new[] { 4, 8 }, Totals(s));
            s.Load(D(2025, 1, 1), D(2025, 1, 1), STEP.HOUR);
            Assert.Equal(4, Assert.Single(s.m_RecList).m_Visits[10]);

            // Weekly buckets are dated by their Monday (30 Dec). Weeks without data still appear
            // with 0.
            s.Load(D(2024, 12, 31), D(2025, 1, 19), STEP.WEEK);
            Assert.Equal(new[] { 14, 0, 0 }, Totals(s));
            Assert.Equal(new[] { D(2024, 12, 30), D(2025, 1, 6), D(2025, 1, 13) }, s.m_RecList.ConvertAll(r => r.m_Date));
            // The first bucket keeps its Monday date but counts only days inside the range: 4+8 =
            // 12, without the 2 from 31 Dec.
            s.Load(D(2025, 1, 1), D(2025, 1, 12), STEP.WEEK);
            Assert.Equal(new[] { 12, 0 }, Totals(s));
            Assert.Equal(new[] { D(2024, 12, 30), D(2025, 1, 6) }, s.m_RecList.ConvertAll(r => r.m_Date));

            s.Load(D(2025, 1, 1), D(2025, 3, 31), STEP.MONTH);
            Assert.Equal(new[] { 12, 16, 0 }, Totals(s));
            Assert.Equal(new[] { D(2025, 1, 1), D(2025, 2, 1), D(2025, 3, 1) }, s.m_RecList.ConvertAll(r => r.m_Date));

            // Q1 sums 4+8+16 = 28 and Q2 sums 32.
            s.Load(D(2025, 1, 1), D(2025, 6, 30), STEP.QUARTER);
            Assert.Equal(new[] { 28, 32 }, Totals(s));

            // 2025 sums 4+8+16+32 = 60.
            s.Load(D(2024, 1, 1), D(2025, 12, 31), STEP.YEAR);
            Assert.Equal(new[] { 2, 60 }, Totals(s));
            Assert.Equal(new[] { D(2024, 1, 1), D(2025, 1, 1) }, s.m_RecList.ConvertAll(r => r.m_Date));
        }

        [Fact]
        public void OneShotWindowComesBeforeSubtractionOnEveryDayOfOneLoad()
        {
            Record r = Day(D(2025, 5, 5), 7, 5);
            r.m_Visits[10] = 4;
            r.m_Total = 9;
            Sensor s = Saved("83000001", false, r, Day(D(2025, 5, 6), 10, 3), Day(D(2025, 6, 2), 10, 3));
            s.StaffSub = 1;
            s.SetWindow(8, 18);
            s.SetCorrection(2);
            // The 8–18 window drops hour 7's 5, which leaves 4. Subtracting 2 gives 2, also in
            // hour 10.
            s.Load(D(2025, 5, 5), D(2025, 5, 5));
            Assert.Equal(2, s.m_RecList[0].m_Total);
            Assert.Equal(2, s.m_RecList[0].m_Visits[10]);
            s.SetCorrection(10);
            // The result never goes below 0: 4 - 10 gives 0.
            s.Load(D(2025, 5, 5), D(2025, 5, 5));
            Assert.Equal(0, s.m_RecList[0].m_Total);
            s.SetWindow(8, 18);
            s.SetCorrection(2);
            // The subtraction is made per day: May = (4-2) + (3-2) = 3, and June = 3-2 = 1.
            s.Load(D(2025, 5, 1), D(2025, 6, 30), STEP.MONTH);
            Assert.Equal(new[] { 3, 1 }, Totals(s));
            // Window and correction were not set again, so StaffSub 1 applies to the whole day:
            // 9-1 = 8 and 3-1 = 2.
            s.Load(D(2025, 5, 5), D(2025, 5, 6));
            Assert.Equal(new[] { 8, 2 }, Totals(s));
        }

        [Fact]
        public void SavedStaffSubtractionAppliesToTheFirstLoad()
        {
            Sensor s = SyrevexHID.CurrentSettings.m_Groups[0].m_Sensors.Find(x => x.m_Serial == TestFolder.StaffSensor);
            s.m_RecList = new List<Record> { Day(D(2025, 5, 6), 9, 10) };
            s.Save();
            s.Load(D(2025, 5, 6), D(2025, 5, 6));
            // The saved StaffSub of this sensor takes 10 down to 7 without any SetCorrection.
            Assert.Equal(7, s.m_RecList[0].m_Total);
        }

        [Fact]
        public void StartOfDayTakesHoursFromTheNextDayAcrossAMissingDay()
        {
            Sensor s = Saved("84000001", false, Day(D(2025, 6, 2), 20, 3), Day(D(2025, 6, 4), 2, 5));
            Sensor.StartOfDay = 6;
            try
            {
                // With day start 6, slot 14 is clock hour 20. Hour 2 of 4 Jun belongs to 3 Jun in
                // slot 20, even though 3 Jun has no stored row.
                s.Load(D(2025, 6, 2), D(2025, 6, 3));
                Assert.Equal(20, Sensor.ShiftHoursWindow(14));
            }
            finally
            {
                // The loaded records are kept, so the asserts below still hold after the reset.
                Sensor.StartOfDay = 0;
            }
            Assert.Equal(new[] { 3, 5 }, Totals(s));
            Assert.Equal(3, s.m_RecList[0].m_Visits[14]);
            Assert.Equal(5, s.m_RecList[1].m_Visits[20]);
        }

        [Fact]
        public void TwoWaySensorsAreHalvedOncePerPeriodButNotInSummary()
        {
            Sensor s = Saved("85000001", true, Day(D(2025, 7, 1), 9, 5), Day(D(2025, 7, 2), 9, 5));
            s.Load(D(2025, 7, 1), D(2025, 7, 2), STEP.DAY);
            // Two-way counts are halved with integer division: 5/2 = 2.
            Assert.Equal(new[] { 2, 2 }, Totals(s));
            s.Load(D(2025, 7, 1), D(2025, 7, 31), STEP.MONTH);
            // The month is halved once, 10/2 = 5, not per day (which would give 4).
            Assert.Equal(new[] { 5 }, Totals(s));
            s.Load(D(2025, 7, 1), D(2025, 7, 2), STEP.SUMMARY);
            // A summary is not halved.
            Assert.Equal(new[] { 5, 5 }, Totals(s));
        }

        [Fact]
        public void NegativeSensorsFlipTheirCounts()
        {
            Sensor s = Saved("86000001", false, Day(D(2025, 8, 1), 9, 4));
            s.m_Negative = true;
            s.SetCorrection(2);
            s.Load(D(2025, 8, 1), D(2025, 8, 1));
            // The count is flipped in both total and hour. The correction of 2 does not shrink it.
            Assert.Equal(-4, s.m_RecList[0].m_Total);
            Assert.Equal(-4, s.m_RecList[0].m_Visits[9]);
        }

        [Fact]
        public void RunningSumsInDateOrderWithMissingDaysFilled()
        {
            Record first = Day(D(2025, 9, 1), 9, 1);
            first.m_Visits[23] = 1;
            first.m_Total = 2;
            Record third = Day(D(2025, 9, 3), 10, 1);
            third.m_Visits[23] = 2;
            third.m_Total = 3;
            Sensor s = Saved("87000001", false, first, third, Day(D(2025, 9, 4), 12, 5), Day(D(2025, 10, 2), 8, 4));
            Sensor.AccumulateValues = true;
            try
            {
                // Month totals run on: September = 2+3+5 = 10, and October = 10+4 = 14.
                s.Load(D(2025, 9, 1), D(2025, 10, 31), STEP.MONTH);
                Assert.Equal(new[] { 10, 14 }, Totals(s));
                s.Load(D(2025, 9, 1), D(2025, 9, 4));
            }
            finally
            {
                Sensor.AccumulateValues = false;
            }
            Assert.Equal(new[] { D(2025, 9, 1), D(2025, 9, 2), D(2025, 9, 3), D(2025, 9, 4) }, s.m_RecList.ConvertAll(r => r.m_Date));
            // The missing day is filled with an invalid record that carries the running total.
            Assert.False(s.GetRecordByDate(D(2025, 9, 2)).isValid);
            // Hours accumulate within the day as well: hour 23 holds 1+1 = 2.
            Assert.Equal(new[] { 1, 2 }, new[] { s.m_RecList[0].m_Visits[9], s.m_RecList[0].m_Visits[23] });
            // 2, then 2 carried, then 2+3 = 5, then 5+5 = 10.
            Assert.Equal(new[] { 2, 2, 5, 10 }, Totals(s));
            Assert.Same(s.m_RecList[3], s.GetLastRecord());
            Assert.Null(s.GetRecordByDate(D(2025, 9, 5)));
        }

        [Fact]
        public void SerialCheck()
        {
            Assert.True(Sensor.isSerialValid("19999999"));
            Assert.False(Sensor.isSerialValid("25000000"));
            Assert.False(Sensor.isSerialValid("25000000_copy"));
            Assert.True(Sensor.isSerialValid("30000001"));
            Assert.False(Sensor.isSerialValid("abc"));
        }
    }
}
