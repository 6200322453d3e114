/*
 * Keeps one sensor's day-by-day visit records in two in-memory lists, records and errors, and
 * moves them to and from a per-sensor SQLite file whose records and errors tables share one schema
 * keyed by date. Connect opens or creates that file and makes sure the tables exist. The Load
 * overloads read a date range, pad missing days with invalid placeholders, realign hours to
 * StartOfDay, apply the hour window and the subtraction, and halve bidirectional counts. For week,
 * month, quarter and year steps, Load calls itself for each period and sums the day records into
 * one record per period. Static settings shared by every sensor (workingDir, StartOfDay,
 * AccumulateValues, addMissingDays, DivideBidirectional) steer these loads. Save writes both lists
 * in one transaction and then closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.Xml.Serialization;
using Shared;
using System.Drawing;

namespace Desktop.Classes
{
    /// <summary>
    /// Holds one sensor's daily records and its settings. It owns a per-sensor SQLite file in
    /// workingDir, named after SerialOriginal plus DB_FILE_EXT.
    /// </summary>
    public class Sensor
    {
        /// <summary>
        /// Used by isSerialValid(int): a serial whose ratio to this value lies in [1, 1.5] is
        /// rejected. That covers 20,000,000 through 30,000,000 inclusive.
        /// </summary>
        private const int SERIAL_VERIFY_VALUE = 20000000;
        [XmlIgnore]
        public static string workingDir;
        [XmlIgnore]
        public static bool AccumulateValues = false;
        [XmlIgnore]
        public static bool addMissingDays = true;
        [XmlIgnore]
        public static int StartOfDay = 0;
        /// <summary>
        /// Counter shared by all instances. Every constructor stores its current value in m_Id and
        /// then increments it.
        /// </summary>
        public static uint lastId;
        [XmlIgnore]
        public string DB_FILE_EXT = ".sdb";
        [XmlIgnore]
        public Group PseudoGroup = null;
        protected DataSet recSet = new DataSet();
        protected DataTable recTab = new DataTable();
        [XmlElement("id")]
        public uint m_Id;

        [XmlElement("serial")]
        public string m_Serial;

        [XmlElement("name")]
        public string m_Name;

        [XmlElement("comments")]
        public string m_Comments;

        [XmlElement("records")]
        public uint m_Records;

        [XmlElement("lastrec")]
        public DateTime m_LastRec;
        [XmlElement("bi_dir")]
        public bool m_Bidirectional;
        [XmlElement("negative")]
        public bool m_Negative;

        [XmlIgnore]
        public Group m_Group;
        [XmlElement("bat")]
        public bool batteryOk = true;
        [XmlElement("checked")]
        public bool m_Checked;
        [XmlElement("liveReport")]
        public LiveReportUnit liveReport;

        [XmlIgnore]
        public bool m_NeedUpdate;
        [XmlIgnore]
        public List<Record> m_RecList;
        [XmlIgnore]
        public List<Record> m_ErrList;

        /// <summary>
        /// One connection is reused across calls. Disconnect and Close set it to null, and Save
        /// closes it but keeps the object.
        /// </summary>
        protected SQLiteConnection db_Conn;
        protected SQLiteDataReader db_Reader;
        /// <summary>
        /// Holds the most recent command. PrepareInsert leaves the built insert here, and Save
        /// executes it from here.
        /// </summary>
        protected SQLiteCommand db_Cmd;

        [XmlIgnore]
        public double stats_Total;
        [XmlIgnore]
        public double stats_DayAvg;
        [XmlIgnore]
        public double stats_DayMax;
        [XmlIgnore]
        public double stats_HrsAvg;
        [XmlIgnore]
        public DateTime stats_DateMax;

        [XmlElement("batUpd")]
        public DateTime batUpdate;
        [XmlIgnore]
        public int todayVisits = 0;
        [XmlIgnore]
        public bool IsSensorIn;
        [XmlIgnore]
        public bool IsSensorOut;
        [XmlElement("WindowTo")]
        public int m_windowTo = 24;
        [XmlElement("WindowFrom")]
        public int m_windowFrom = 0;
        public int WindowModeFrom
        {
            get
            {
                return m_windowFrom;
            }
            set
            {
                m_windowFrom = value;
                _windowFrom = value;
            }
        }
        /// <summary>
        /// Same as WindowModeFrom, for the upper bound.
        /// </summary>
        public int WindowModeTo
        {
            get
            {
                return m_windowTo;
            }
            set
            {
                m_windowTo = value;
                _windowTo = value;
            }
        }
        [XmlElement("StaffSub")]
        public int m_StaffSub = 0;

        [XmlIgnore]
        public int StaffSub
        {
            get
            {
                return m_StaffSub;
            }
            set
            {
                m_StaffSub = value;
                _StaffSub = value;
            }
        }
        [XmlIgnore]
        public bool NeedsRecordSort = false;

        [XmlElement("LiveThresh")]
        public int Threshold = 0;

        [XmlIgnore]
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }
        [XmlIgnore]
        public string Serial
        {
            get
            {
                return m_Serial;
            }
        }
        [XmlIgnore]
        public string SerialOriginal
        {
            get
            {
                if (m_Serial != null)
                {
                    if (m_Serial.Contains("_copy"))
                    {
                        return m_Serial.Substring(0, m_Serial.Length - 5);
                    }
                }
                return m_Serial;
            }
        }
        [XmlIgnore]
        public String Battery
        {
            get
            {
                if (batteryOk)
                {
                    return "OK";
                }
                else
                {
                    return "LOW";
                }
            }
        }
        [XmlIgnore]
        public Image BatteryIcon
        {
            get
            {
                if (batteryOk)
                {
                    return SharedRes.battery_ok_24;
                }
                else
                {
                    return SharedRes.battery_low_24;
                }
            }
        }
        [XmlIgnore]
        public int TodayVisits
        {
            get { return todayVisits; }
        }
        /// <summary>
        /// Active window read by Load. SetWindow changes only these, and UnsetWindow copies the
        /// persisted bounds back into them.
        /// </summary>
        private int _windowFrom, _windowTo;
        /// <summary>
        /// Active subtraction read by Load. SetCorrection changes it, and UnsetCorrection restores
        /// it from m_StaffSub.
        /// </summary>
        private int _StaffSub;
        [XmlIgnore]
        public double dailyShift = 0;
        [XmlIgnore]
        public double fullRatio = 1;
        private int timeShift = 0;
        [XmlIgnore]
        public int TimeShift
        {
            get
            {
                return timeShift;
            }
            set
            {
                timeShift = value;
            }
        }

        /// <summary>
        /// Parameterless constructor, as XmlSerializer requires. It draws a new id, starts empty
        /// lists, and copies the field-initialized window (0, 24) and subtraction (0) into the
        /// active fields.
        /// </summary>
        public Sensor()
        {
            m_Id = lastId++;
            m_RecList = new List<Record>();
            m_ErrList = new List<Record>();
            m_Bidirectional = true;
            UnsetWindow();
            UnsetCorrection();
        }

        /// <summary>
        /// Like the serial constructor, but m_Serial stays unset.
        /// </summary>
        public Sensor(uint id, string name, string comments, Group group)
        {
            m_Id = lastId++;
            m_Name = name;
            m_Group = group;
            m_Comments = comments;
            m_RecList = new List<Record>();
            m_ErrList = new List<Record>();
            m_Bidirectional = true;
            UnsetWindow();
            UnsetCorrection();
        }
        /// <summary>
        /// Adds StartOfDay and wraps values past 23. With StartOfDay 6, hour 20 gives 26, and
        /// Math.Abs(24 - 26) returns 2; hour 10 gives 16.
        /// </summary>
        public static int ShiftHoursWindow(int orig)
        {
            int newHour = orig + StartOfDay;
            if (newHour > 23)
            {
                return Math.Abs(24 - newHour);
            }
            return newHour;
        }
        /// <summary>
        /// Uses the same mapping as ShiftHoursWindow.
        /// </summary>
        public static int ShiftHoursChart(int orig)
        {
            return ShiftHoursWindow(orig);
        }
        /// <summary>
        /// Sets the serial, which names the database file through SerialOriginal. Draws a new id
        /// and copies the persisted window and subtraction into the active fields.
        /// </summary>
        public Sensor(string serial, string name, string comments, Group group)
        {
            m_Id = lastId++;
            m_Serial = serial;
            m_Name = name;
            m_Group = group;
            m_Comments = comments;
            m_RecList = new List<Record>();
            m_ErrList = new List<Record>();
            m_Bidirectional = true;
            UnsetWindow();
            UnsetCorrection();
        }

        #region Records Management

        /// <summary>
        /// Behaves as AddRec: creates the list if it is null, then appends.
        /// </summary>
        public void AddRecNeg(Record r)
        {
            if (m_RecList == null)
            {
                m_RecList = new List<Record>();
            }
            m_RecList.Add(r);
        }
        public void AddRec(Record r)
        {
            if (m_RecList == null)
            {
                m_RecList = new List<Record>();
            }
            m_RecList.Add(r);
        }

        /// <summary>
        /// Creates the error list if it is null, then appends. No check is made for duplicate
        /// dates.
        /// </summary>
        public void AddErr(Record r)
        {
            if (m_ErrList == null)
            {
                m_ErrList = new List<Record>();
            }
            m_ErrList.Add(r);
        }

        #endregion

        #region DB Management

        #region DB Connection
        /// <summary>
        /// Closes, disposes and nulls the connection, and swallows any error. If Close throws,
        /// db_Conn stays set.
        /// </summary>
        protected void Disconnect()
        {
            if (db_Conn != null)
            {
                try
                {
                    db_Conn.Close();
                    db_Conn.Dispose();
                    db_Conn = null;
                }
                catch { }
            }
        }
        /// <summary>
        /// Opens the given file with New=False and makes sure the tables exist. An existing
        /// connection object is reused whatever file it points to, so dbpath takes effect only when
        /// db_Conn is null.
        /// </summary>
        public void ConnectForeign(string dbpath)
        {
            string dbfile = dbpath;

            if (db_Conn == null)
            {
                db_Conn = new SQLiteConnection("Data Source=" + dbfile + ";Version=3;New=False;Compress=False;");
            }
            if (db_Conn.State != System.Data.ConnectionState.Open)
            {
                db_Conn.Open();
            }
            CreateTables();
        }
        /// <summary>
        /// Builds the path from m_Serial, not SerialOriginal, so a "_copy" sensor targets a file
        /// named with the suffix. Returns true only when the file existed and was deleted.
        /// </summary>
        public bool dbDelete()
        {
            string dbfile = workingDir + "\\" + m_Serial + DB_FILE_EXT;
            if (System.IO.File.Exists(dbfile))
            {
                try
                {
                    System.IO.File.Delete(dbfile);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Does nothing unless the connection is open. Both tables are created with identical
        /// columns, and LoadAll, Load and Save read those columns by position 0 to 5.
        /// </summary>
        private void CreateTables()
        {
            if (db_Conn.State == System.Data.ConnectionState.Open)
            {
                // Date is a unique primary key, so inserting a second row for the same date fails.
                // Save's replace path depends on that failure.
                db_Cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS [records] ([date] DATE  UNIQUE NULL PRIMARY KEY,[first_entry] TIMESTAMP  NULL,[last_entry] TIMESTAMP  NULL,[visits] TEXT  NULL,[total] INTEGER  NULL,[battery] INTEGER  NULL)", db_Conn);
                db_Cmd.ExecuteNonQuery();

                db_Cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS [errors] ([date] DATE  UNIQUE NULL PRIMARY KEY,[first_entry] TIMESTAMP  NULL,[last_entry] TIMESTAMP  NULL,[visits] TEXT  NULL,[total] INTEGER  NULL,[battery] INTEGER  NULL)", db_Conn);
                db_Cmd.ExecuteNonQuery();
                // Adds the battery column where it is missing. Where it already exists the ALTER
                // throws and the empty catch ignores it. Both ALTERs share one try, so a throw
                // from the first skips the second.
                try
                {
                    db_Cmd = new SQLiteCommand("ALTER table records ADD [battery] INTEGER  NULL", db_Conn);
                    db_Cmd.ExecuteNonQuery();
                    db_Cmd = new SQLiteCommand("ALTER table errors ADD [battery] INTEGER  NULL", db_Conn);
                    db_Cmd.ExecuteNonQuery();
                }
                catch { }
            }
        }
        /// <summary>
        /// Names the file from SerialOriginal, so a copy and its original share one file. A missing
        /// file is opened with New=True; an existing file with New=False. Either way an existing
        /// connection object is reused, and the tables are then ensured.
        /// </summary>
        private void Connect()
        {
            string db_file = workingDir + "\\" + SerialOriginal + DB_FILE_EXT;

            if (!System.IO.File.Exists(db_file))
            {
                if (db_Conn == null)
                {
                    db_Conn = new SQLiteConnection("Data Source=" + db_file + ";Version=3;New=True;Compress=False;");
                }
                db_Conn.Open();
            }
            else
            {
                if (db_Conn == null)
                {
                    db_Conn = new SQLiteConnection("Data Source=" + db_file + ";Version=3;New=False;Compress=False;");
                }
                db_Conn.Open();
            }
            CreateTables();
        }
        #endregion

        #region Load/Save Data

        /// <summary>
        /// Disconnects first so the counts come from a fresh connection. If Connect fails, the
        /// failure is logged and thrown to the caller.
        /// </summary>
        public void Update()
        {
            // Dropping any open connection makes the Closed check below always reach Connect.
            Disconnect();
            if (db_Conn == null || db_Conn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    Connect();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot open sensor {0} database: {1}", m_Serial, e.Message);
                    throw;
                }
            }
            if (db_Conn.State == System.Data.ConnectionState.Open)
            {
                db_Cmd = new SQLiteCommand("SELECT date FROM records ORDER BY date DESC LIMIT 0,1", db_Conn);
                object aDate;
                try
                {
                    // On an empty table ExecuteScalar yields no value, so the unboxing cast
                    // throws. The failure is only logged, and m_LastRec keeps its previous value.
                    aDate = db_Cmd.ExecuteScalar();

                    m_LastRec = (DateTime)aDate;
                }
                catch (Exception e)
                {
                    Console.WriteLine("SQL Execution failed: {0}; Reason: {1}", db_Cmd.CommandText, e.Message);
                }
                // count(total) counts only rows whose total is not NULL. The connection is left
                // open after Update.
                db_Cmd = new SQLiteCommand("SELECT count(total) as cnt FROM records", db_Conn);
                try
                {
                    aDate = db_Cmd.ExecuteScalar();

                    m_Records = UInt32.Parse(aDate.ToString());
                }
                catch (Exception e)
                {
                    Console.WriteLine("SQL Execution failed: {0}; Reason: {1}", db_Cmd.CommandText, e.Message);
                }
                Console.WriteLine("Sensor {0} information updated [{1}, {2}].", m_Serial, m_Records, m_LastRec);
            }
        }

        /// <summary>
        /// Attaches the other file and copies all its rows into records in one statement. The
        /// statement fails as a whole, and is only logged, if any imported date already exists or
        /// the column layouts differ. The connection is closed afterwards.
        /// </summary>
        public void Merge(string filename)
        {
            if (db_Conn == null || db_Conn.State == System.Data.ConnectionState.Closed)
            {
                Connect();
            }
            if (db_Conn.State == System.Data.ConnectionState.Open)
            {
                Console.WriteLine("Merging sensor {0} database with {1}", m_Name, filename);
                // The file name goes in as a bound parameter to ATTACH.
                db_Cmd = new SQLiteCommand("ATTACH @file AS import; INSERT INTO records SELECT * FROM import.records;", db_Conn);
                db_Cmd.Parameters.AddWithValue("@file", filename);
                try
                {
                    db_Cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Console.WriteLine("SQL Execution failed: {0}; Reason: {1}", db_Cmd.CommandText, e.Message);
                }
            }

            Disconnect();
        }

        /// <summary>
        /// Closes and nulls the connection only when it is open, without Dispose. A closed but
        /// non-null connection object is kept.
        /// </summary>
        public void Close()
        {
            if (db_Conn != null && db_Conn.State == System.Data.ConnectionState.Open)
            {
                db_Conn.Close();
                db_Conn = null;
            }
        }

        /// <summary>
        /// Replaces both lists with every stored row, in date order. A row whose dates cannot be
        /// read is skipped and logged with its 1-based position. Unlike Load, no window,
        /// subtraction, StartOfDay realignment or halving is applied.
        /// </summary>
        public void LoadAll()
        {
            if (db_Conn == null || db_Conn.State != System.Data.ConnectionState.Open)
            {
                Connect();
            }
            if (db_Conn.State == System.Data.ConnectionState.Open)
            {
                Record rec;
                string sql = "SELECT * FROM records ORDER BY date ASC";
                db_Cmd = new SQLiteCommand(sql, db_Conn);
                db_Reader = db_Cmd.ExecuteReader();
                m_RecList = new List<Record>();
                int shiftDirection = 1;
                int i = 0;
                while (db_Reader.Read())
                {
                    i++;
                    if (this.m_Bidirectional)
                    {
                        shiftDirection = 1;
                    }
                    else
                        shiftDirection = 1;

                    DateTime date = new DateTime();
                    DateTime firstEntry = new DateTime();
                    DateTime lastEntry = new DateTime();
                    try
                    {
                        date = db_Reader.GetDateTime(0);
                        firstEntry = db_Reader.GetDateTime(1);
                        lastEntry = db_Reader.GetDateTime(2);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Cannot load DateTime for sensor {0} record {1}", this.m_Serial, i);
                        continue;
                    }
                    try
                    {
                        rec = new Record(date, firstEntry, lastEntry, db_Reader.GetString(3), db_Reader.GetInt32(4), shiftDirection);
                    }
                    catch (Exception)
                    {
                        // The fallback reads the dates again. They were already read successfully
                        // above, so only visits and total are lost, and the total becomes 0.
                        rec = new Record();
                        rec.m_Date = db_Reader.GetDateTime(0);
                        rec.m_FirstEntry = db_Reader.GetDateTime(1);
                        rec.m_LastEntry = db_Reader.GetDateTime(2);
                        rec.m_Total = 0;
                    }
                    try
                    {
                        // Save stores 1 for a good battery. If the column is NULL or missing, the
                        // read throws and batteryOk keeps the Record's own value.
                        rec.batteryOk = db_Reader.GetInt32(5) == 1;
                    }
                    catch
                    {
                    }
                    rec.ownerSensor = this;

                    m_RecList.Add(rec);
                }
                db_Reader.Close();
                sql = "SELECT * FROM errors ORDER BY date ASC";
                db_Cmd = new SQLiteCommand(sql, db_Conn);
                bool errorsExists = false;
                // If the errors query fails, errorsExists stays false and m_ErrList ends up empty.
                try
                {
                    db_Reader = db_Cmd.ExecuteReader();
                    errorsExists = true;
                }
                catch { errorsExists = false; }
                m_ErrList = new List<Record>();
                while (errorsExists && db_Reader.Read())
                {
                    // As with records, an error whose visits or total cannot be read is kept with
                    // total 0 and only its dates.
                    try
                    {
                        rec = new Record(db_Reader.GetDateTime(0), db_Reader.GetDateTime(1), db_Reader.GetDateTime(2), db_Reader.GetString(3), db_Reader.GetInt32(4), 1);
                    }
                    catch (Exception)
                    {
                        rec = new Record();
                        rec.m_Date = db_Reader.GetDateTime(0);
                        rec.m_FirstEntry = db_Reader.GetDateTime(1);
                        rec.m_LastEntry = db_Reader.GetDateTime(2);
                        rec.m_Total = 0;
                    }
                    try
                    {
                        rec.batteryOk = db_Reader.GetInt32(5) == 1;
                    }
                    catch
                    {
                    }
                    rec.ownerSensor = this;

                    m_ErrList.Add(rec);
                }
                db_Reader.Close();
            }
            else
                return;
        }
        /// <summary>
        /// Replaces m_ErrList with the error rows in the range. Connection failures are logged and
        /// rethrown, and battery values are not read.
        /// </summary>
        public void LoadErrors(DateTime from, DateTime to)
        {
            if (db_Conn == null || db_Conn.State != System.Data.ConnectionState.Open)
            {
                try
                {
                    Connect();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot open sensor {0} database: {1}", m_Serial, e.Message);
                    throw;
                }
            }
            if (db_Conn.State == System.Data.ConnectionState.Open)
            {
                Record rec;
                // Bounds are bare date strings. The upper bound is to plus one day, so rows on the
                // to date itself, stored with a time part, stay inside the text comparison.
                string sql = "SELECT * FROM errors WHERE date BETWEEN '" + from.ToString("yyyy-MM-dd") + "' AND '" + to.AddDays(1).ToString("yyyy-MM-dd") + "' ORDER BY date ASC";
                db_Cmd = new SQLiteCommand(sql, db_Conn);
                db_Reader = db_Cmd.ExecuteReader();
                m_ErrList = new List<Record>();
                while (db_Reader.Read())
                {
                    try
                    {
                        rec = new Record(db_Reader.GetDateTime(0), db_Reader.GetDateTime(1), db_Reader.GetDateTime(2), db_Reader.GetString(3), db_Reader.GetInt32(4), 1);
                    }
                    catch (Exception)
                    {
                        rec = new Record();
                        rec.m_Date = db_Reader.GetDateTime(0);
                        rec.m_FirstEntry = db_Reader.GetDateTime(1);
                        rec.m_LastEntry = db_Reader.GetDateTime(2);
                        rec.m_Total = 0;
                    }
                    rec.ownerSensor = this;

                    m_ErrList.Add(rec);
                }
                db_Reader.Close();
            }
        }

        #region Corrections

        /// <summary>
        /// Changes only the active window. The outermost Load restores the persisted bounds when it
        /// finishes, so this must be called right before the load it should affect.
        /// </summary>
        public void SetWindow(int from, int to)
        {
            _windowFrom = from;
            _windowTo = to;
        }

        /// <summary>
        /// Copies the persisted window back into the active fields.
        /// </summary>
        public void UnsetWindow()
        {
            _windowFrom = WindowModeFrom;
            _windowTo = WindowModeTo;
        }

        /// <summary>
        /// Changes only the active subtraction, until the outermost Load ends.
        /// </summary>
        public void SetCorrection(int Correction)
        {
            _StaffSub = Correction;
        }

        /// <summary>
        /// Copies the persisted subtraction back into the active field.
        /// </summary>
        public void UnsetCorrection()
        {
            _StaffSub = StaffSub;
        }

        #endregion

        /// <summary>
        /// When from equals to, any step other than SUMMARY becomes DAY. For example, a MONTH
        /// request for a single day loads just that day.
        /// </summary>
        public void Load(DateTime from, DateTime to, STEP st)
        {
            double diff = (to - from).TotalDays;
            if (diff == 0)
            {
                if (st != STEP.SUMMARY)
                {
                    Load(from, to, STEP.DAY, false);
                }
                else
                {
                    Load(from, to, STEP.SUMMARY, false);
                }
            }
            else
                Load(from, to, st, false);
        }
        /// <summary>
        /// Loads by day and passes fulfill on.
        /// </summary>
        public void Load(DateTime from, DateTime to, bool fulfill)
        {
            Load(from, to, STEP.DAY, fulfill);
        }
        /// <summary>
        /// Removes Correction visits by taking one from each non-empty hour in turn, starting at
        /// hour 0, until the count is used up. Example: visits [2,0,1], Correction 2 gives [1,0,0]
        /// with total 1. If Correction is at least the day total, the day goes to 0. A day with a
        /// zero or negative total is left as it is.
        /// </summary>
        public static void DoCorrection(int Correction, Record r)
        {
            if (r.m_Total <= 0)
            {
                return;
            }
            while (Correction > 0)
            {
                for (int j = 0; j < r.m_Visits.Length; j++)
                {
                    if (r.m_Visits[j] > 0)
                    {
                        r.m_Visits[j]--;
                        Correction--;
                        r.m_Total--;
                    }
                    if (Correction <= 0)
                    {
                        break;
                    }
                }
                // A sweep that empties the day ends the loop. Without this check, a Correction
                // larger than the day total would keep sweeping an all-zero array.
                if (r.m_Total == 0)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Zeroes hours below from and hours from to upward, then rebuilds the total from what
        /// remains. With from 8 and to 18, only hours 8 to 17 count. Even the default 0 and 24
        /// reset the total to the sum of the hours.
        /// </summary>
        public static void DoWindow(int from, int to, Record r)
        {
            r.m_Total = 0;

            for (int j = 0; j < from; j++)
            {
                r.m_Visits[j] = 0;
            }

            for (int j = (r.m_Visits.Length - 1); j >= to; j--)
            {
                r.m_Visits[j] = 0;
            }

            for (int j = 0; j < r.m_Visits.Length; j++)
            {
                r.m_Total += r.m_Visits[j];
            }
        }
        /// <summary>
        /// Static and shared by all sensors. Period loads clear it around their nested day loads,
        /// so those inner loads skip halving, the window reset and the running sum. It is set again
        /// before the period results are finished.
        /// </summary>
        private static bool DivideBidirectional = true;
        private static void DontDoDivision()
        {
            DivideBidirectional = false;
        }
        private static void DoDivision()
        {
            DivideBidirectional = true;
        }
        private void DoTimeShift()
        {
        }
        /// <summary>
        /// Main loader. Hour and day steps read rows directly; the other steps sum nested day
        /// loads. On return, m_RecList holds one record per day or per period.
        /// </summary>
        public void Load(DateTime from, DateTime to, STEP currentStep, bool fulfill)
        {
            List<Record> periodRecords;
            Record tmp;
            // Becomes 1 when StartOfDay is positive. This extends both the query and the
            // placeholder range by one day, so the last day's late hours can come from the
            // following record.
            double correctionFromStartOfDay = 0;
            double diff = (to - from).TotalDays;
            double localWeekInterval = 7;
            STEP loadStep;
            // SUMMARY reads day records like DAY. It differs only in skipping the halving of
            // bidirectional counts.
            if (currentStep == STEP.SUMMARY)
            {
                loadStep = STEP.DAY;
            }
            else
            {
                loadStep = currentStep;
            }
            if (db_Conn == null || db_Conn.State != System.Data.ConnectionState.Open)
            {
                this.Connect();
            }
            if (Sensor.StartOfDay > 0)
            {
                correctionFromStartOfDay = 1;
            }
            // Period steps skip the query here. Their data comes from the nested day loads further
            // down.
            if (db_Conn.State == System.Data.ConnectionState.Open && (loadStep == STEP.HOUR || loadStep == STEP.DAY))
            {
                // With from at day D, to at D+6 and StartOfDay 6, the upper bound is D+8, so rows
                // up to D+7 are read.
                string sql = "SELECT * FROM records WHERE date BETWEEN '" + from.ToString("yyyy-MM-dd") + "' AND '" + to.AddDays(1 + correctionFromStartOfDay).ToString("yyyy-MM-dd") + "' ORDER BY date ASC";
                db_Cmd = new SQLiteCommand(sql, db_Conn);
                db_Reader = db_Cmd.ExecuteReader();
                m_RecList = new List<Record>();
                int shiftDirection = 1;
                if (m_Bidirectional && diff <= 1 && loadStep != STEP.DAY)
                {
                    shiftDirection = 1;
                }
                else
                {
                    shiftDirection = 1;
                }
                // m_Negative flips the last Record argument to -1.
                if (m_Negative)
                {
                    shiftDirection *= -1;
                }
                while (db_Reader.Read())
                {
                    try
                    {
                        tmp = new Record(db_Reader.GetDateTime(0), db_Reader.GetDateTime(1), db_Reader.GetDateTime(2), db_Reader.GetString(3), db_Reader.GetInt32(4), shiftDirection);
                    }
                    catch (Exception)
                    {
                        tmp = new Record();
                        tmp.m_Date = db_Reader.GetDateTime(0);
                        tmp.m_FirstEntry = db_Reader.GetDateTime(1);
                        tmp.m_LastEntry = db_Reader.GetDateTime(2);
                        tmp.m_Total = 0;
                    }
                    try
                    {
                        tmp.batteryOk = db_Reader.GetInt32(5) == 1;
                    }
                    catch
                    {
                    }
                    tmp.ownerSensor = this;
                    m_RecList.Add(tmp);
                }
                db_Reader.Close();
            }
            int sourceHour = 0;
            // Placeholders and sorting apply only to hour and day steps.
            if (loadStep == STEP.DAY || loadStep == STEP.HOUR)
            {
                if (addMissingDays)
                {
                    bool found = false;
                    // Placeholders are appended after the stored rows, and the list is put back in
                    // date order below. Placeholders are marked invalid, so Save skips them.
                    for (DateTime z = from; z <= to.AddDays(correctionFromStartOfDay); z = z.AddDays(1))
                    {
                        found = false;
                        foreach (Record r in m_RecList)
                        {
                            if (r.m_Date.Year == z.Year && r.m_Date.Month == z.Month && r.m_Date.Day == z.Day)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            NeedsRecordSort = true;
                            tmp = new Record();
                            tmp.m_Date = z;
                            tmp.m_FirstEntry = z;
                            tmp.m_LastEntry = z;
                            tmp.isValid = false;
                            tmp.m_Total = 0;
                            m_RecList.Add(tmp);
                        }
                    }
                }
                // Sorting restores date order after placeholders are appended. The StartOfDay
                // rebuild below pairs each record with the next one in the list, so it depends on
                // this order.
                m_RecList.Sort((a, b) => a.m_Date.CompareTo(b.m_Date));
            }
            // Rebuilds each day so that hour n holds source hour n + StartOfDay. Overflowing hours
            // come from the next record. With StartOfDay 6, hour 20 takes hour 2 of the next day.
            // The last record has no successor, so it is not rebuilt and is removed when the list
            // is longer than the range. The list is in date order.
            if (Sensor.StartOfDay > 0)
            {
                // m stops at Count-2 so each rebuilt record has a successor. The rebuild works in
                // place because ascending n reads hour n + StartOfDay, which has not been
                // overwritten yet, and record m+1 is read before its own rebuild.
                for (int m = 0; m < m_RecList.Count - 1; m++)
                {
                    for (int n = 0; n < m_RecList[m].m_Visits.Length; n++)
                    {
                        sourceHour = n + Sensor.StartOfDay;
                        if (sourceHour > 23)
                        {
                            m_RecList[m].m_Visits[n] = m_RecList[m + 1].m_Visits[sourceHour - 24];
                        }
                        else
                        {
                            m_RecList[m].m_Visits[n] = m_RecList[m].m_Visits[sourceHour];
                        }
                    }
                }
                // diff is one less than the number of days. For days D to D+6, diff is 6 and the
                // list has 8 records, so the extra D+7 is removed. For a single day, diff is 0 and
                // two records become one.
                if ((m_RecList.Count > diff && diff > 0) || (m_RecList.Count > diff && diff == 0 && m_RecList.Count > 1))
                    m_RecList.RemoveAt(m_RecList.Count - 1);
            }

            // Week, month, quarter and year steps: each period is loaded as days and folded into
            // one record.
            if (loadStep != STEP.DAY && loadStep != STEP.HOUR)
            {
                double correction;
                DateTime tmpFrom = from;
                DateTime correctionTo = to;
                DateTime yearStart = new DateTime(tmpFrom.Year, 1, 1);
                periodRecords = new List<Record>();
                if (loadStep == STEP.WEEK)
                {
                    // The first week runs only up to Sunday. DayOfWeek numbers Sunday as 0, so it
                    // is remapped to 7. Starting on a Wednesday (3) gives 7 - 3 + 1 = 5 days;
                    // starting on a Monday gives 7.
                    int sd = (int)from.DayOfWeek;
                    if (sd == 0)
                        sd = 7;
                    localWeekInterval = 7 - sd + 1;
                }
                // Nested day loads must not halve values or reset the window, because those steps
                // belong to this outer call.
                DontDoDivision();
                while (tmpFrom <= correctionTo)
                {
                    tmp = new Record();
                    tmp.m_FirstEntry = new DateTime(9999, 12, 12);
                    if (loadStep == STEP.WEEK)
                    {
                        // The last partial week is cut to end at correctionTo. With three days
                        // left, TotalDays is 2 and the interval becomes 3.
                        if ((correctionTo - tmpFrom).TotalDays < 6)
                        {
                            localWeekInterval = (correctionTo - tmpFrom).TotalDays + 1;
                            if (localWeekInterval == 0)
                                localWeekInterval = 7;
                        }

                        // This nested day load replaces m_RecList with the period's days, already
                        // windowed, reduced and realigned to StartOfDay, but not halved.
                        this.Load(tmpFrom, tmpFrom.AddDays(localWeekInterval - 1));
                        tmpFrom = tmpFrom.AddDays(localWeekInterval);
                        // After a short first week, full seven-day intervals resume while at least
                        // seven days remain.
                        if ((correctionTo - tmpFrom).TotalDays >= 6)
                            localWeekInterval = 7;
                    }
                    else if (loadStep == STEP.MONTH)
                    {
                        // A month runs from tmpFrom to the day before the same day of the next
                        // month. Starting mid-month therefore gives mid-month periods.
                        this.Load(tmpFrom, tmpFrom.AddMonths(1).AddDays(-1));
                        tmpFrom = tmpFrom.AddMonths(1);
                    }
                    else if (loadStep == STEP.YEAR)
                    {
                        yearStart = new DateTime(tmpFrom.Year, 1, 1);
                        // The year range ends on the day before the next year starts.
                        this.Load(tmpFrom, tmpFrom.AddYears(1).AddDays(-1));
                        tmpFrom = tmpFrom.AddYears(1);
                    }
                    else if (loadStep == STEP.QUARTER)
                    {
                        // A quarter is three months from tmpFrom, ending the day before.
                        this.Load(tmpFrom, tmpFrom.AddMonths(3).AddDays(-1));
                        tmpFrom = tmpFrom.AddMonths(3);
                    }
                    foreach (Record r in m_RecList)
                    {
                        // Sums every day of the period into tmp using Record's + operator.
                        tmp += r;
                    }
                    // A sum whose date is still in year 1 is dropped, so the period yields no
                    // record.
                    if (tmp.m_Date.Year > 1)
                    {
                        if (loadStep == STEP.WEEK)
                        {
                            // Moves the period date back to Monday. Wednesday (3) gives -2, Monday
                            // gives 0, and Sunday, remapped to 7, gives -6.
                            correction = ((int)tmp.m_Date.DayOfWeek);
                            if (tmp.m_Date.DayOfWeek == System.DayOfWeek.Sunday)
                                correction = 7;
                            if (correction > 0)
                            {
                                correction = -1 * (correction - 1);
                            }
                            else
                            {
                                correction = 0;
                            }
                        }
                        else if (loadStep == STEP.MONTH)
                        {
                            // Moves the date back to the first of the month. Day 15 gives -14.
                            correction = -1 * (tmp.m_Date.Day - 1);
                        }
                        else if (loadStep == STEP.YEAR)
                        {
                            // Moves the date back to January 1 of the year that tmpFrom had before
                            // it was advanced.
                            correction = -1 * ((int)(tmp.m_Date - yearStart).TotalDays);
                        }
                        else
                        {
                            correction = 0;
                        }
                        if (correction > 1) correction *= -1;
                        // Date, first entry and last entry all shift by the same number of days.
                        tmp.m_Date = tmp.m_Date.AddDays(correction);
                        tmp.m_FirstEntry = tmp.m_FirstEntry.AddDays(correction);
                        tmp.m_LastEntry = tmp.m_LastEntry.AddDays(correction);
                        periodRecords.Add(tmp);
                    }
                }
                // Restores the flag, so the halving below and the final reset run at this level.
                DoDivision();
                m_RecList = periodRecords;
                // Halving here applies to the summed periods, never to their inner days. Totals
                // are integers and round down, so 7 becomes 3.
                if (this.m_Bidirectional && currentStep != STEP.SUMMARY)
                {
                    foreach (Record r in m_RecList)
                    {
                        for (int i = 0; i < r.m_Visits.Length; i++)
                        {
                            r.m_Visits[i] /= 2;
                        }
                        r.m_Total /= 2;
                    }
                }
            }
            else
            {
                // Window comes before subtraction, and both run in the day loads only, before any
                // summing or halving, so they act on raw daily hours. Hours are accumulated after
                // them.
                foreach (Record r in m_RecList)
                {
                    DoWindow(_windowFrom, _windowTo, r);
                    DoCorrection(_StaffSub, r);
                    if (Sensor.AccumulateValues)
                        r.Accumulate();
                }
                // Day-level halving runs only in a direct day load, where the flag is set. SUMMARY
                // keeps full values.
                if (DivideBidirectional && this.m_Bidirectional && currentStep != STEP.SUMMARY)
                {
                    foreach (Record r in m_RecList)
                    {
                        for (int i = 0; i < r.m_Visits.Length; i++)
                        {
                            r.m_Visits[i] /= 2;
                        }
                        r.m_Total /= 2;
                    }
                }
            }
            // Only the outermost load, where DivideBidirectional is set, turns totals into a running
            // sum in list order, which is date order, and restores the persisted window and
            // subtraction, which ends any one-shot SetWindow or SetCorrection.
            if (!DivideBidirectional)
            {
                return;
            }
            UnsetWindow();
            UnsetCorrection();
            if (Sensor.AccumulateValues)
            {

                // Running sum in list order. Totals 3, 5 and 2 become 3, 8 and 10.
                int sum = 0;
                foreach (Record r in m_RecList)
                {
                    r.m_Total = sum + r.m_Total;
                    sum = r.m_Total;
                }

            }

        }

        /// <summary>
        /// Goes through the step overload, so the single-day rule applies.
        /// </summary>
        public void Load(DateTime from, DateTime to)
        {
            Load(from, to, STEP.DAY);
        }


        /// <summary>
        /// Builds the insert into db_Cmd but does not execute it. The table name is concatenated,
        /// and the shown callers pass only "records" or "errors". The battery is stored as 1 or 0,
        /// which matches LoadAll's == 1 check.
        /// </summary>
        private void PrepareInsert(Record r, string table)
        {
            SQLiteParameter[] parameters = new SQLiteParameter[6];
            db_Cmd = new SQLiteCommand("INSERT INTO " + table + " (date, first_entry, last_entry, visits, total, battery)" +
                                        "VALUES ( " +
                                                "@var1, " +
                                                "@var2,  " +
                                                "@var3,  " +
                                                "@var4,  " +
                                                "@var5,  " +
                                                "@var6 " +
                                                ")", db_Conn);
            parameters[0] = new SQLiteParameter("@var1", r.m_Date);
            parameters[1] = new SQLiteParameter("@var2", r.m_FirstEntry);
            parameters[2] = new SQLiteParameter("@var3", r.m_LastEntry);
            parameters[3] = new SQLiteParameter("@var4", r.m_VisitsStr);
            parameters[4] = new SQLiteParameter("@var5", r.m_Total);
            parameters[5] = new SQLiteParameter("@var6", r.batteryOk ? 1 : 0);
            db_Cmd.Parameters.Add(parameters[0]);
            db_Cmd.Parameters.Add(parameters[1]);
            db_Cmd.Parameters.Add(parameters[2]);
            db_Cmd.Parameters.Add(parameters[3]);
            db_Cmd.Parameters.Add(parameters[4]);
            db_Cmd.Parameters.Add(parameters[5]);
        }

        /// <summary>
        /// Runs on the current connection without opening one. It must follow a call that leaves
        /// the connection open, such as Update, LoadAll, Load or LoadErrors.
        /// </summary>
        public void DeleteAll()
        {
            db_Cmd = new SQLiteCommand("DELETE FROM records", db_Conn);
            db_Cmd.ExecuteNonQuery();
            db_Cmd = new SQLiteCommand("DELETE FROM errors", db_Conn);
            db_Cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Does nothing if m_RecList is null. Connect failures are logged and rethrown. Everything
        /// else runs in one transaction, which is committed, and then the connection is closed.
        /// </summary>
        public void Save()
        {
            bool Error = false;
            if (m_RecList == null)
            {
                return;
            }
            string sql;
            if (db_Conn == null || db_Conn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    Connect();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot open sensor {0} database: {1}", m_Serial, e.Message);
                    throw;
                }
            }
            Console.WriteLine("Saving sensor {0} data.", m_Name);
            // Inserting a date that already exists fails on the unique key, and that failure
            // triggers the replace path below.
            SQLiteTransaction trans = db_Conn.BeginTransaction();
            foreach (Record r in m_RecList)
            {
                // Placeholders added by Load are never stored.
                if (!r.isValid)
                    continue;
                this.PrepareInsert(r, "records");

                try
                {
                    db_Cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Console.WriteLine("1) Insert record failed: {0}", e.Message);
                    Error = true;
                }
                if (Error)
                {
                    // Finds the stored row by date in the "yyyy-MM-dd HH:mm:ss" form, keeping the
                    // record's own time part.
                    sql = String.Format("SELECT * FROM records WHERE date='{0}'", r.m_Date.ToString("yyyy-MM-dd HH:mm:ss"));
                    db_Cmd = new SQLiteCommand(sql, db_Conn);
                    try
                    {
                        db_Reader = db_Cmd.ExecuteReader();
                    }
                    catch (Exception)
                    {
                        Error = false;
                    }
                    while (Error && db_Conn.State == System.Data.ConnectionState.Open && db_Reader.Read())
                    {
                        Record rec = new Record(db_Reader.GetDateTime(0), db_Reader.GetDateTime(1), db_Reader.GetDateTime(2), db_Reader.GetString(3), db_Reader.GetInt32(4), 1);

                        rec.ownerSensor = this;
                        // The stored row is replaced only when the new total is larger. An equal
                        // or smaller total leaves it as it is.
                        if (r.m_Total > rec.m_Total)
                        {
                            sql = String.Format("DELETE FROM records WHERE date='{0}'", r.m_Date.ToString("yyyy-MM-dd HH:mm:ss"));
                            db_Cmd = new SQLiteCommand(sql, db_Conn);
                            try
                            {
                                db_Cmd.ExecuteNonQuery();
                            }
                            catch
                            { continue; }
                            PrepareInsert(r, "records");
                            try
                            {
                                db_Cmd.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (Error)
                        db_Reader.Close();
                }
            }
            // Starts the errors pass with a cleared flag. Unlike records, error entries are
            // written whether or not they are valid.
            Error = false;
            foreach (Record r in m_ErrList)
            {
                PrepareInsert(r, "errors");

                try
                {
                    db_Cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    Error = true;
                }

                if (Error)
                {
                    // Unlike the records lookup, this one forces the time part to midnight.
                    sql = String.Format("SELECT * FROM errors WHERE date='{0}'", r.m_Date.ToString("yyyy-MM-dd 00:00:00"));
                    db_Cmd = new SQLiteCommand(sql, db_Conn);
                    try
                    {
                        db_Reader = db_Cmd.ExecuteReader();
                    }
                    catch (Exception)
                    {
                        Error = false;
                    }
                    while (Error && db_Conn.State == System.Data.ConnectionState.Open && db_Reader.Read())
                    {
                        Record rec = new Record(db_Reader.GetDateTime(0), db_Reader.GetDateTime(1), db_Reader.GetDateTime(2), db_Reader.GetString(3), db_Reader.GetInt32(4), 1);
                        rec.ownerSensor = this;
                        if (r.m_Total > rec.m_Total)
                        {
                            sql = String.Format("DELETE FROM errors WHERE date='{0}'", r.m_Date.ToString("yyyy-MM-dd 00:00:00"));
                            db_Cmd = new SQLiteCommand(sql, db_Conn);
                            try
                            {
                                db_Cmd.ExecuteNonQuery();
                            }
                            catch { continue; }
                            PrepareInsert(r, "errors");
                            try
                            {
                                db_Cmd.ExecuteNonQuery();
                            }
                            catch { }
                        }
                    }
                    if (Error)
                        db_Reader.Close();
                }
            }
            // The commit makes every insert and replace durable at once. Closing keeps the db_Conn
            // object, so Connect reopens that same object later.
            trans.Commit();
            db_Conn.Close();
        }
        #region Data Management & Arithmetics
        /// <summary>
        /// Removes a trailing "_copy" (checked with EndsWith, unlike SerialOriginal's Contains) and
        /// parses the rest as an int. Text that is not numeric or lies outside int range gives
        /// false. serial must not be null.
        /// </summary>
        public static bool isSerialValid(string serial)
        {
            int number = 0;
            string trimmedSerial = serial;
            if (trimmedSerial.EndsWith("_copy"))
            {
                trimmedSerial = serial.Remove(trimmedSerial.Length - 5, 5);
            }
            if (int.TryParse(trimmedSerial, out number))
            {
                return isSerialValid(number);
            }
            else
                return false;
        }
        /// <summary>
        /// Returns false only for 20,000,000 through 30,000,000. For example, 25,000,000 gives a
        /// ratio of 1.25, so false; 19,999,999 gives true, and so do zero and negative values.
        /// </summary>
        public static bool isSerialValid(int serial)
        {
            double ratio = serial / (double)SERIAL_VERIFY_VALUE;
            if (ratio >= 1 && ratio <= 1.5)
            {
                return false;
            }
            else
                return true;
        }
        /// <summary>
        /// Checks this sensor's own serial, suffix included.
        /// </summary>
        public bool isSerialValid()
        {
            return isSerialValid(m_Serial);
        }
        #endregion
        #endregion
        #endregion

        #region Controls
        /// <summary>
        /// Linear search for the first record on the same calendar day, ignoring the time of day.
        /// Returns null if there is none.
        /// </summary>
        public Record GetRecordByDate(DateTime date)
        {
            foreach (Record rec in m_RecList)
            {
                if (rec.m_Date.Year == date.Year &&
                    rec.m_Date.Month == date.Month &&
                    rec.m_Date.Day == date.Day)
                {
                    return rec;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the final list entry, or null for a null or empty list. After a day load, that
        /// entry is the latest date.
        /// </summary>
        public Record GetLastRecord()
        {
            if (m_RecList != null && m_RecList.Count > 0)
            {
                return m_RecList[m_RecList.Count - 1];
            }
            else
                return null;
        }
        #endregion
    }
}
