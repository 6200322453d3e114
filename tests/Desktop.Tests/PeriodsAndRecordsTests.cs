using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using Desktop.Classes;
using Shared;
using Xunit;

namespace Desktop.Tests
{
    /// <summary>
    /// Jobs 12, 13, 14 and 17: report periods, cash register records, the export archive and the
    /// icons.
    /// </summary>
    public class PeriodsAndRecordsTests
    {
        public PeriodsAndRecordsTests()
        {
            Assert.NotNull(TestFolder.Dir);
            // Month names in Name and number parsing depend on the thread culture, so every test
            // starts from the invariant culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        [Fact]
        public void PeriodRowNamesIntervalsAndBounds()
        {
            // The start drops the time of day. The end is start plus days in month minus one: Feb
            // 2024 has 29 days, so 10 Feb + 28 = 9 Mar. Interval shows the next start instead.
            PeriodRow month = new PeriodRow(STEP.MONTH, new DateTime(2024, 2, 10, 15, 0, 0));
            Assert.Equal("Feb 2024", month.Name);
            Assert.Equal("10.02.2024 - 10.03.2024", month.Interval);
            Assert.Equal(new DateTime(2024, 2, 10), month.GetFrom());
            Assert.Equal(new DateTime(2024, 3, 9), month.GetTo());
            Assert.Equal(STEP.WEEK, month.GetSubstep());
            // With 30 days the end becomes 10 Feb + 29 = 10 Mar.
            month.OverrideDaysInMonth = 30;
            Assert.Equal(new DateTime(2024, 3, 10), month.GetTo());

            // 1 Jan 2024 is a Monday, so its week ends on Sunday 7 Jan.
            PeriodRow week = new PeriodRow(STEP.WEEK, new DateTime(2024, 1, 1));
            Assert.Equal("Week 1, Jan 2024", week.Name);
            Assert.Equal(new DateTime(2024, 1, 7), week.GetTo());
            PeriodRow quarter = new PeriodRow(STEP.QUARTER, new DateTime(2024, 5, 1));
            Assert.Equal("Q2", quarter.Name);
            Assert.Equal("Q2", quarter.Interval);
            // A custom period keeps the start's time of day and reports its step as DAY.
            PeriodRow custom = new PeriodRow(new DateTime(2024, 1, 1, 9, 0, 0), new DateTime(2024, 1, 15));
            Assert.Equal("01 Jan 2024 - 15 Jan 2024", custom.Name);
            Assert.Equal(new DateTime(2024, 1, 1, 9, 0, 0), custom.GetFrom());
            Assert.Equal(new DateTime(2024, 1, 15), custom.GetTo());
            Assert.Equal(STEP.DAY, custom.GetPeriodStep());

            // A dynamic period is computed from today. "Last month" spans from the first to the
            // last day of the previous calendar month.
            PeriodRow last = new PeriodRow { IsDynamic = true, PeriodStep = STEP.MONTH, DynamicDifference = STEP.MONTH };
            Assert.Equal("Last month", last.Name);
            DateTime thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            Assert.Equal(thisMonth.AddMonths(-1), last.GetFrom());
            Assert.Equal(thisMonth.AddDays(-1), last.GetTo());
            Assert.Equal(DateTime.Now.AddMonths(-1).ToString("MMM yyyy"), last.DynamicName);
        }

        [Fact]
        public void CashRegisterRecordsFromRowsAndPosLines()
        {
            // The cells are passed by ref because an unreadable cell is overwritten with "ERROR"
            // in place. The other fields still parse, with day.month.year dates.
            object[] cells = { "CR1", "5.03.2024", "13:05:10", "12.5", "many" };
            CashRegisterRecord fromCells = new CashRegisterRecord(ref cells);
            Assert.False(fromCells.isValid);
            Assert.Equal("ERROR", cells[4]);
            Assert.Equal(new DateTime(2024, 3, 5, 13, 5, 10), fromCells.When);
            Assert.Equal(12.5, fromCells.Sum);

            // The third field is seconds since midnight: 45000 / 3600 = 12.5 h, which is 12:30.
            // Articles come from the sixth field and Sum from the seventh.
            CashRegisterRecord fromRow = new CashRegisterRecord(new[] { "CR1", "2024/03/05", "45000", "2", "12", "3", "7.5" });
            Assert.Equal(new DateTime(2024, 3, 5, 12, 30, 0), fromRow.When);
            Assert.Equal(3, fromRow.Articles);
            Assert.Equal(7.5, fromRow.Sum);

            CashRegisterRecord pos = new CashRegisterRecord("CR1");
            // 13:05:10 is 13*3600 + 5*60 + 10 = 47110 s.
            pos.SetDate("20240305 13:05:10");
            Assert.Equal(47110, pos.Seconds);
            string[] line = new string[15];
            // Articles are cut to a whole number (2.9 becomes 2). A decimal comma is also accepted
            // for the sum.
            line[5] = "2.9";
            line[14] = "3,50";
            pos.SetPOSValues(line);
            Assert.Equal(2, pos.Articles);
            Assert.Equal(3.5, pos.Sum);
            // Zero articles makes the record invalid and marks the cell, but the earlier Articles
            // value stays.
            line[5] = "0";
            pos.SetPOSValues(line);
            Assert.False(pos.isValid);
            Assert.Equal("ERROR", line[5]);
            Assert.Equal(2, pos.Articles);

            // Articles and sums add up (3+2, 7.5+3.5), and the time comes from the right-hand
            // record.
            CashRegisterRecord sum = fromRow + pos;
            Assert.Equal(5, sum.Articles);
            Assert.Equal(11.0, sum.Sum);
            Assert.Equal(pos.When, sum.When);

            // A decimal point reads the same where the culture writes a decimal comma.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // The culture is restored even on failure so later tests on this thread parse as
            // before.
            try
            {
                Assert.Equal(7.5, new CashRegisterRecord(new[] { "CR1", "2024-03-05", "0", "2", "0", "3", "7.5" }).Sum);
                CashRegisterRecord posComma = new CashRegisterRecord("CR1");
                line[5] = "2.9";
                line[14] = "12.50";
                posComma.SetPOSValues(line);
                Assert.Equal(2, posComma.Articles);
                Assert.Equal(12.5, posComma.Sum);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            }
        }

        [Fact]
        public void ExportArchiveReadsBackTheSameFiles()
        {
            string dest = Path.Combine(TestFolder.Dir, "archive-test.syrevex");
            SyrevexHID.ExportSettings(dest);
            Assert.Equal(0x1F, File.ReadAllBytes(dest)[0]);
            FileArchive fa = new FileArchive(dest);
            fa.Open();
            Assert.Contains(fa.Files, f => f.m_FileName == "settings.xml");
            // Entries without a name are skipped. Every named entry must match the file in the
            // test folder byte for byte.
            foreach (FileObject f in fa.Files)
            {
                if (f.m_FileName != null)
                    Assert.Equal(File.ReadAllBytes(Path.Combine(TestFolder.Dir, f.m_FileName)), f.m_FileBytes);
            }

            string plain = Path.Combine(TestFolder.Dir, "archive-plain.syrevex");
            FileArchive written = new FileArchive(plain);
            written.Files.Add(new FileObject(Path.Combine(TestFolder.Dir, "settings.xml")));
            written.swVersion = new Version(2, 1);
            written.Save(false);
            FileArchive read = new FileArchive(plain);
            read.Open();
            Assert.Equal(new Version(2, 1), read.swVersion);
            Assert.Equal(written.Files[0].m_FileBytes, Assert.Single(read.Files).m_FileBytes);
        }

        [Fact]
        public void BatteryIconsAndImages()
        {
            Sensor s = new Sensor();
            // The battery icon is 24 pixels wide whether or not the battery is OK.
            Assert.Equal(24, s.BatteryIcon.Width);
            s.batteryOk = false;
            Assert.Equal(24, s.BatteryIcon.Width);
            Assert.Equal(16, SharedRes.Eye_16.Width);
            foreach (Bitmap b in new[] { SharedRes.count_dot, SharedRes.count_down, SharedRes.count_up })
                Assert.Equal(24, b.Height);
        }
    }
}
