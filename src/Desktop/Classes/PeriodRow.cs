/*
 * Describes one reporting period: a start, an optional end, a STEP granularity and, for dynamic
 * rows, a DynamicDifference that positions the period relative to the current clock. Name,
 * DynamicName and Interval turn these values into labels, GetFrom and GetTo give the date range,
 * and GetSubstep gives the finer step used inside it. Reading GetFrom or DynamicName on a dynamic
 * row overwrites PeriodStart from DateTime.Now, and GetTo works from PeriodStart, so GetFrom must
 * be read before GetTo to get the current range. Properties marked XmlIgnore are left out of XML
 * serialization, so only the raw settings are stored.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Desktop.Classes
{
    // Period row
    public class PeriodRow
    {
        [XmlIgnore]
        public List<Record> PeriodRecords;
        public int Number { get; set; }
        public bool IsChecked { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public STEP PeriodStep { get; set; }
        public bool IsDynamic { get; set; }
        public STEP DynamicDifference { get; set; }
        /// <summary>
        /// Used only by GetTo for MONTH rows; zero or a negative value means the calendar month
        /// length is used.
        /// </summary>
        public int OverrideDaysInMonth { get; set; }

        [XmlIgnore]
        public string DynamicName
        {
            // For dynamic rows this rewrites PeriodStart before formatting: a DYNAMIC difference
            // sets it to now, and any other difference moves it back from now by one PeriodStep,
            // so a MONTH step gives now minus one month. QUARTER and CUSTOM steps leave
            // PeriodStart unchanged here.
            get
            {
                if (IsDynamic)
                {
                    if (this.DynamicDifference == STEP.DYNAMIC)
                    {
                        PeriodStart = DateTime.Now;
                    }
                    else
                    {
                        if (PeriodStep == STEP.DAY) PeriodStart = DateTime.Now.AddDays(-1);
                        else if (PeriodStep == STEP.WEEK) PeriodStart = DateTime.Now.AddDays(-7);
                        else if (PeriodStep == STEP.MONTH) PeriodStart = DateTime.Now.AddMonths(-1);
                        else if (PeriodStep == STEP.YEAR) PeriodStart = DateTime.Now.AddYears(-1);
                    }
                    return GetName();
                }
                else
                {
                    return GetName();
                }
            }
        }

        /// <summary>
        /// Formats PeriodStart, plus PeriodEnd for CUSTOM, according to PeriodStep; any step
        /// without a case, such as HOUR, gives an empty string.
        /// </summary>
        private string GetName()
        {
            switch (PeriodStep)
            {
                case STEP.QUARTER:
                    {
                        return PeriodRow.GetQuarter(PeriodStart);
                    }
                case STEP.CUSTOM:
                    {
                        return String.Format("{0} - {1}", PeriodStart.ToString("dd MMM yyyy"), PeriodEnd.ToString("dd MMM yyyy"));
                    }
                case STEP.DAY:
                    {
                        return String.Format("{0}", PeriodStart.ToString("dd MMM yyyy"));
                    }
                case STEP.WEEK:
                    {
                        return String.Format("Week {0}, {1}", GetWeekNumber(), PeriodStart.ToString("MMM yyyy"));
                    }
                case STEP.MONTH:
                    {
                        return $"{PeriodStart:MMM yyyy}";
                    }
                case STEP.YEAR:
                    {
                        return $"{PeriodStart:yyyy}";
                    }
                default:
                    return "";
            }
        }

        [XmlIgnore]
        public string Name
        {
            get
            {
                // Dynamic rows get a fixed label chosen by DynamicDifference, and only a DYNAMIC
                // difference looks at PeriodStep; unlike DynamicName, this getter never changes
                // PeriodStart.
                if (IsDynamic)
                {
                    switch (DynamicDifference)
                    {
                        case STEP.DYNAMIC:
                            if (PeriodStep == STEP.DAY) return "Today";
                            else if (PeriodStep == STEP.WEEK) return "This week";
                            else if (PeriodStep == STEP.MONTH) return "This month";
                            else if (PeriodStep == STEP.YEAR) return "This year";
                            else return "";

                        case STEP.DAY:
                            return "Last day";
                        case STEP.WEEK:
                            return "Last week";
                        case STEP.MONTH:
                            return "Last month";
                        case STEP.YEAR:
                            return "Last year";
                        default:
                            return "";
                    }
                }
                else
                {
                    return GetName();
                }
            }
        }

        /// <summary>
        /// Integer division groups months in threes: month 8 gives (7 / 3) + 1 = 3, so "Q3"; months
        /// 1 to 3 give "Q1".
        /// </summary>
        public static string GetQuarter(DateTime dt)
        {
            String quarter;

            switch (((dt.Month - 1) / 3) + 1)
            {
                case 1:
                    quarter = "Q1";
                    break;
                case 2:
                    quarter = "Q2";
                    break;
                case 3:
                    quarter = "Q3";
                    break;
                case 4:
                    quarter = "Q4";
                    break;
                default:
                    quarter = "";
                    break;
            }

            return quarter;
        }

        [XmlIgnore]
        public string Interval
        {
            get
            {
                string name = "";
                // due starts equal to PeriodStart, so a step with no case below, such as HOUR,
                // prints the same date on both sides of the dash.
                DateTime due = this.PeriodStart;

                switch (this.PeriodStep)
                {
                    case STEP.WEEK:
                        // due is one step past the start, so a WEEK starting on a Monday shows the
                        // following Monday as its second date.
                        due = PeriodStart.AddDays(7);
                        break;
                    case STEP.MONTH:
                        due = PeriodStart.AddMonths(1);
                        break;
                    case STEP.YEAR:
                        due = PeriodStart.AddYears(1);
                        break;
                    case STEP.QUARTER:
                        {
                            // QUARTER rows return only the quarter label, with no dates.
                            return GetQuarter(this.PeriodStart);
                        }
                    case STEP.CUSTOM:
                        due = PeriodEnd;
                        break;
                }

                // DAY rows show one date, all others show "start - due".
                if (PeriodStep == STEP.DAY) name = PeriodStart.ToString("dd.MM.yyyy");
                else name = String.Format("{0:dd.MM.yyyy} - {1:dd.MM.yyyy}", PeriodStart, due);

                return name;
            }
        }

        public PeriodRow()
        {
            IsChecked = false;
        }

        public PeriodRow(DateTime start, DateTime end)
        {
            PeriodStep = STEP.CUSTOM;
            PeriodStart = start;
            PeriodEnd = end;
            this.IsChecked = false;
        }

        public double PeriodDays
        {
            get
            {
                // returns number of days in this period
                TimeSpan ts = PeriodEnd - PeriodStart;
                // TotalDays is fractional: a start at midnight and an end at noon the next day
                // give 1.5. PeriodEnd is set only by the custom constructor or the property
                // setter, so for other rows it stays at the DateTime default.
                return ts.TotalDays;
            }
        }

        public PeriodRow(STEP st, DateTime dt)
        {
            PeriodStep = st;
            PeriodStart = dt;
            this.IsChecked = false;
        }

        private int GetWeekNumber()
        {
            // Weeks start on Monday, and week 1 is the first week with at least four days in the
            // new year; the calendar comes from the current culture.
            return System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(PeriodStart, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>
        /// Returns the next finer granularity; YEAR splits into MONTH, MONTH into WEEK, WEEK and
        /// CUSTOM into DAY, and DAY and every other step into HOUR.
        /// </summary>
        public STEP GetSubstep()
        {
            switch (PeriodStep)
            {
                case STEP.YEAR:
                    return STEP.MONTH;
                case STEP.MONTH:
                    return STEP.WEEK;
                case STEP.WEEK:
                    return STEP.DAY;
                case STEP.CUSTOM:
                    return STEP.DAY;
                case STEP.DAY:
                    return STEP.HOUR;
                default:
                    return STEP.HOUR;
            }
        }

        public DateTime GetTo()
        {
            // Drops the time of day, so every result except CUSTOM ends at midnight of the
            // inclusive last day.
            DateTime dtTo = new DateTime(PeriodStart.Year, PeriodStart.Month, PeriodStart.Day);
            switch (PeriodStep)
            {
                case STEP.YEAR:
                    // A YEAR starting on the 1st of January ends on the 31st of December.
                    dtTo = dtTo.AddYears(1).AddDays(-1);
                    break;
                case STEP.MONTH:
                    // A positive override replaces the calendar month length; with 30 it lands on
                    // the 30th day from the start.
                    if (OverrideDaysInMonth > 0)
                    {
                        // With an override of 30 and a start on the 1st, the result is the 30th,
                        // whatever the month length.
                        dtTo = dtTo.AddDays(OverrideDaysInMonth - 1);
                    }
                    else
                    {
                        // Starting on the 1st of a 31-day month gives the 31st. A start on the
                        // 31st of January is first clamped by AddMonths to the end of February,
                        // then moved back one more day.
                        dtTo = dtTo.AddMonths(1).AddDays(-1);
                    }
                    break;
                case STEP.WEEK:
                    // Six days are added because the end is inclusive: Monday to Sunday.
                    dtTo = dtTo.AddDays(6);
                    break;
                case STEP.CUSTOM:
                    // CUSTOM returns PeriodEnd as stored, time of day included.
                    dtTo = this.PeriodEnd;
                    break;
                case STEP.DAY:
                // DAY and any other step return the start day itself, so the range covers a single
                // day.
                default:
                    break;
            }

            return dtTo;
        }

        public STEP GetPeriodStep()
        {
            // CUSTOM ranges are walked day by day.
            if (PeriodStep == STEP.CUSTOM) return STEP.DAY;
            else
            {
                return PeriodStep;
            }
        }

        public DateTime GetFrom()
        {
            // Dynamic rows first anchor PeriodStart to the start of the current period: now for
            // DAY, this week's Monday for WEEK, the 1st of the month or the 1st of January.
            // QUARTER and CUSTOM steps are not re-anchored and are only shifted below.
            if (IsDynamic)
            {
                if (PeriodStep == STEP.DAY)
                {
                    PeriodStart = DateTime.Now;
                }
                else if (PeriodStep == STEP.WEEK)
                {
                    // DayOfWeek counts Sunday as 0, so Sunday becomes 7, and subtracting one gives
                    // the days since Monday: Wednesday (3) gives 2, Sunday gives 6.
                    int dayOfWeek = (int)DateTime.Now.DayOfWeek;
                    if (dayOfWeek == 0) dayOfWeek = 7;
                    dayOfWeek--;
                    PeriodStart = DateTime.Now.AddDays(-1 * dayOfWeek);
                }
                else if (PeriodStep == STEP.MONTH)
                {
                    PeriodStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                }
                else if (PeriodStep == STEP.YEAR)
                {
                    PeriodStart = new DateTime(DateTime.Now.Year, 1, 1);
                }

                // DynamicDifference then moves the anchor back one unit, while DYNAMIC matches
                // none of these and keeps the current period. A MONTH step with a MONTH difference
                // gives the 1st of the previous month.
                if (DynamicDifference == STEP.DAY) PeriodStart = PeriodStart.AddDays(-1);
                else if (DynamicDifference == STEP.WEEK) PeriodStart = PeriodStart.AddDays(-7);
                else if (DynamicDifference == STEP.MONTH) PeriodStart = PeriodStart.AddMonths(-1);
                else if (DynamicDifference == STEP.YEAR) PeriodStart = PeriodStart.AddYears(-1);
            }

            // The time of day is dropped so the range starts at midnight.
            DateTime dtFrom = new DateTime(PeriodStart.Year, PeriodStart.Month, PeriodStart.Day);

            // CUSTOM rows keep the time of day stored in PeriodStart.
            if (PeriodStep == STEP.CUSTOM) return PeriodStart;
            else
            {
                return dtFrom;
            }
        }
    }
}
