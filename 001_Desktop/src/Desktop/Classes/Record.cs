/*
 * Holds one day of per-hour visit counts for a single device, along with the first and last entry
 * times, a total and a text form made of five-digit fields. Counts come from such a text, an
 * existing int array, or a binary buffer read at fixed offsets. The text and buffer forms divide
 * each hour and the total by div_by using integer division. The + operator merges two records hour
 * by hour, and Accumulate and DivisionByTwo reshape the counts in place.
 */
using System;
using System.Linq;

namespace Desktop.Classes
{
    public class Record
    {
        private string m_Serial;

        public DateTime m_FirstEntry;
        public DateTime m_LastEntry;
        public int[] m_Visits;
        public int m_Total;

        public string m_VisitsStr;
        public byte[] m_VisitsByte;

        public DateTime m_Date;
        public string m_DateStr;

        public bool isValid;
        public bool batteryOk;
        public bool isOnline;

        public Sensor ownerSensor;


        /// <summary>
        /// Keeps the earliest first entry, the latest last entry and the summed totals, and adds
        /// the hours over the length of r1's array, so r2 needs at least that many hours. The date
        /// comes from r2 and positiveHours from r1.
        /// </summary>
        public static Record operator +(Record r1, Record r2)
        {
            Record result = new Record();
            result.positiveHours = r1.positiveHours;
            if (r1.m_FirstEntry < r2.m_FirstEntry)
                result.m_FirstEntry = r1.m_FirstEntry;
            else
                result.m_FirstEntry = r2.m_FirstEntry;
            if (r1.m_LastEntry > r2.m_LastEntry)
                result.m_LastEntry = r1.m_LastEntry;
            else
                result.m_LastEntry = r2.m_LastEntry;
            result.m_Total = r1.m_Total + r2.m_Total;
            for (int i = 0; i < r1.m_Visits.Length; i++)
                result.m_Visits[i] = r1.m_Visits[i] + r2.m_Visits[i];
            result.m_Date = r2.m_Date;

            return result;
        }
        /// <summary>
        /// Turns hourly counts into running totals in place: [3, 0, 5] becomes [3, 3, 8] and
        /// m_Total becomes 8.
        /// </summary>
        public void Accumulate()
        {
            int l_nSum = 0;
            for (int i = 0; i < m_Visits.Length; i++)
            {
                l_nSum = l_nSum + m_Visits[i];
                m_Visits[i] = l_nSum;
            }
            m_Total = l_nSum;
        }
        /// <summary>
        /// Integer halving, so odd counts round down (7 becomes 3); m_Total is left unchanged.
        /// </summary>
        public void DivisionByTwo()
        {
            for (int i = 0; i < m_Visits.Length; i++)
                m_Visits[i] = m_Visits[i] / 2;
        }

        public int positiveHours = 0;
        /// <summary>
        /// Each hour reads the five characters at i * 5, so with div_by 2 the field "00012" gives
        /// 6. A field that is missing, short or not a number becomes 0 and does not fail the
        /// record.
        /// </summary>
        public Record(DateTime dt, DateTime fe, DateTime le, string visits, int total, int div_by, int HRS)
        {
            m_Visits = new int[HRS];

            m_Date = dt;
            m_VisitsStr = visits;
            m_FirstEntry = fe;
            m_LastEntry = le;
            m_Total = total / div_by;



            int i = 0;
            while (i < HRS)
            {
                try
                {
                    m_Visits[i] = Int32.Parse(visits.Substring(i * 5, 5)) / div_by;
                }
                catch
                {
                    m_Visits[i] = 0;
                }
                ++i;
            }

            isValid = true;
        }


        /// <summary>
        /// Stores the caller's array itself, so in-place changes such as Accumulate also show in
        /// that array.
        /// </summary>
        public Record(DateTime dt, int[] visits)
        {
            m_Visits = visits;

            m_Date = dt;
            m_VisitsStr = String.Empty;
            m_FirstEntry = DateTime.MinValue;
            m_LastEntry = DateTime.MinValue;
            m_Total = visits.Sum();             


            isValid = true;
        }


        public Record()
        {
            m_Visits = new int[24];
            m_VisitsStr = "000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000";
            isValid = true;

        }

        public Record(int count)
        {
            m_Visits = new int[count];
            m_VisitsStr = new string('0', count);

            isValid = true;
        }

        public Record(byte[] buf, int HRS)
            : this(buf, 1, HRS)
        {
        }

        public Record(byte[] buf, int div_by, int HRS)
            : this(buf, div_by, false, HRS)
        {
        }

        /// <summary>
        /// The serial comes from bytes 2 to 5, little-endian. Bytes 6, 7 and 8 hold the day, the
        /// month and the year after 2000. The hours start at byte 9 with two bytes each, so 24
        /// hours fill bytes 9 to 56. The entry times are in bytes 57 to 62 and the battery flag in
        /// byte 63. A bad serial or date only clears isValid, and parsing goes on.
        /// </summary>
        public Record(byte[] buf, int div_by, bool isError, int HRS)
        {
            isValid = true;
            m_Visits = new int[HRS];


            int i = 0;
            int start = 9;
            int year = 2000;

            int serialNum = buf[2] + (buf[3] << 8) + (buf[4] << 16) + (buf[5] << 24);
            bool isSerialNumOk = Sensor.isSerialValid(serialNum);

            if (!isSerialNumOk)
                isValid = false;

            m_Serial = serialNum.ToString();

            year += buf[8];

            try
            {
                m_Date = new DateTime(year, buf[7], buf[6]);

                // Zeroing the time bytes makes both entries midnight of the record date; the write
                // goes into the caller's buffer.
                if (isError)
                {
                    buf[57] = 0;
                    buf[58] = 0;
                    buf[59] = 0;
                    buf[60] = 0;
                    buf[61] = 0;
                    buf[62] = 0;
                }
                m_FirstEntry = new DateTime(year, buf[7], buf[6], buf[57], buf[58], buf[59]);
                m_LastEntry = new DateTime(year, buf[7], buf[6], buf[60], buf[61], buf[62]);
            }
            catch (Exception)
            {
                isValid = false;
            }

            batteryOk = (buf[63] == 0) ? false : true;

            m_VisitsStr = "";
            while (i < HRS)
            {
                // Each hour is a little-endian 16-bit count, from 0 to 65535, also appended as a
                // five-digit field. As in the string constructor, the field keeps the count as
                // read, while the hour and the total are divided by div_by.
                m_Visits[i] = buf[start] + (buf[start + 1] << 8);
                m_Total = m_Total + m_Visits[i];
                m_VisitsStr = m_VisitsStr + String.Format("{0:00000}", m_Visits[i]);
                m_Visits[i] = m_Visits[i] / div_by;
                start = start + 2;
                ++i;
            }
            m_Total = m_Total / div_by;

        }

        /// <summary>
        /// Only the byte-buffer constructor sets this; records built any other way return null.
        /// </summary>
        public String Serial
        {
            get
            {
                if (m_Serial != null)
                    return m_Serial;
                else
                    return null;
            }
        }

    }
}
