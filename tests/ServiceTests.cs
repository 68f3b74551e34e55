extern alias service002;
extern alias service003;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Desktop.Classes;
using Desktop.Languages;
using Shared;
using Xunit;
using Importer002 = service002::EasyReportWindowsService.Classes.Importer;
using Importer003 = service003::EasyReportWindowsService.Classes.Importer;

/// <summary>
/// The Importer of each service on a settings.xml written into the configured working directory;
/// the timer handlers are called directly.
/// </summary>
public class ServiceTests
{
    private readonly string work;
    private readonly Settings settings;

    public ServiceTests()
    {
        work = TestUtil.FreshWorkDir();
        settings = new Settings(Path.Combine(work, "settings.xml"));
        settings.m_Groups.Add(new Group(0, "Мои устройства", "") { m_IdName = Syrevex.MyDevicesId });
    }

    /// <summary>
    /// Writes the settings file as the desktop program does; a running Importer has made Save a
    /// no-op inside the service.
    /// </summary>
    private void Save()
    {
        Settings.fromService = false;
        settings.Save();
    }

    private static void Tick(object importer, string handler)
    {
        importer.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(importer, new object[] { null, null });
    }

    private void ImportsFolderSourceOnFirstTick(Func<object> create, Action<object> stop, Func<object, AutoResetEvent> done)
    {
        string share = TestUtil.NewDir();
        TestUtil.Archive(Path.Combine(share, "shop1.syrevex"), 1111111, new DateTime(2026, 12, 1), 5);
        settings.ftpInfos.Add(new FtpInfo { Type = AutoImportOptions.Folder, Directory = share });
        settings.ftpInterval = 600;
        Save();

        object importer = create();
        try
        {
            Assert.True(Settings.fromService);
            Tick(importer, "autoImportTimer_Elapsed");
            Assert.True(done(importer).WaitOne(30000));
        }
        finally
        {
            stop(importer);
        }
        Assert.Equal(5, TestUtil.Visits(1111111));
        Assert.StartsWith("Last import: ", Syrevex.CurrentSettings.lastImportTime);
        string log = File.ReadAllText(Path.Combine(work, "service.log"));
        Assert.Contains("Type: " + AutoImportOptions.Folder, log);
        Assert.Contains("FTP interval: 10 minute(s).", log);
        Assert.Contains("Import finished.", log);
        Assert.Contains("Next import: " + DateTime.Now.AddSeconds(600).ToShortTimeString(), log);
    }

    [Fact]
    public void Service002ImportsAFolderSourceOnItsFirstTick()
    {
        ImportsFolderSourceOnFirstTick(() => new Importer002(), i => ((Importer002)i).StopTimers(), i => ((Importer002)i)._resetImportEvent);
    }

    [Fact]
    public void Service003ImportsAFolderSourceOnItsFirstTick()
    {
        ImportsFolderSourceOnFirstTick(() => new Importer003(), i => ((Importer003)i).StopTimers(), i => ((Importer003)i)._resetImportEvent);
    }

    [Fact]
    public void LanguageFollowsTheMyDevicesName()
    {
        Save();
        Importer002 i2 = new Importer002();
        i2.StopTimers();
        Assert.Equal("ru", LangHelper.CurrentLanguage.Code);
        Assert.Equal("Мои устройства", new Devices().MyDevices);

        settings.m_Groups[0].m_Name = "My Devices (Kazah)";
        Save();
        Importer003 i3 = new Importer003();
        i3.StopTimers();
        Assert.Equal("kz", LangHelper.CurrentLanguage.Code);

        settings.m_Groups[0].m_Name = "Renamed";
        Save();
        i3.SettingsAndLangugesLoading();
        Assert.Equal("en", LangHelper.CurrentLanguage.Code);
    }

    [Fact]
    public void ExportTickExportsOnlyInTheExportMinuteWithoutTheDesktopApp()
    {
        string exportDir = TestUtil.NewDir();
        string report = Path.Combine(exportDir, "Daily.xlsx");
        settings.autoExportPath = exportDir;
        settings.SavedReports.Add(new SavedReport { name = "Daily", AutoExport = true, ExportToExcell = true, simpleCustomPeriod = SimpleCustomPeriods.LastDay });
        settings.SavedReports.Add(new SavedReport { name = "Ever", AutoExport = true, ExportToExcell = true, simpleCustomPeriod = SimpleCustomPeriods.AllTime });
        if (DateTime.Now.Second > 50)
            Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        settings.m_ExportTimes.Add(DateTime.Now.AddMinutes(5));
        Save();
        Importer002 importer = new Importer002();
        importer.StopTimers();

        Tick(importer, "autoExportTimer_Elapsed");
        Assert.False(importer.exportWorker.IsBusy);
        Assert.False(File.Exists(report));

        // A process named like the desktop program holds the export back.
        settings.m_ExportTimes.Add(DateTime.Now);
        Save();
        importer.SettingsAndLangugesLoading();
        string fake = Path.Combine(TestUtil.NewDir(), "EasyReport");
        File.Copy("/bin/sleep", fake);
        Process.Start("chmod", "+x " + fake).WaitForExit();
        using (Process app = Process.Start(fake, "30"))
        {
            Thread.Sleep(200);
            Tick(importer, "autoExportTimer_Elapsed");
            Assert.False(importer.exportWorker.IsBusy);
            app.Kill();
            app.WaitForExit();
        }
        Assert.False(File.Exists(report));

        Tick(importer, "autoExportTimer_Elapsed");
        for (int i = 0; i < 200 && importer.exportWorker.IsBusy; i++) Thread.Sleep(50);
        Assert.True(File.Exists(report));
        Assert.False(File.Exists(Path.Combine(exportDir, "Ever.xlsx")));
    }
}
