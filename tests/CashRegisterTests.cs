/*
 * Exercises CashRegister on SQLite files in fresh directories. Till points the static
 * Sensor.workingDir at a directory and queues rows in memory. SaveOnce writes them, and LoadAll or
 * Load reads them back, with Load folding them by a step. The tests cover rows that share a time,
 * folding by hour, day, week, month and year, an older column name, a missing table, counters,
 * deletion, and building a record from POS packets.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Desktop.Classes;
using Shared;
using Xunit;

public class CashRegisterTests
{
    private static readonly DateTime Day = new DateTime(2026, 12, 1);

    private static CashRegister Till(string dir, params CashRegisterRecord[] rows)
    {
        // This field is static, so each Till call redirects the file work of the registers that
        // follow.
        Sensor.workingDir = dir;
        CashRegister cr = new CashRegister("CR1", "Till", "", null);
        foreach (CashRegisterRecord r in rows)
            cr.AddRec(r);
        return cr;
    }

    private static CashRegisterRecord Row(DateTime when, int articles, double sum)
    {
        // Each row carries 1 in its last argument, which the merge test counts as one receipt.
        return new CashRegisterRecord("CR1", when, articles, sum, 1);
    }

    [Fact]
    public void SaveOnceMergesRowsOfOneTimeButNotForDgl()
    {
        string dir = TestUtil.NewDir();
        // The two 10:00 rows (sums 5 and 7, articles 2 and 3) become one stored row: sum 12,
        // articles 5, receipts 1 + 1 = 2. With the 11:00 row that makes 2 records.
        CashRegister cr = Till(dir, Row(Day.AddHours(10), 2, 5), Row(Day.AddHours(10), 3, 7), Row(Day.AddHours(11), 1, 4.5));
        cr.SaveOnce(new CashRegisterImportFormat());
        Assert.Equal(2u, cr.m_Records);
        cr.LoadAll();
        Assert.Equal(new[] { 12.0, 4.5 }, cr.m_RecList.Select(r => r.Sum));
        Assert.Equal(new[] { 5, 1 }, cr.m_RecList.Select(r => r.Articles));
        Assert.Equal(2, cr.m_RecList[0].Checks);

        // The DGL format stores each row as it comes, so a later row of the same time replaces
        // the earlier one.
        cr = Till(TestUtil.NewDir(), Row(Day.AddHours(10), 2, 5), Row(Day.AddHours(10), 3, 7));
        cr.SaveOnce(new CashRegisterImportFormat { FormatName = "DGL format" });
        cr.LoadAll();
        Assert.Equal(new[] { 7.0 }, cr.m_RecList.Select(r => r.Sum));
    }

    [Fact]
    public void LoadFoldsRowsByStepAndFillsHourBuckets()
    {
        string dir = TestUtil.NewDir();
        Till(dir, Row(Day.AddHours(10), 2, 5), Row(Day.AddHours(10.5), 3, 7), Row(Day.AddDays(1).AddHours(12), 1, 3))
            .SaveOnce(new CashRegisterImportFormat());
        CashRegister cr = Till(dir);

        // With the hour step over one day, the 10:00 and 10:30 rows share bucket 10: sum 5 + 7 =
        // 12, articles 2 + 3 = 5, two receipts. The next day's row lies outside the range.
        cr.Load(Day, Day, STEP.HOUR);
        Assert.Equal(12.0, cr.m_RecList[0].hrsSum[10]);
        Assert.Equal(5, cr.m_RecList[0].hrsArt[10]);
        Assert.Equal(2, cr.m_RecList[0].hrsAmt[10]);
        Assert.Equal(2, cr.m_RecList[0].Amount);

        cr.Load(Day, Day.AddDays(1), STEP.DAY);
        Assert.Equal(new[] { 12.0, 3.0 }, cr.m_RecList.Select(r => r.Sum));

        // The week range folds all three rows into one row, 12 + 3 = 15, dated at the start of the
        // range. The month range gives the same 15, and its Amount of 3 counts the rows folded.
        cr.Load(new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), STEP.WEEK);
        Assert.Equal(15.0, cr.m_RecList.Single().Sum);
        Assert.Equal(new DateTime(2026, 11, 30), cr.m_RecList[0].When.Date);

        cr.Load(Day, new DateTime(2026, 12, 31), STEP.MONTH);
        Assert.Equal(15.0, cr.m_RecList.Single().Sum);
        Assert.Equal(3, cr.m_RecList[0].Amount);

        // The day a year ends on is not loaded again by the next year.
        cr.Load(new DateTime(2025, 12, 1), new DateTime(2026, 12, 31), STEP.YEAR);
        Assert.Equal(15.0, cr.m_RecList.Sum(r => r.Sum));
    }

    [Fact]
    public void OldAndEmptyFilesNeitherLoseNorRepeatRows()
    {
        // A file whose receipts column is named "Checks" still takes the rows.
        string dir = TestUtil.NewDir();
        // The table exists before SaveOnce runs, so the row must be written into this schema and
        // read back from it.
        using (SQLiteConnection c = new SQLiteConnection("Data Source=" + Path.Combine(dir, "CR1.cdb")))
        {
            c.Open();
            new SQLiteCommand("CREATE TABLE [records] ([date] DATE PRIMARY KEY, [time] TIMESTAMP, [hours] INTEGER, [items] INTEGER, [sum] REAL, [Checks] INTEGER default 0)", c).ExecuteNonQuery();
        }
        Till(dir, Row(Day.AddHours(10), 2, 5)).SaveOnce(new CashRegisterImportFormat());
        CashRegister cr = Till(dir);
        cr.LoadAll();
        Assert.Equal(new[] { 5.0 }, cr.m_RecList.Select(r => r.Sum));

        // A file without the table counts none of the rows held in memory.
        cr = Till(TestUtil.NewDir(), Row(Day.AddHours(10), 2, 5));
        cr.Load(Day, Day.AddDays(2), STEP.DAY);
        Assert.Equal(0.0, cr.m_RecList.Sum(r => r.Sum));
    }

    [Fact]
    public void UpdateOnceAndDeleteRecordWorkOnTheFile()
    {
        string dir = TestUtil.NewDir();
        Till(dir, Row(Day.AddHours(10), 2, 12.5), Row(Day.AddHours(11), 1, 3)).SaveOnce(new CashRegisterImportFormat());
        CashRegister cr = Till(dir);
        // A register with nothing in memory takes its counters from the saved file: 2 records, the
        // latest at 11:00.
        cr.UpdateOnce();
        Assert.Equal(2u, cr.m_Records);
        Assert.Equal(Day.AddHours(11), cr.m_LastRec);

        cr.LoadAll();
        Assert.Equal(3.0, cr.GetLastRecord().Sum);
        // Index 0 removes the 12.5 row written first, leaving only the 11:00 row with sum 3.
        cr.DeleteRecord(0);
        cr.LoadAll();
        Assert.Equal(new[] { 3.0 }, cr.m_RecList.Select(r => r.Sum));
    }

    [Fact]
    public void PosPacketsBuildOneRecord()
    {
        // Packets go through a static parser into one shared record. A 10 packet brings the serial
        // in its seventh field, a 21 packet the time, and a 22 packet the articles, sum and
        // receipts.
        CashRegister.ParsePos(new[] { "10", "", "", "", "", "", "POS7" });
        CashRegister.ParsePos(new[] { "21", "01.12.2026 10:00:00", "", "0" });
        CashRegister.ParsePos(new[] { "22", "0", "9", "99.99", "9" });
        // With the flag fields of the 21 and 22 packets at 0, nothing is taken: the record keeps
        // its minimum time and a zero sum.
        Assert.Equal(DateTime.MinValue, CashRegister.GetParsedRecord().When);
        Assert.Equal(0.0, CashRegister.GetParsedRecord().Sum);

        // The same packets with those flags at 1 fill the record, keeping the serial from the
        // earlier 10 packet.
        CashRegister.ParsePos(new[] { "21", "01.12.2026 10:00:00", "", "1" });
        CashRegister.ParsePos(new[] { "22", "1", "3", "12.50", "2" });
        CashRegisterRecord r = CashRegister.GetParsedRecord();
        Assert.Equal("POS7", r.Serial);
        Assert.Equal(Day.AddHours(10), r.When);
        Assert.Equal(3, r.Articles);
        Assert.Equal(12.5, r.Sum);
        Assert.Equal(2, r.Checks);
    }
}
