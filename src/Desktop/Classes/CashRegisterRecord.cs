using System;
using System.Globalization;

namespace Desktop.Classes {
    public class CashRegisterRecord {
        public string Serial;
        public DateTime When;
        public DateTime WhenFull;
        public int Seconds;
        public int DayOfWeek;
        public int Hours;
        public int Articles;
        public Double Sum;
        public int Amount;

        public double[] hrsSum = new double[24];
        public double[] hrsArt = new double[24];
        public double[] hrsAmt = new double[24];

        public bool isValid = true;

        public CashRegisterRecord() { }

        /// <summary>
        /// Fields 0 to 4 are serial, date, time, sum and article count. A field that fails to parse
        /// is overwritten in the caller's array with "ERROR" and clears isValid, so the caller sees
        /// which cells were bad. Fewer than 5 values leaves the record invalid and all fields at
        /// defaults.
        /// </summary>
        public CashRegisterRecord(ref object[] values) {
            if (values.Length < 5) {
                isValid = false;
                return;
            }

            try {
                Serial = values[0].ToString();
            } catch {
                values[0] = "ERROR";
                isValid = false;
            }

           
            try {
                When = DateTime.ParseExact(values[1].ToString(), "dd.MM.yyyy", null);
            } catch {
                // Accepts a one-digit day as well, e.g. "5.03.2024"; the month must still have two
                // digits.
                try {
                    When = DateTime.ParseExact(values[1].ToString(), "d.MM.yyyy", null);
                } catch {
                    values[1] = "ERROR";
                    isValid = false;
                }
            }

            // A missing or malformed time falls back to 12:00:00 without marking the record
            // invalid; only the time of day is used afterwards.
            DateTime t = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 12, 0, 0);

            try {
                t = DateTime.ParseExact(values[2].ToString(), "HH:mm:ss", null);
            } catch {
                t = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 12, 0, 0);
            }

            // If the date failed, When is still DateTime.MinValue, so this only combines the
            // parsed date with the time of day.
            try {
                When = new DateTime(When.Year, When.Month, When.Day, t.Hour, t.Minute, t.Second);
            } catch {
                values[1] = "ERROR";
                isValid = false;
            }

            try {
                Sum = Double.Parse(values[3].ToString());
            } catch {
                values[3] = "ERROR";
                isValid = false;                    
            }

            try {
                Articles = int.Parse(values[4].ToString());
            } catch {
                values[4] = "ERROR";
                isValid = false;
            }
        }

        /// <summary>
        /// Totals and the 24 hourly buckets are added; When comes from the right operand, and
        /// Serial, Seconds and isValid are not carried over.
        /// </summary>
        public static CashRegisterRecord operator + (CashRegisterRecord r1, CashRegisterRecord r2) {
            CashRegisterRecord r = new CashRegisterRecord();
            r.Sum = r1.Sum + r2.Sum;
            r.Amount = r1.Amount + r2.Amount;
            r.Articles = r1.Articles + r2.Articles;
            r.When = r2.When;
            for(int i = 0; i < 24; i++) {
                r.hrsAmt[i] = r1.hrsAmt[i] + r2.hrsAmt[i];
                r.hrsArt[i] = r1.hrsArt[i] + r2.hrsArt[i];
                r.hrsSum[i] = r1.hrsSum[i] + r2.hrsSum[i];
            }
            return r;
        }

        /// <summary>
        /// Row layout: serial, date as yyyy-MM-dd or yyyy/MM/dd, seconds since midnight, day of
        /// week, hour, articles, sum. Unlike the other constructors, a bad field throws here.
        /// </summary>
        public CashRegisterRecord(string[] row) {

            string dt = row[1].Replace('/', '-');
            this.Serial = row[0];
            this.When = DateTime.ParseExact(dt, "yyyy-MM-dd", null);

            String secondsText = row[2].Replace("\u00A0", ""); // Remove &nbsp; whitespace characters

            this.Seconds = int.Parse(secondsText);
            this.DayOfWeek = int.Parse(row[3]);
            this.Hours = int.Parse(row[4]);
            this.Articles = int.Parse(row[5]);

            // The sum is tried with a decimal point in any culture, then with a decimal comma, then
            // with a decimal point; if all fail Sum stays 0.0.
            if (!Double.TryParse(row[6].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out Sum)) {
                if (!Double.TryParse(row[6].Replace('.', ','), out Sum)) {
                    Double.TryParse(row[6].Replace(',', '.'), out Sum);
                }   // else store 0.0
            }
            // Seconds is an offset from midnight, e.g. 45000 gives 12:30:00.
            this.When = this.When.AddSeconds(Seconds);
        }

        /// <summary>
        /// When is cut to the start of the hour for hourly grouping; WhenFull keeps minutes and
        /// seconds.
        /// </summary>
        public CashRegisterRecord(string s, DateTime w, int a, double sum) {
            this.Serial = s;
            this.When = new DateTime(w.Year, w.Month, w.Day, w.Hour, 0, 0);
            this.WhenFull = new DateTime(w.Year, w.Month, w.Day, w.Hour, w.Minute, w.Second);
            this.Articles = a;
            this.Sum = sum;
        }


        public CashRegisterRecord(string serial) {
            this.Serial = serial;
            this.Amount = 1;
        }
        /// <summary>
        /// Parses "yyyyMMdd HH:mm:ss" formatted string into current instance
        /// </summary>
        /// <param name="date"></param>
        public void SetDate(String date) {
            try {
                When = DateTime.ParseExact(date, "yyyyMMdd HH:mm:ss", null);
                DayOfWeek = (int)When.DayOfWeek;
                // Seconds since midnight, e.g. 13:05:10 gives 47110.
                Seconds = When.Hour * 60 * 60 + When.Minute * 60 + When.Second;
            } catch {
                this.isValid = false;
            }
        }

        /// <summary>
        /// Reads amount and price values, adds them into this instance
        /// </summary>
        /// <param name="values"></param>
        public void SetPOSValues(string[] values) {
            // These locals shadow the fields; the fields are changed only by the additions at the
            // end.
            Double Sum = 0;
            int Articles = 0;
            try {
                Sum = Double.Parse(values[14].Replace(',', '.'), CultureInfo.InvariantCulture);
            } catch {
                try {
                    Sum = Double.Parse(values[14].Replace('.', ','));
                } catch { }
            }
            // A zero sum or zero article count counts as an error, as does a parse failure. Once
            // isValid is false, later calls add nothing.
            if (Sum == 0) {
                values[14] = "ERROR";
                isValid = false;
            }
            try {
                // Fractional counts are truncated toward zero, e.g. 2.9 gives 2.
                Articles = (int)Double.Parse(values[5].Replace(',', '.'), CultureInfo.InvariantCulture);
            } catch {
                try {
                    Articles = (int)Double.Parse(values[5].Replace('.', ','));
                } catch { }
            }
            if (Articles == 0) {
                values[5] = "ERROR";
                isValid = false;
            }

            // save
            if (isValid) {
                this.Sum += Sum;
                this.Articles += Articles;
            }
        }
    }
}
