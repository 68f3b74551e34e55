/*
 * Exports a saved report the way the services do and reads the files back. The constructor gives a
 * fresh working directory, points the export path at an empty folder and saves last week's data
 * for two sensors. Each test builds a daily report over both sensors with a chosen period, then
 * checks the workbook or PDF written under the report's name.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Desktop.Classes;
using Xunit;
using Record = Desktop.Classes.Record;

/// <summary>
/// Saved reports exported as the services do it, from the settings they load.
/// </summary>
public class ReportExportTests
{
    private readonly string exportDir = TestUtil.NewDir();
    private readonly DateTime lastMonday;

    public ReportExportTests()
    {
        TestUtil.FreshWorkDir();
        Syrevex.LoadSettings();
        Syrevex.CurrentSettings.autoExportPath = exportDir;
        // With accumulation off, the daily values read back equal the saved counts, 10 to 16 for
        // Door.
        Sensor.AccumulateValues = false;
        DateTime today = DateTime.Today;
        // DayOfWeek counts Sunday as 0, so (day + 6) % 7 is the number of days since Monday, and 7
        // more reaches the previous week's Monday. On a Wednesday, for example, (3 + 6) % 7 = 2,
        // so 9 days back.
        lastMonday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7);
        // Door counts 10 + day and Gate 20 + day on each day of last week.
        Save(1111111, 10);
        Save(2222222, 20);
    }

    private void Save(int serial, int baseVisits)
    {
        Sensor s = new Sensor(serial.ToString(), "", "", null);
        for (int d = 0; d < 7; d++)
            s.AddRec(new Record(TestUtil.Packet(serial, lastMonday.AddDays(d), TestUtil.Hours(12, baseVisits + d)), 24));
        s.Save();
    }

    private static SavedReport Report(SimpleCustomPeriods period)
    {
        SavedReport r = new SavedReport { name = "Weekly", step = STEP.DAY, simpleCustomPeriod = period, AutoExport = true };
        r.Sensors.Add(new Sensor("1111111", "Door", "", null) { m_Bidirectional = false });
        r.Sensors.Add(new Sensor("2222222", "Gate", "", null) { m_Bidirectional = false });
        return r;
    }

    [Fact]
    public void LastWeekReportWritesTheDailyTotalsToAWorkbook()
    {
        SavedReport report = Report(SimpleCustomPeriods.LastWeek);
        report.ExportToExcell = true;
        InvisibleReportAutoExport.OpenSavedReport(report);
        using (XLWorkbook book = new XLWorkbook(Path.Combine(exportDir, "Weekly.xlsx")))
        {
            IXLWorksheet sheet = book.Worksheet(1);
            // The title is in A1 and the headers in row 4. Days fill rows 5 to 11, and row 12
            // stays empty. Gate's last day is 20 + 6 = 26.
            Assert.Equal("Weekly", sheet.Cell(1, 1).GetString());
            Assert.Equal(new[] { "Date", "Door", "Gate" }, Enumerable.Range(1, 3).Select(c => sheet.Cell(4, c).GetString()));
            Assert.Equal(lastMonday.ToString("yyyy-MM-dd"), sheet.Cell(5, 1).GetString());
            Assert.Equal(Enumerable.Range(10, 7).Select(v => (double)v), Enumerable.Range(5, 7).Select(r => sheet.Cell(r, 2).GetDouble()));
            Assert.Equal(26.0, sheet.Cell(11, 3).GetDouble());
            Assert.True(sheet.Cell(12, 1).IsEmpty());
        }
        // Only the format that was asked for is written.
        Assert.False(File.Exists(Path.Combine(exportDir, "Weekly.pdf")));
    }

    [Fact]
    public void PdfHoldsNameAndValuesInTheSettingsFormats()
    {
        // The settings formats drive the PDF text. PDF text strings sit in parentheses, so Door's
        // last day, 10 + 6, appears as (16 v).
        Syrevex.CurrentSettings.dateExportFormat = "dd.MM.yyyy";
        Syrevex.CurrentSettings.numberFormat = "{0:0} v";
        SavedReport report = Report(SimpleCustomPeriods.LastWeek);
        report.ExportToPdf = true;
        InvisibleReportAutoExport.OpenSavedReport(report);
        string pdf = File.ReadAllText(Path.Combine(exportDir, "Weekly.pdf"));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("(Weekly)", pdf);
        Assert.Contains("(" + lastMonday.ToString("dd.MM.yyyy") + ")", pdf);
        Assert.Contains("(16 v)", pdf);
        Assert.Contains("(26 v)", pdf);
    }

    [Fact]
    public void EmptyPeriodWritesNothingWhenAsked()
    {
        SavedReport report = Report(SimpleCustomPeriods.Today);
        // There is no data for today: with dontExportEmpty set nothing is written, and with it
        // cleared both files are written anyway.
        report.ExportToExcell = report.ExportToPdf = report.dontExportEmpty = true;
        InvisibleReportAutoExport.OpenSavedReport(report);
        Assert.Empty(Directory.GetFiles(exportDir));
        report.dontExportEmpty = false;
        InvisibleReportAutoExport.OpenSavedReport(report);
        Assert.Equal(2, Directory.GetFiles(exportDir).Length);
    }

    [Fact]
    public void NonSetReportUsesItsOwnDates()
    {
        SavedReport report = Report(SimpleCustomPeriods.NonSet);
        // NonSet uses the report's own two days, the second and third after Monday, so Door shows
        // 12 and 13 and row 7 stays empty.
        report.periodFrom = lastMonday.AddDays(2);
        report.periodTo = lastMonday.AddDays(3);
        report.ExportToExcell = true;
        InvisibleReportAutoExport.OpenSavedReport(report);
        using (XLWorkbook book = new XLWorkbook(Path.Combine(exportDir, "Weekly.xlsx")))
        {
            IXLWorksheet sheet = book.Worksheet(1);
            Assert.Equal(new[] { 12.0, 13.0 }, new[] { sheet.Cell(5, 2).GetDouble(), sheet.Cell(6, 2).GetDouble() });
            Assert.True(sheet.Cell(7, 1).IsEmpty());
        }
    }
}
