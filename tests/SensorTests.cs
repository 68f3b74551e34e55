/*
 * Checks counter data against temporary directories. It covers decoding the byte packets built by
 * TestUtil.Packet, and saving days to the serial-named .sdb file and reading them back by hour,
 * day, week, month, quarter and year. It also covers staff correction, merging another file and
 * the battery state. SaveDays writes through one sensor and a fresh sensor then reads the file, so
 * every check goes through disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Desktop.Classes;
using Xunit;
using Record = Desktop.Classes.Record;

public class SensorTests
{
    private const int Serial = 1234567;

    private static Sensor NewSensor(string dir)
    {
        // These fields are static and shared by every Sensor, so they are reset before each
        // construction and earlier tests leave no values behind.
        Sensor.workingDir = dir;
        Sensor.StartOfDay = 0;
        Sensor.AccumulateValues = false;
        return new Sensor(Serial.ToString(), "Door", "", null) { m_Bidirectional = false };
    }

    private static void SaveDays(Sensor s, DateTime first, int days)
    {
        for (int i = 0; i < days; i++)
            s.AddRec(new Record(TestUtil.Packet(Serial, first.AddDays(i), TestUtil.Hours(10, i + 1), i < days - 1), 24));
        s.Save();
    }

    [Fact]
    public void RecordIsDecodedFromDevicePacket()
    {
        int[] hours = TestUtil.Hours(10, 300);
        // Hour 11 gets 7 beside the 300 at hour 10, so a total of 307 proves that all hours are
        // summed.
        hours[11] = 7;
        Record r = new Record(TestUtil.Packet(Serial, new DateTime(2026, 12, 1), hours, false), 24);
        Assert.True(r.isValid);
        Assert.Equal("1234567", r.Serial);
        Assert.Equal(new DateTime(2026, 12, 1), r.m_Date);
        Assert.Equal(new DateTime(2026, 12, 1, 18, 45, 30), r.m_LastEntry);
        Assert.Equal(300, r.m_Visits[10]);
        Assert.Equal(307, r.m_Total);
        // The visits string is expected to hold five zero-padded digits per hour, so hour 10
        // starts at 10 × 5 = 50.
        Assert.Equal("00300", r.m_VisitsStr.Substring(50, 5));
        Assert.False(r.batteryOk);
        // A divisor divides the hours and the total, as it does for stored records.
        Record half = new Record(TestUtil.Packet(Serial, new DateTime(2026, 12, 1), hours), 2, 24);
        Assert.Equal(150, half.m_Visits[10]);
        Assert.Equal(153, half.m_Total);
        // Serials from 20000000 to 30000000 are not counters.
        Assert.False(new Record(TestUtil.Packet(25000000, new DateTime(2026, 12, 1), hours), 24).isValid);
    }

    [Fact]
    public void SavedRecordsLoadByHourDayWeekAndMonth()
    {
        // Monday 30 Nov to Monday 7 Dec 2026, 1 to 8 visits at 10:00.
        string dir = TestUtil.NewDir();
        SaveDays(NewSensor(dir), new DateTime(2026, 11, 30), 8);
        Sensor s = NewSensor(dir);

        s.Load(new DateTime(2026, 12, 1), new DateTime(2026, 12, 1), STEP.HOUR);
        Assert.Equal(2, s.m_RecList[0].m_Visits[10]);

        s.Load(new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), STEP.DAY);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, s.m_RecList.Select(r => r.m_Total));

        s.Load(new DateTime(2026, 11, 30), new DateTime(2026, 12, 13), STEP.WEEK);
        // Mon 30 Nov to Sun 6 Dec gives 1 + … + 7 = 28, and the row from Mon 7 Dec gives 8.
        Assert.Equal(new[] { 28, 8 }, s.m_RecList.Select(r => r.m_Total));
        Assert.Equal(new DateTime(2026, 12, 7), s.m_RecList[1].m_Date);

        s.Load(new DateTime(2026, 11, 1), new DateTime(2026, 12, 31), STEP.MONTH);
        // 30 Nov is November's only day with data (1), and December holds 2 + … + 8 = 35 in a row
        // dated the 1st.
        Assert.Equal(new[] { 1, 35 }, s.m_RecList.Select(r => r.m_Total));
        Assert.Equal(new DateTime(2026, 12, 1), s.m_RecList[1].m_Date);

        // After a first part week, a last full week is one row.
        s.Load(new DateTime(2026, 11, 25), new DateTime(2026, 12, 6), STEP.WEEK);
        // 25 Nov is a Wednesday, so the first row covers 25 to 29 Nov with no data and the second
        // is the full week from 30 Nov.
        Assert.Equal(new[] { 0, 28 }, s.m_RecList.Select(r => r.m_Total));

        // After a first part quarter, the next one starts on its first day.
        s.Load(new DateTime(2026, 9, 15), new DateTime(2026, 12, 31), STEP.QUARTER);
        // 15 to 30 Sep holds nothing, and the quarter from 1 Oct holds 1 + 35 = 36.
        Assert.Equal(new[] { 0, 36 }, s.m_RecList.Select(r => r.m_Total));

        // The day a year ends on is not loaded again by the next year.
        s.Load(new DateTime(2025, 12, 1), new DateTime(2026, 12, 31), STEP.YEAR);
        // Totals 1 and 35 show that the first row runs through 30 Nov 2026 and the second starts
        // on 1 Dec 2026, so the boundary day counts once.
        Assert.Equal(new[] { 1, 35 }, s.m_RecList.Select(r => r.m_Total));
    }

    [Fact]
    public async Task StaffCorrectionEndsWhenTheTotalPassesZero()
    {
        Record positive = new Record(new DateTime(2026, 12, 1), new[] { 1, 1, -1 });
        Record zero = new Record(new DateTime(2026, 12, 1), new[] { 1, -1 });
        Task correct = Task.Run(() => { Sensor.DoCorrection(5, positive); Sensor.DoCorrection(5, zero); });
        // The correction is raced against a five second delay, so a correction that never ends
        // fails the test instead of hanging it.
        Assert.Same(correct, await Task.WhenAny(correct, Task.Delay(5000)));
        Assert.Equal(new[] { 0, 0, -1 }, positive.m_Visits);
        Assert.Equal(new[] { 1, 0 }, zero.m_Visits);
    }

    [Fact]
    public void LoadAllUpdateAndBatteryReadTheFile()
    {
        string dir = TestUtil.NewDir();
        SaveDays(NewSensor(dir), new DateTime(2026, 12, 1), 3);
        Sensor s = NewSensor(dir);
        s.LoadAll();
        Assert.Equal(3, s.m_RecList.Count);
        s.Update();
        Assert.Equal(new DateTime(2026, 12, 3), s.m_LastRec);
        Assert.Equal(3u, s.m_Records);
        s.GetBattaryStatus(Path.Combine(dir, Serial + ".sdb"));
        // This is false because SaveDays cleared the battery flag on the last record in the file.
        Assert.False(s.batteryOk);
    }

    [Fact]
    public void MergeAddsTheRecordsOfAnotherFile()
    {
        string other = TestUtil.NewDir();
        SaveDays(NewSensor(other), new DateTime(2026, 12, 2), 2);
        string dir = TestUtil.NewDir();
        SaveDays(NewSensor(dir), new DateTime(2026, 12, 1), 2);
        Sensor s = NewSensor(dir);
        s.Merge(Path.Combine(other, Serial + ".sdb"));
        s.LoadAll();
        // A day both files hold takes the merged file's row.
        Assert.Equal(new[] { 1, 2, 3 }, s.m_RecList.Select(r => r.m_Date.Day));
        // Dec 2 holds 1, the merged file's first day, not the 2 that this directory saved for it.
        Assert.Equal(new[] { 1, 1, 2 }, s.m_RecList.Select(r => r.m_Total));
    }

    [Fact]
    public void BatteryIconIsABitmap()
    {
        Assert.IsType<System.Drawing.Bitmap>(new Sensor { batteryOk = false }.BatteryIcon);
    }
}
