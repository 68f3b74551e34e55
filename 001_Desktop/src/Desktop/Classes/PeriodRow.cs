/*
 * Describes one reporting period as a start date plus a step (day, week, month, quarter, year or
 * custom range) and turns it into display labels and an inclusive date range. A row marked
 * IsDynamic is relative to the present: GetFrom recomputes PeriodStart from DateTime.Now, the step
 * and DynamicDifference. GetTo derives the last day from whatever PeriodStart holds, so for a
 * dynamic row GetFrom has to run first to get a current end. Reading DynamicName also rewrites
 * PeriodStart, in a different way, so the order of these calls changes later results. GetSubstep
 * and GetPeriodStep tell callers which finer step to use when a period is broken down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace Desktop.Classes
{
    public class PeriodRow
    {
        /// <summary>
        /// Never assigned here and excluded from XML, so it stays null until other code fills it.
        /// </summary>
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
        /// This getter has a side effect. For a dynamic row it sets PeriodStart to now when
        /// DynamicDifference is DYNAMIC, or to now minus one day, week, month or year, keeping the
        /// time of day, and then formats by PeriodStep. Any other DynamicDifference leaves
        /// PeriodStart unchanged.
        /// </summary>
        [XmlIgnore]
        public string DynamicName
        {
            get
            {
                if (IsDynamic)
                {
                    if (DynamicDifference == STEP.DYNAMIC)
                    {
                        PeriodStart = DateTime.Now;
                    }
                    else
                    {
                        if (DynamicDifference == STEP.DAY)
                            PeriodStart = DateTime.Now.AddDays(-1);
                        else if (DynamicDifference == STEP.WEEK)
                            PeriodStart = DateTime.Now.AddDays(-7);
                        else if (DynamicDifference == STEP.MONTH)
                            PeriodStart = DateTime.Now.AddMonths(-1);
                        else if (DynamicDifference == STEP.YEAR)
                            PeriodStart = DateTime.Now.AddYears(-1);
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
        /// The label depends on PeriodStep alone; HOUR, DYNAMIC and any other unlisted step give an
        /// empty string. Month names follow the current culture.
        /// </summary>
        private String GetName()
        {
            switch (PeriodStep)
            {
                case STEP.QUARTER:
                    return GetQuarter(PeriodStart);
                case STEP.CUSTOM:
                    return String.Format("{0} - {1}", PeriodStart.ToString("dd MMM yyyy"), PeriodEnd.ToString("dd MMM yyyy"));
                case STEP.DAY:
                    return String.Format("{0}", PeriodStart.ToString("dd MMM yyyy"));
                case STEP.WEEK:
                    // The week number comes from GetWeekNumber, but the month and year shown are
                    // those of PeriodStart itself.
                    return String.Format("Week {0}, {1}", this.GetWeekNumber(), PeriodStart.ToString("MMM yyyy"));
                case STEP.MONTH:
                    return String.Format("{0:MMM yyyy}", this.PeriodStart);
                case STEP.YEAR:
                    return String.Format("{0:yyyy}", this.PeriodStart);
                default:
                    return "";
            }
        }
        /// <summary>
        /// For dynamic rows it returns a fixed relative label and never touches PeriodStart. A
        /// DYNAMIC difference names the current period by its step, and any other listed difference
        /// names the previous one.
        /// </summary>
        [XmlIgnore]
        public string Name
        {
            get
            {
                if (IsDynamic)
                {
                    switch (DynamicDifference)
                    {
                        case STEP.DYNAMIC:
                            if (PeriodStep == STEP.DAY)
                                return "Today";
                            else if (PeriodStep == STEP.WEEK)
                                return "This week";
                            else if (PeriodStep == STEP.MONTH)
                                return "This month";
                            else if (PeriodStep == STEP.YEAR)
                                return "This year";
                            else
                                return "";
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
        public static String GetQuarter(DateTime dt)
        {
            // Maps months 1 to 3 to 1, months 4 to 6 to 2, and so on. For month 8, (8 - 1) / 3 + 1
            // = 3, which gives Q3. DateTime months run only from 1 to 12, so the default case is
            // not reached.
            switch ((dt.Month - 1) / 3 + 1)
            {
                case (1):
                    return "Q1 " + dt.Year;
                case (2):
                    return "Q2 " + dt.Year;
                case (3):
                    return "Q3 " + dt.Year;
                case (4):
                    return "Q4 " + dt.Year;
                default:
                    return "";
            }
        }

        /// <summary>
        /// The end is the start moved by one step: a week shows the start and the start plus 7
        /// days, and a month shows the start and the same day of the next month. DAY shows a single
        /// date, QUARTER returns the quarter label, CUSTOM uses PeriodEnd, and an unlisted step
        /// shows the start twice.
        /// </summary>
        [XmlIgnore]
        public string Interval
        {
            get
            {
                string l_strName = "";
                DateTime _end = PeriodStart;
                switch (PeriodStep)
                {
                    case STEP.WEEK:
                        _end = PeriodStart.AddDays(7.0);
                        break;

                    case STEP.MONTH:
                        _end = PeriodStart.AddMonths(1);
                        break;

                    case STEP.YEAR:
                        _end = PeriodStart.AddYears(1);
                        break;
                    case STEP.QUARTER:
                        return GetQuarter(PeriodStart);
                    case STEP.CUSTOM:
                        _end = PeriodEnd;
                        break;
                    case STEP.DAY:
                        break;
                }
                if (this.PeriodStep == STEP.DAY)
                {
                    l_strName = PeriodStart.ToString("dd.MM.yyyy");
                }
                else
                {
                    l_strName = String.Format("{0:dd.MM.yyyy} - {1:dd.MM.yyyy}", this.PeriodStart, _end);
                }
                return l_strName;
            }
        }

        public PeriodRow()
        {
            this.IsChecked = false;
        }

        public PeriodRow(DateTime start, DateTime end)
        {
            this.PeriodStep = STEP.CUSTOM;
            this.PeriodStart = start;
            this.PeriodEnd = end;
            this.IsChecked = false;
        }

        /// <summary>
        /// Fractional day count. Only the two-date constructor or the setter assigns PeriodEnd;
        /// otherwise it is the DateTime default.
        /// </summary>
        public double PeriodDays
        {
            get
            {
                return (PeriodEnd - PeriodStart).TotalDays;
            }
        }

        public PeriodRow(STEP st,
            DateTime dt)
        {
            this.PeriodStep = st;
            this.PeriodStart = dt;
            this.IsChecked = false;
        }

        private int GetWeekNumber()
        {

            // Weeks start on Monday, and week 1 is the first week that has at least four days in
            // the new year, counted on the current culture's calendar.
            CultureInfo ci = CultureInfo.CurrentCulture;
            int weekNumber = ci.Calendar.GetWeekOfYear(
            PeriodStart,
            CalendarWeekRule.FirstFourDayWeek,
            DayOfWeek.Monday);
            return weekNumber;
        }

        /// <summary>
        /// The next finer step for a breakdown: a year splits into months, a month into weeks, a
        /// week or custom range into days, and a day into hours. QUARTER and any other step fall
        /// through to HOUR.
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

        /// <summary>
        /// When positive, GetTo ends a month period this many days after its start instead of at
        /// the calendar month end.
        /// </summary>
        public int OverrideDaysInMonth { get; set; }

        /// <summary>
        /// Returns the inclusive last day at midnight, computed from PeriodStart's date. A month
        /// that starts on the 1st ends via AddMonths(1).AddDays(-1) on the month's last day. With
        /// OverrideDaysInMonth 30, the full count is added, so the end falls 30 days after the
        /// start. CUSTOM returns PeriodEnd as stored, with its time included.
        /// </summary>
        public DateTime GetTo()
        {
            DateTime result = new DateTime(this.PeriodStart.Year, this.PeriodStart.Month, this.PeriodStart.Day);

            switch (this.PeriodStep)
            {
                case STEP.YEAR:
                    result = result.AddYears(1).AddDays(-1);
                    break;
                case STEP.MONTH:
                    if (OverrideDaysInMonth > 0)
                    {
                        result = result.AddDays(OverrideDaysInMonth);
                    }
                    else
                    {
                        result = result.AddMonths(1).AddDays(-1);
                    }

                    break;
                case STEP.WEEK:
                    result = result.AddDays(6);
                    break;
                case STEP.CUSTOM:
                    result = this.PeriodEnd;
                    break;
                case STEP.DAY:
                default:
                    // this works, because in GetFrom we automatically store 00:00 hours
                    result = result.AddDays(0);
                    break;

            }
            return result;
        }

        /// <summary>
        /// A custom range is reported as a daily step; every other step passes through unchanged.
        /// </summary>
        public STEP GetPeriodStep()
        {
            if (this.PeriodStep == STEP.CUSTOM)
            {
                return STEP.DAY;
            }
            else
                return this.PeriodStep;
        }


        /// <summary>
        /// Returns the start as a date at midnight. Dynamic rows first store a recomputed
        /// PeriodStart. A CUSTOM row returns PeriodStart with its time kept.
        /// </summary>
        public DateTime GetFrom()
        {
            DateTime result;
            if (IsDynamic)
            {
                if (PeriodStep == STEP.DAY)
                    PeriodStart = DateTime.Now.AddDays(0);
                else if (PeriodStep == STEP.WEEK)
                {
                    // DayOfWeek counts Sunday as 0, so mapping 0 to 7 and subtracting 1 gives the
                    // days since Monday. Wednesday (3) steps back 2 days; Sunday (0, then 7) steps
                    // back 6.
                    int l_nDayOfWeek = (int)DateTime.Now.DayOfWeek;
                    if (l_nDayOfWeek == 0)
                        l_nDayOfWeek = 7;
                    l_nDayOfWeek--;
                    PeriodStart = DateTime.Now.AddDays(-1 * l_nDayOfWeek);
                }
                else if (PeriodStep == STEP.MONTH)
                    PeriodStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                else if (PeriodStep == STEP.YEAR)
                    PeriodStart = new DateTime(DateTime.Now.Year, 1, 1);

                // Shifts back to the previous period; a DYNAMIC difference shifts nothing and
                // keeps the current period. The result stays in PeriodStart, which GetTo reads
                // later.
                if (DynamicDifference == STEP.DAY)
                    PeriodStart = PeriodStart.AddDays(-1);
                else if (DynamicDifference == STEP.WEEK)
                    PeriodStart = PeriodStart.AddDays(-7);
                else if (DynamicDifference == STEP.MONTH)
                    PeriodStart = PeriodStart.AddMonths(-1);
                else if (DynamicDifference == STEP.YEAR)
                    PeriodStart = PeriodStart.AddYears(-1);
            }
            // Truncating to the date drops the time of day that DateTime.Now left in PeriodStart
            // for dynamic day and week rows.
            result = new DateTime(this.PeriodStart.Year, this.PeriodStart.Month, this.PeriodStart.Day);

            if (this.PeriodStep == STEP.CUSTOM)
                return this.PeriodStart;
            else
                return result;
        }
    }
}
