/*
 * Checks model pieces that need no data files: the import format preview, the lookup tables
 * between shown labels and format strings, fixed, custom and dynamic period rows, deep cloning of
 * a group tree, and searching and unchecking a device tree. The fixed period test sets the
 * invariant culture so month names are stable. The dynamic tests derive their expected bounds from
 * today, so they hold on any day they run.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Desktop.Classes;
using Shared;
using Xunit;

public class ModelTests
{
    [Fact]
    public void ImportFormatPreviewFollowsColumnsAndNamedFormats()
    {
        // Name is false, so its column drops out. The other three keep the dictionary order and
        // are joined by the semicolon, with the date and time formats applied to the sample
        // values.
        XmlSerializableDictionary<string, bool> cols = new XmlSerializableDictionary<string, bool> { { "Name", false }, { "Date", true }, { "Time", true }, { "CheckValue", true } };
        string[] lines = new CashRegisterImportFormat("Mine", ";", cols, "dd.MM.yyyy", "HH:mm:ss", "csv").TypePreview.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal(new[] { "20.12.2015;12:30:45;111.11", "21.12.2015;16:30:45;456.50", "22.12.2015;10:25:30;5673.00", "23.12.2015;15:40:05;1754.75" }, lines);

        // A named format gives its own fixed preview; Selrevik begins with its sample line, and
        // Empty gives an empty string.
        Assert.StartsWith("01,MAG-0001,25/02/2016", new CashRegisterImportFormat { FormatName = "Selrevik format" }.CalculatePreview());
        Assert.Equal("", new CashRegisterImportFormat { FormatName = "Empty" }.CalculatePreview());
    }

    [Fact]
    public void LookupTablesMapLabelsToFormats()
    {
        // Each table maps a shown label to a format string; GetKeyByValue goes the other way and
        // gives null for a value no label has.
        Assert.Equal("dd.MM.yyyy", CashRegistersImportFormatSettingsDictionary.DateTypes["20.12.2015"]);
        Assert.Equal("2015-12-20", CashRegistersImportFormatSettingsDictionary.DateTypes.GetKeyByValue("yyyy-MM-dd"));
        Assert.Null(CashRegistersImportFormatSettingsDictionary.DateTypes.GetKeyByValue("yyyy"));
        Assert.Equal("08:15:40 AM", CashRegistersImportFormatSettingsDictionary.TimeTypes.GetKeyByValue("hh:mm:ss tt"));
        Assert.Equal("xlsx", CashRegistersImportFormatSettingsDictionary.FileExtensions["XLSX"]);
        Assert.Equal(";", CashRegistersImportFormatSettingsDictionary.DelimetrTypes["Semicolomn(;)"]);
        Assert.Equal("Pipe(|)", CashRegistersImportFormatSettingsDictionary.DelimetrTypes.GetKeys().Last());
        NumberTypes numbers = new NumberTypes();
        // Under the invariant culture, the comma before the point divides by 1000, so 7170.3 would
        // show as 7.17K under the "7,17K" label. The "7K" label rounds to 7K.
        Assert.Equal("7K", string.Format(CultureInfo.InvariantCulture, numbers["7K"], 7170.3));
        Assert.Equal("7,17K", numbers.GetKeyByValue("{0:0,.00}K"));
    }

    [Fact]
    public void FixedPeriodRowsNameAndBoundTheirPeriod()
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // A month row started mid-afternoon is bounded by whole days, from the first to the last
        // day of the month, here the 28th, and steps down by weeks.
        PeriodRow month = new PeriodRow(STEP.MONTH, new DateTime(2023, 2, 1, 15, 0, 0));
        Assert.Equal("Feb 2023", month.Name);
        Assert.Equal(new DateTime(2023, 2, 1), month.GetFrom());
        Assert.Equal(new DateTime(2023, 2, 28), month.GetTo());
        Assert.Equal(STEP.WEEK, month.GetSubstep());
        // A week row starting on a Monday ends six days later, is named by its week number and
        // month, and steps down by days.
        PeriodRow week = new PeriodRow(STEP.WEEK, new DateTime(2023, 2, 6));
        Assert.Equal("Week 6, Feb 2023", week.Name);
        Assert.Equal(new DateTime(2023, 2, 12), week.GetTo());
        Assert.Equal(STEP.DAY, week.GetSubstep());
        // The fifth month falls in the second quarter.
        Assert.Equal("Q2 2023", new PeriodRow(STEP.QUARTER, new DateTime(2023, 5, 3)).Name);
        // A custom row keeps the exact start time and end it was given, and reports the day as its
        // step here.
        PeriodRow custom = new PeriodRow(new DateTime(2023, 1, 1, 8, 0, 0), new DateTime(2023, 1, 9));
        Assert.Equal(new DateTime(2023, 1, 1, 8, 0, 0), custom.GetFrom());
        Assert.Equal(new DateTime(2023, 1, 9), custom.GetTo());
        Assert.Equal(STEP.DAY, custom.GetPeriodStep());
        // A day row steps down to hours, so the substeps run month, week, day, hour.
        Assert.Equal(STEP.HOUR, new PeriodRow(STEP.DAY, DateTime.Today).GetSubstep());
    }

    [Fact]
    public void DynamicPeriodRowsFollowToday()
    {
        // A month difference means the previous month: from its first day to the day before this
        // month's first day.
        PeriodRow lastMonth = new PeriodRow { IsDynamic = true, PeriodStep = STEP.MONTH, DynamicDifference = STEP.MONTH };
        DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        Assert.Equal("Last month", lastMonth.Name);
        Assert.Equal(first, lastMonth.GetFrom());
        Assert.Equal(first.AddMonths(1).AddDays(-1), lastMonth.GetTo());

        // DYNAMIC as the difference means the current week: it starts on a Monday at most six days
        // before today.
        PeriodRow thisWeek = new PeriodRow { IsDynamic = true, PeriodStep = STEP.WEEK, DynamicDifference = STEP.DYNAMIC };
        Assert.Equal("This week", thisWeek.Name);
        Assert.Equal(DayOfWeek.Monday, thisWeek.GetFrom().DayOfWeek);
        Assert.InRange((DateTime.Today - thisWeek.GetFrom()).TotalDays, 0, 6);
    }

    [Fact]
    public void GroupCloneKeepsIdsAndDevices()
    {
        // Fills one of each child kind plus the flags, threshold, live-report position and a user,
        // so that each can be checked in the clone.
        Group g = new Group(0, "Shop", "") { TripleSensor = true, VirtualSensor = true, Threshold = 40, liveReport = new LiveReportUnit { WindowPos = new System.Drawing.Point(5, 6) } };
        g.m_Users.Add(new User { m_Login = "anna", m_Password = "pw" });
        g.m_Groups.Add(new Group(0, "Entrance", "", g));
        g.m_Sensors.Add(new Sensor("1234567", "Door", "", g) { PosId = "P-1" });
        g.m_CashRegisters.Add(new CashRegister("CR1", "Till", "", g));
        g.m_LoyaltyButtons.Add(new LoyaltyButton("777", "Smile", "", g));
        // The clone keeps ids, points child groups and devices back to the new parent, and holds
        // new user objects with the same login.
        Group c = (Group)g.Clone();
        Assert.NotSame(g, c);
        Assert.Equal(g.m_Id, c.m_Id);
        Assert.Equal(g.m_Groups[0].m_Id, c.m_Groups[0].m_Id);
        Assert.Same(c, c.m_Groups[0].m_Parent);
        Assert.Equal(g.m_Sensors[0].m_Id, c.m_Sensors[0].m_Id);
        Assert.Equal("P-1", c.m_Sensors[0].PosId);
        Assert.Same(c, c.m_Sensors[0].m_Group);
        Assert.Equal("CR1", c.m_CashRegisters[0].m_Serial);
        Assert.Equal("777", c.m_LoyaltyButtons[0].m_Serial);
        Assert.True(c.TripleSensor && c.VirtualSensor);
        Assert.Equal(40, c.Threshold);
        Assert.Equal(6, c.liveReport.WindowPos.Y);
        Assert.Equal("anna", c.m_Users.Single().m_Login);
        Assert.NotSame(g.m_Users[0], c.m_Users[0]);
        // The comparer treats the clone as equal to its source, so Distinct over both yields one;
        // the child group counts as different.
        GroupComparer comparer = new GroupComparer();
        Assert.True(comparer.Equals(g, c));
        Assert.False(comparer.Equals(g, g.m_Groups[0]));
        Assert.Single(new[] { g, c }.Distinct(comparer));
    }

    [Fact]
    public void TreeSearchesMarkAndExpandMatches()
    {
        TreeView tree = new TreeView();
        TreeNode root = new TreeNode("All") { Tag = new DevNode { m_Type = NodeType.Group } };
        TreeNode shop = new TreeNode("Shop") { Tag = new DevNode { m_Type = NodeType.Group } };
        TreeNode door = new TreeNode("Door") { Tag = new DevNode { m_Type = NodeType.Sensor, m_Sensor = new Sensor("1234567", "Door", "", null) }, Checked = true };
        TreeNode till = new TreeNode("Till") { Tag = new DevNode { m_Type = NodeType.CashRegister, m_CashRegister = new CashRegister("CR1", "Till", "", null) { PosId = "P-9" } } };
        TreeNode smile = new TreeNode("Smile") { Tag = new DevNode { m_Type = NodeType.LoyaltyButton, m_LoyaltyButton = new LoyaltyButton("777", "Smile", "", null) }, Checked = true };
        tree.Nodes.Add(root);
        root.Nodes.Add(shop);
        shop.Nodes.AddRange(new[] { door, till, smile });
        // FlattenTree lists the nodes depth first, each parent before its children.
        Assert.Equal(new[] { root, shop, door, till, smile }, tree.FlattenTree());

        // A name match is painted LawnGreen and its parent expanded so it can be seen.
        Syrevex.SearchTreeByName(tree, root, "Door");
        Assert.Equal(System.Drawing.Color.LawnGreen, door.BackColor);
        Assert.True(shop.IsExpanded);
        // "p-9" marks the till whose POS id is P-9, so case does not matter. "77" marks the button
        // with serial 777, a part of it. The group row holding them is not painted.
        Syrevex.SearchTreeBySerialNumber(tree, root, "234");
        Syrevex.SearchTreeByPOSID(tree, root, "p-9");
        Syrevex.SearchTreeBySerialNumber(tree, root, "77");
        Assert.Equal(System.Drawing.Color.LawnGreen, till.BackColor);
        Assert.Equal(System.Drawing.Color.LawnGreen, smile.BackColor);
        Assert.NotEqual(System.Drawing.Color.LawnGreen, shop.BackColor);

        // Clears the check on every node, including the two checked at setup.
        Syrevex.UncheckAllNodes(tree);
        Assert.DoesNotContain(tree.FlattenTree(), n => n.Checked);
    }
}
