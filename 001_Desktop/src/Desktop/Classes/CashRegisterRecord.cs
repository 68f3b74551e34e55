using System;
using System.Globalization;

namespace Desktop.Classes
{
    /// <summary>
    /// One cash register row: the time of the sales, their sum, articles and receipts. Load fills
    /// the hourly arrays (one slot an hour of the day) and Amount, the number of rows folded in.
    /// </summary>
    public class CashRegisterRecord
    {
        public string Serial;
        public DateTime When { get; set; }
        public double Sum { get; set; }
        public int Hours { get; set; }
        public int Articles { get; set; }
        public int Checks { get; set; }
        public int Amount { get; set; }

        public double[] hrsSum = new double[24];
        public int[] hrsArt = new int[24];
        public int[] hrsAmt = new int[24];
        public int[] hrsChk = new int[24];

        /// <summary>
        /// The date and time the row is stored under, as the date column holds it.
        /// </summary>
        public DateTime WhenFull
        {
            get { return When; }
        }

        public CashRegisterRecord()
        {
        }

        public CashRegisterRecord(string serial, DateTime when, int articles, double sum, int checks)
        {
            Serial = serial;
            When = when;
            Hours = when.Hour;
            Articles = articles;
            Sum = sum;
            Checks = checks;
        }

        /// <summary>
        /// Starts a record from a POS "10" packet, which names the register.
        /// </summary>
        public CashRegisterRecord(string serial)
        {
            Serial = serial;
        }

        /// <summary>
        /// Date of a POS "21" packet, such as "25.01.2009 10:00:00" or "2009-01-25 10:00:00".
        /// </summary>
        public void SetDate(string date)
        {
            When = DateTime.ParseExact(date.Trim(), new[] { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None);
            Hours = When.Hour;
        }

        /// <summary>
        /// Values of a POS "22" packet: field 2 is the articles, 3 the sum (with a dot) and 4 the
        /// receipts.
        /// </summary>
        public void SetPOSValues(string[] parts)
        {
            Articles = int.Parse(parts[2], CultureInfo.InvariantCulture);
            Sum = double.Parse(parts[3], CultureInfo.InvariantCulture);
            Checks = int.Parse(parts[4], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds sums, articles and receipts; the date is the first one that is set.
        /// </summary>
        public static CashRegisterRecord operator +(CashRegisterRecord r1, CashRegisterRecord r2)
        {
            CashRegisterRecord result = new CashRegisterRecord();
            result.Serial = r1.Serial ?? r2.Serial;
            result.When = r1.When.Year > 1 ? r1.When : r2.When;
            result.Hours = r1.When.Year > 1 ? r1.Hours : r2.Hours;
            result.Sum = r1.Sum + r2.Sum;
            result.Articles = r1.Articles + r2.Articles;
            result.Checks = r1.Checks + r2.Checks;
            return result;
        }
    }
}
