/*
 * Checks Settings on temporary files. A missing file is created with defaults, xml and dat files
 * round-trip every kind of setting, and unreadable files fall back to defaults. An admin settings
 * file carries FTP sources, the interval and import formats into local settings. The constructor
 * clears the static service flag that importers set in ServiceTests, so Save writes as the desktop
 * program does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Desktop.Classes;
using Shared;
using Xunit;

public class SettingsTests
{
    public SettingsTests()
    {
        Settings.fromService = false;
    }

    [Fact]
    public void NewSettingsFileIsCreatedWhereNoneExists()
    {
        string path = Path.Combine(TestUtil.NewDir(), "settings.xml");
        Settings s = new Settings(path);
        Assert.True(File.Exists(path));
        Assert.Empty(s.m_Groups);
        // A second Settings on the same path reads the file just created, so this default comes
        // back from disk.
        Assert.True(new Settings(path).autoUpdateEnabled);
    }

    [Theory]
    [InlineData("settings.xml")]
    [InlineData("settings.dat")]
    public void SettingsSurviveSaveAndLoad(string name)
    {
        string path = Path.Combine(TestUtil.NewDir(), name);
        Settings s = new Settings(path);
        // A group nested in a group, plus a sensor and a cash register owned by the outer one,
        // checks that the whole tree is restored.
        Group g = new Group(0, "Shop", "");
        g.m_Groups.Add(new Group(0, "Entrance", ""));
        g.m_Sensors.Add(new Sensor("1234567", "Door", "", g));
        g.m_CashRegisters.Add(new CashRegister("CR1", "Till", "", g));
        s.m_Groups.Add(g);
        s.ftpInfos.Add(new FtpInfo { Type = AutoImportOptions.Ftp, Host = "127.0.0.1", Directory = "data", Login = "u", Password = "p", Passive = true });
        XmlSerializableDictionary<string, bool> cols = new XmlSerializableDictionary<string, bool> { { "Date", true }, { "Name", false } };
        s.crImportFormats.Add(new CashRegisterImportFormat("Mine", ";", cols, "dd.MM.yyyy", "HH:mm:ss", "csv"));
        s.SavedReports.Add(new SavedReport { name = "Weekly", AutoExport = true, simpleCustomPeriod = SimpleCustomPeriods.LastWeek });
        s.m_ExportTimes.Add(new DateTime(2026, 1, 1, 14, 30, 0));
        s.apiKeys["shop"] = "key-1";
        s.lockPass = "1234";
        s.Save();

        if (name.EndsWith(".dat"))
            Assert.DoesNotContain("Shop", File.ReadAllText(path));
        Settings t = new Settings(path);
        // False shows that the file was read and not replaced by defaults.
        Assert.False(t.isSettingsReset);
        Assert.Equal("Shop", t.m_Groups[0].m_Name);
        Assert.Equal("Entrance", t.m_Groups[0].m_Groups[0].m_Name);
        Assert.Equal("1234567", t.m_Groups[0].m_Sensors[0].m_Serial);
        Assert.Equal("CR1", t.m_Groups[0].m_CashRegisters[0].m_Serial);
        Assert.Equal("127.0.0.1", t.ftpInfos[0].Host);
        Assert.Equal("Mine", t.crImportFormats[0].FormatName);
        // The false entry of the column dictionary survives, so values are kept and not only keys.
        Assert.False(t.crImportFormats[0].ColumnOrderNew["Name"]);
        Assert.Equal(SimpleCustomPeriods.LastWeek, t.SavedReports[0].simpleCustomPeriod);
        Assert.Equal(14, t.m_ExportTimes[0].Hour);
        Assert.Equal("key-1", t.apiKeys["shop"]);
        // The lock password reads back as it was saved, also after a second save.
        t.Save();
        Assert.Equal("1234", new Settings(path).lockPass);
    }

    [Fact]
    public void UndecryptableDatResetsToDefaults()
    {
        string path = Path.Combine(TestUtil.NewDir(), "settings.dat");
        File.WriteAllText(path, "<Settings>not encrypted at all, or encrypted with another key</Settings>");
        Settings s = new Settings(path);
        // The flag is set by the load that had to reset; the reset leaves a readable file, so the
        // next load is no reset.
        Assert.True(s.isSettingsReset);
        Assert.Empty(s.m_Groups);
        Assert.False(new Settings(path).isSettingsReset);
    }

    [Fact]
    public void BrokenXmlResetsToDefaults()
    {
        string path = Path.Combine(TestUtil.NewDir(), "settings.xml");
        File.WriteAllText(path, "<Settings><Groups><name>Half");
        // This marker is written next to the settings file when a reset happens.
        string reseted = Path.Combine(Path.GetDirectoryName(path), "SettingReseted.txt");
        Assert.Empty(new Settings(path).m_Groups);
        Assert.True(File.Exists(reseted));
        File.Delete(reseted);
        Assert.True(new Settings(path).autoUpdateEnabled);
        // Once the reset has rewritten the file, a new load parses it and writes no marker.
        Assert.False(File.Exists(reseted));
    }

    [Fact]
    public void AdminSettingsCarryFtpEntriesIntervalAndFormats()
    {
        string dir = TestUtil.NewDir();
        string admin = Path.Combine(dir, "AdminSettings.dat");
        Settings source = new Settings(Path.Combine(dir, "admin.xml"));
        source.ftpInfos.Add(new FtpInfo { Type = AutoImportOptions.Ftp, Host = "ftp.shop.example", Directory = "in" });
        source.ftpInterval = 120;
        source.crImportFormats.Add(new CashRegisterImportFormat { FormatName = "DGL format" });
        // The admin file is written encoded, so the host must not show in its text.
        source.SaveFTPSetting(admin);
        Assert.DoesNotContain("ftp.shop.example", File.ReadAllText(admin));

        Settings local = new Settings(Path.Combine(dir, "settings.xml"));
        Assert.True(local.LoadFTPSetting(admin));
        Assert.Equal("ftp.shop.example", local.ftpInfos[0].Host);
        Assert.True(local.ftpInfos[0].Hidden);
        Assert.Equal(120, local.ftpInterval);
        Assert.Equal("DGL format", local.crImportFormats[0].FormatName);

        // Several entries are refused where only one exists locally.
        source.ftpInfos.Add(new FtpInfo { Type = AutoImportOptions.Local, Directory = "/tmp" });
        source.ftpInterval = 60;
        source.SaveFTPSetting(admin);
        // Refused: LoadFTPSetting returns false and keeps the single entry and the 120 interval
        // rather than the new 60.
        Assert.False(local.LoadFTPSetting(admin));
        Assert.Single(local.ftpInfos);
        Assert.Equal(120, local.ftpInterval);
    }
}
