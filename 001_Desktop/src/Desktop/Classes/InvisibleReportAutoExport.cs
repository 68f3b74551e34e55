/*
 * Collects the report's devices, loads each over a period counted from today, and sums their
 * values into one column per device, keyed by time. The table is then written as an xlsx workbook,
 * a PDF, both or neither. GetPeriod fixes the bounds first. AddDevices walks the groups
 * recursively, Add folds repeated times into one value, and the table's rows are the union of all
 * columns' times inside the period. The PDF path installs FontResolver process-wide before any
 * font is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Desktop.Classes
{
    /// <summary>
    /// Builds a saved report without showing it and exports it to files in the auto export folder:
    /// a table of the period's values, a row per step and a column per device (visitors for
    /// sensors and loyalty buttons, sums for cash registers).
    /// </summary>
    public static class InvisibleReportAutoExport
    {
        /// <summary>
        /// One device's output: its shown name and its summed values by row time.
        /// </summary>
        private class Column
        {
            public string Name;
            public Dictionary<DateTime, double> Values = new Dictionary<DateTime, double>();
        }

        public static void OpenSavedReport(SavedReport report)
        {
            DateTime from, to;
            // The bounds depend on the day of the run, so the same saved report covers a different
            // period each time it is exported.
            GetPeriod(report, DateTime.Today, out from, out to);
            bool hourly = report.step == STEP.HOUR;

            List<Column> columns = new List<Column>();
            // Loyalty buttons go into the sensor list, so they are loaded and shown exactly like
            // sensors.
            List<Sensor> sensors = report.Sensors.Concat(report.LoyaltyButtons).ToList();
            List<CashRegister> registers = new List<CashRegister>(report.CashRegisters);
            foreach (Group g in report.Groups)
                AddDevices(g, sensors, registers);

            // A device listed directly and through a group, or in several groups, yields one
            // column: only the first device of each serial is kept.
            foreach (Sensor s in sensors.GroupBy(s => s.m_Serial).Select(d => d.First())) {
                Column c = new Column { Name = string.IsNullOrEmpty(s.m_Name) ? s.m_Serial : s.m_Name };
                s.Load(from, to, report.step);
                foreach (Record r in s.m_RecList) {
                    // Hourly mode turns slot h of a record into its date plus h hours, e.g. slot
                    // 10 of a 25 Jan record goes to 25 Jan 10:00. Otherwise the loop condition
                    // fails at once and the day total is used.
                    for (int h = 0; hourly && h < r.m_Visits.Length; h++)
                        Add(c, r.m_Date.Date.AddHours(h), r.m_Visits[h]);
                    if (!hourly)
                        Add(c, r.m_Date.Date, r.m_Total);
                }
                columns.Add(c);
            }
            foreach (CashRegister cr in registers.GroupBy(r => r.m_Serial).Select(d => d.First())) {
                Column c = new Column { Name = string.IsNullOrEmpty(cr.m_Name) ? cr.m_Serial : cr.m_Name };
                cr.Load(from, to, report.step);
                foreach (CashRegisterRecord r in cr.m_RecList) {
                    // hrsSum has 24 slots, one per hour of the record's day.
                    for (int h = 0; hourly && h < r.hrsSum.Length; h++)
                        Add(c, r.When.Date.AddHours(h), r.hrsSum[h]);
                    if (!hourly)
                        Add(c, r.When.Date, r.Sum);
                }
                columns.Add(c);
            }

            // All() is true on an empty sequence, so a report with no devices or no values is also
            // skipped.
            if (report.dontExportEmpty && columns.All(c => c.Values.Values.All(v => v == 0)))
                return;

            Settings settings = Syrevex.CurrentSettings;
            // The upper bound is the day after `to`, so every hour of the last day is kept; e.g.
            // with to = 31 Jan, 31 Jan 23:00 stays in.
            List<DateTime> rows = columns.SelectMany(c => c.Values.Keys).Where(d => d >= from && d < to.AddDays(1)).Distinct().OrderBy(d => d).ToList();
            string dateFormat = string.IsNullOrEmpty(settings.dateExportFormat) ? "yyyy-MM-dd" : settings.dateExportFormat;
            Func<DateTime, string> dateText = d => d.ToString(dateFormat) + (hourly ? d.ToString(" HH:mm") : "");
            // numberFormat is used as a composite format string, so it needs a {0} placeholder,
            // e.g. "{0:N2}".
            Func<double, string> numberText = v => string.IsNullOrEmpty(settings.numberFormat) ? v.ToString() : string.Format(settings.numberFormat, v);
            string title = report.name;
            string period = dateText(from) + " - " + dateText(to);

            string dir = string.IsNullOrEmpty(settings.autoExportPath) ? Settings.GetLocalExportDir() : settings.autoExportPath;
            Directory.CreateDirectory(dir);
            // Characters not allowed in file names split the title, and the parts are joined with
            // "_", e.g. "Sales/Week" becomes "Sales_Week". The extension is added for each format.
            string file = Path.Combine(dir, string.Join("_", title.Split(Path.GetInvalidFileNameChars())));

            if (report.ExportToExcell) {
                using (XLWorkbook book = new XLWorkbook()) {
                    // Layout: title in row 1, period in row 2, headers in row 4, data from row 5.
                    // Dates sit in column 1 and device c in column c + 2.
                    IXLWorksheet sheet = book.Worksheets.Add("Report");
                    sheet.Cell(1, 1).Value = title;
                    sheet.Cell(2, 1).Value = period;
                    sheet.Cell(4, 1).Value = "Date";
                    for (int c = 0; c < columns.Count; c++) {
                        sheet.Cell(4, c + 2).Value = columns[c].Name;
                        for (int r = 0; r < rows.Count; r++) {
                            double v;
                            // A time that a column lacks leaves v at 0, so gaps show as zero.
                            columns[c].Values.TryGetValue(rows[r], out v);
                            // Without numberFormat the cell holds a number; with it, the cell
                            // holds formatted text.
                            if (string.IsNullOrEmpty(settings.numberFormat))
                                sheet.Cell(r + 5, c + 2).Value = v;
                            else
                                sheet.Cell(r + 5, c + 2).Value = numberText(v);
                        }
                    }
                    for (int r = 0; r < rows.Count; r++)
                        sheet.Cell(r + 5, 1).Value = dateText(rows[r]);
                    book.SaveAs(file + ".xlsx");
                }
            }

            if (report.ExportToPdf) {
                // The resolver is a process-wide PDFsharp setting. It is set only when none
                // exists, so an earlier resolver is kept.
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new FontResolver();
                PdfDocument doc = new PdfDocument();
                doc.Options.NoCompression = true;
                doc.Options.CompressContentStreams = false;
                doc.Info.Title = title;
                XFont bold = new XFont(FontResolver.Family, 14, XFontStyleEx.Bold);
                XFont font = new XFont(FontResolver.Family, 9, XFontStyleEx.Regular);
                // The header line comes first, then one line per row, every line with the same
                // number of cells.
                List<string[]> lines = new List<string[]> { new[] { "Date" }.Concat(columns.Select(c => c.Name)).ToArray() };
                foreach (DateTime d in rows)
                    lines.Add(new[] { dateText(d) }.Concat(columns.Select(c => { double v; c.Values.TryGetValue(d, out v); return numberText(v); })).ToArray());

                XGraphics gfx = null;
                double y = 0, width = 0, height = 0;
                for (int i = 0; i < lines.Count; i++) {
                    // A new page starts before the first line and whenever y comes within 40
                    // points of the bottom. Only the first page carries the title and period,
                    // which take 44 points.
                    if (gfx == null || y > height - 40) {
                        PdfPage page = doc.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        // Margins of 40 points on each side leave the page width minus 80 for the
                        // cells.
                        width = page.Width.Point - 80;
                        height = page.Height.Point;
                        y = 40;
                        if (i == 0) {
                            gfx.DrawString(title, bold, XBrushes.Black, 40, y);
                            gfx.DrawString(period, font, XBrushes.Black, 40, y + 18);
                            y += 44;
                        }
                    }
                    // The usable width is split evenly among the cells; e.g. 515 points across 5
                    // cells gives 103 each, with 4 points of gap kept at the right of each.
                    double cell = width / lines[i].Length;
                    for (int c = 0; c < lines[i].Length; c++)
                        gfx.DrawString(lines[i][c], font, XBrushes.Black, new XRect(40 + c * cell, y - 9, cell - 4, 12), c == 0 ? XStringFormats.TopLeft : XStringFormats.TopRight);
                    y += 14;
                }
                doc.Save(file + ".pdf");
            }
        }

        /// <summary>
        /// A missing time starts at 0, so values landing on the same time are added together.
        /// </summary>
        private static void Add(Column c, DateTime when, double value)
        {
            double v;
            c.Values.TryGetValue(when, out v);
            c.Values[when] = v + value;
        }

        /// <summary>
        /// Collects the group's devices and those of every subgroup below it, at any depth.
        /// </summary>
        private static void AddDevices(Group g, List<Sensor> sensors, List<CashRegister> registers)
        {
            sensors.AddRange(g.m_Sensors);
            sensors.AddRange(g.m_LoyaltyButtons);
            registers.AddRange(g.m_CashRegisters);
            foreach (Group sub in g.m_Groups)
                AddDevices(sub, sensors, registers);
        }

        /// <summary>
        /// The report's period counted back from the export day; NonSet and the periods with no
        /// fixed bounds keep the report's own dates.
        /// </summary>
        private static void GetPeriod(SavedReport report, DateTime today, out DateTime from, out DateTime to)
        {
            // DayOfWeek counts Sunday as 0, so (day + 6) % 7 gives the days since Monday: Sunday
            // gives 6, Monday gives 0.
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            DateTime month = new DateTime(today.Year, today.Month, 1);
            // The first month of the current quarter; e.g. for May, (5 - 1) / 3 * 3 + 1 = 4, which
            // is April.
            DateTime quarter = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
            switch (report.simpleCustomPeriod) {
                case SimpleCustomPeriods.Today:
                    from = to = today;
                    break;
                case SimpleCustomPeriods.LastDay:
                    from = to = today.AddDays(-1);
                    break;
                case SimpleCustomPeriods.CurrentWeek:
                    from = monday;
                    to = today;
                    break;
                case SimpleCustomPeriods.LastWeek:
                    from = monday.AddDays(-7);
                    to = monday.AddDays(-1);
                    break;
                case SimpleCustomPeriods.LastMonth:
                    // E.g. on 15 Mar this gives 1 Feb to the last day of February, whatever its
                    // length.
                    from = month.AddMonths(-1);
                    to = month.AddDays(-1);
                    break;
                case SimpleCustomPeriods.LastQuarter:
                    from = quarter.AddMonths(-3);
                    to = quarter.AddDays(-1);
                    break;
                case SimpleCustomPeriods.HalfYear:
                    // The six whole months before the current one; the current month is left out.
                    from = month.AddMonths(-6);
                    to = month.AddDays(-1);
                    break;
                case SimpleCustomPeriods.LastYear:
                    from = new DateTime(today.Year - 1, 1, 1);
                    to = new DateTime(today.Year - 1, 12, 31);
                    break;
                default:
                    // NonSet and any value without a case here use the report's stored dates,
                    // without their times.
                    from = report.periodFrom.Date;
                    to = report.periodTo.Date;
                    break;
            }
        }

        /// <summary>
        /// Gives PDFsharp the DejaVu Sans fonts (Debian's fonts-dejavu-core, or a copy in the
        /// Windows fonts folder) for every family it asks for.
        /// </summary>
        private class FontResolver : IFontResolver
        {
            public const string Family = "DejaVu Sans";

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                // Every family maps to a DejaVu face. Italic is ignored, and bold picks the bold
                // file.
                return new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                // Tries the Linux DejaVu folder first, then the Windows fonts folder. The first
                // file found is used; when neither holds it, the PDF export throws.
                foreach (string dir in new[] { "/usr/share/fonts/truetype/dejavu", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }) {
                    string path = Path.Combine(dir, faceName + ".ttf");
                    if (File.Exists(path))
                        return File.ReadAllBytes(path);
                }
                throw new FileNotFoundException("Font not found: " + faceName + ".ttf");
            }
        }
    }
}
