using System;

namespace Desktop.Classes
{
    /// <summary>
    /// One sensor's counts for one day, or for one summed period, in 24 hourly buckets.
    /// </summary>
    public class Record
    {
        public DateTime m_Date;
        public DateTime m_FirstEntry;
        public DateTime m_LastEntry;
        public int[] m_Visits = new int[24];
        public int m_Total;
        public bool isValid = true;
        public bool batteryOk = true;
        public Sensor ownerSensor;
        public string Serial;

        /// <summary>
        /// The 24 counts as stored in the visits column, comma-separated.
        /// </summary>
        public string m_VisitsStr
        {
            get { return String.Join(",", m_Visits); }
        }

        public Record()
        {
        }

        /// <summary>
        /// A stored row. shiftDirection -1 flips the sign of the counts and the total. Text that
        /// does not parse throws.
        /// </summary>
        public Record(DateTime date, DateTime firstEntry, DateTime lastEntry, string visits, int total, int shiftDirection)
        {
            m_Date = date;
            m_FirstEntry = firstEntry;
            m_LastEntry = lastEntry;
            string[] parts = visits.Split(',');
            for (int i = 0; i < parts.Length && i < m_Visits.Length; i++)
            {
                m_Visits[i] = int.Parse(parts[i]) * shiftDirection;
            }
            m_Total = total * shiftDirection;
        }

        /// <summary>
        /// A note from the collector: [2..5] serial, low byte first, [6..8] day, month and
        /// year-2000, [9..11] and [12..14] first and last entry as hour, minute and second, [15]
        /// battery, [16..63] the 24 hourly counts, 2 bytes each, low byte first. An empty slot or a
        /// date that does not exist leaves the record invalid.
        /// </summary>
        public Record(byte[] reply)
        {
            Serial = ((uint)(reply[2] + (reply[3] << 8) + (reply[4] << 16) + (reply[5] << 24))).ToString();
            try
            {
                m_Date = new DateTime(2000 + reply[8], reply[7], reply[6]);
                m_FirstEntry = new DateTime(m_Date.Year, m_Date.Month, m_Date.Day, reply[9], reply[10], reply[11]);
                m_LastEntry = new DateTime(m_Date.Year, m_Date.Month, m_Date.Day, reply[12], reply[13], reply[14]);
            }
            catch
            {
                isValid = false;
            }
            batteryOk = reply[15] == 1;
            for (int i = 0; i < m_Visits.Length; i++)
            {
                m_Visits[i] = reply[16 + i * 2] + (reply[17 + i * 2] << 8);
                m_Total += m_Visits[i];
            }
        }

        /// <summary>
        /// Turns the hourly counts into a running sum through the day.
        /// </summary>
        public void Accumulate()
        {
            for (int i = 1; i < m_Visits.Length; i++)
            {
                m_Visits[i] += m_Visits[i - 1];
            }
        }

        /// <summary>
        /// Buckets and totals are added; m_Date comes from the right operand, and the entries
        /// span from the earlier first entry to the later last entry.
        /// </summary>
        public static Record operator +(Record r1, Record r2)
        {
            Record r = new Record();
            r.m_Date = r2.m_Date;
            r.m_FirstEntry = r1.m_FirstEntry < r2.m_FirstEntry ? r1.m_FirstEntry : r2.m_FirstEntry;
            r.m_LastEntry = r1.m_LastEntry > r2.m_LastEntry ? r1.m_LastEntry : r2.m_LastEntry;
            r.m_Total = r1.m_Total + r2.m_Total;
            for (int i = 0; i < r.m_Visits.Length; i++)
            {
                r.m_Visits[i] = r1.m_Visits[i] + r2.m_Visits[i];
            }
            return r;
        }
    }
}
