/*
 * Drives the importer and service classes of two service builds, loaded side by side through
 * extern aliases, against one settings file in the shared working directory. Private timer
 * handlers, fields and service callbacks are reached by reflection and called directly, so no
 * timer has to fire. The shared scenario takes delegates because the two Importer types have no
 * common type shown here. Each test starts from a fresh working directory that holds only the
 * my-devices group.
 */
extern alias service002;
extern alias service003;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Desktop.Classes;
using Desktop.Languages;
using Shared;
using Xunit;
using Importer002 = service002::EasyReportWindowsService.Classes.Importer;
using Importer003 = service003::EasyReportWindowsService.Classes.Importer;
using Service002 = service002::EasyReportWindowsService.EasyReportService;
using Service003 = service003::EasyReportWindowsServiceUserAccount.EasyReportService;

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
        // The importer picks its language from this group's name, as
        // LanguageFollowsTheMyDevicesName shows.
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
        Call(importer, handler, null, null);
    }

    private static void Call(object target, string method, params object[] args)
    {
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }

    private static System.Timers.Timer ImportTimer(object importer)
    {
        return (System.Timers.Timer)importer.GetType().GetField("autoImportTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(importer);
    }

    /// <summary>
    /// Runs one folder import on either build: create builds an importer, stop stops its timers,
    /// and done returns the event signalled when an import finishes.
    /// </summary>
    private void ImportsFolderSourceOnFirstTick(Func<object> create, Action<object> stop, Func<object, AutoResetEvent> done)
    {
        string share = TestUtil.NewDir();
        // A collector archive holding counter 1111111 with 5 visits on 1 Dec is the only data
        // source.
        TestUtil.Archive(Path.Combine(share, "shop1.syrevex"), 1111111, new DateTime(2026, 12, 1), 5);
        File.WriteAllText(Path.Combine(share, "AdminSettings.dat"), "");
        settings.ftpInfos.Add(new FtpInfo { Type = AutoImportOptions.Local, Directory = share });
        // The 600 seconds are logged below as a 10-minute interval and also set the next import
        // time.
        settings.ftpInterval = 600;
        Save();

        object importer = create();
        try
        {
            Assert.True(Settings.fromService);
            Tick(importer, "autoImportTimer_Elapsed");
            // The import completes after the handler returns, so the test waits up to 30 seconds
            // on the done event.
            Assert.True(done(importer).WaitOne(30000));

            // With the sources gone, the next due tick still imports.
            settings.ftpInfos.Clear();
            Save();
            // Moving the next import time into the past makes the following tick due at once
            // instead of 600 seconds later.
            importer.GetType().GetField("nextAutoImport", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(importer, DateTime.MinValue);
            Tick(importer, "autoImportTimer_Elapsed");
            Assert.True(done(importer).WaitOne(10000));
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving live timers that would
            // tick into later tests.
            stop(importer);
        }
        // The count is still 5 after two imports: the archive was counted once, and the empty
        // source list added nothing.
        Assert.Equal(5, TestUtil.Visits(1111111));
        Assert.StartsWith("Last import: ", Syrevex.CurrentSettings.lastImportTime);
        string log = File.ReadAllText(Path.Combine(work, "service.log"));
        Assert.Contains("Type: " + AutoImportOptions.Local, log);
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
    public void ImportTickThatFailsIsLoggedAndPollsAgain()
    {
        Save();
        // The import marker cannot be written where a folder of its name stands.
        Directory.CreateDirectory(Path.Combine(work, "serviceimport"));
        foreach (object importer in new object[] { new Importer002(), new Importer003() })
        {
            System.Timers.Timer timer = ImportTimer(importer);
            Tick(importer, "autoImportTimer_Elapsed");
            // The timer stays enabled after the failure, so polling continues, and the failure
            // text naming the marker lands in service.log.
            Assert.True(timer.Enabled);
            importer.GetType().GetMethod("StopTimers").Invoke(importer, null);
        }
        Assert.Contains("serviceimport", File.ReadAllText(Path.Combine(work, "service.log")));
    }

    [Fact]
    public void SleepAndPauseLeaveOneImporterThatRunsOnlyWhileTheServiceRuns()
    {
        Save();
        foreach (ServiceBase service in new ServiceBase[] { new Service002(), new Service003() })
        {
            // The importer lives in a private static field of the service type, so it is read with
            // a null target.
            FieldInfo field = service.GetType().GetField("importer", BindingFlags.NonPublic | BindingFlags.Static);
            Call(service, "OnStart", new object[] { new string[0] });
            // An unattended wake builds the importer again; a wake by a user then builds no other.
            Call(service, "OnPowerEvent", PowerBroadcastStatus.Suspend);
            Call(service, "OnPowerEvent", PowerBroadcastStatus.ResumeAutomatic);
            // After the automatic resume, the field holds the rebuilt importer, and its timer must
            // be running.
            object importer = field.GetValue(null);
            Assert.True(ImportTimer(importer).Enabled);
            Call(service, "OnPowerEvent", PowerBroadcastStatus.ResumeSuspend);
            Assert.Same(importer, field.GetValue(null));

            // A paused service sleeps and wakes without an importer, and can be stopped.
            Call(service, "OnPause");
            Call(service, "OnPowerEvent", PowerBroadcastStatus.Suspend);
            Call(service, "OnPowerEvent", PowerBroadcastStatus.ResumeAutomatic);
            // The field still holds an object, since ImportTimer calls GetType on it, but that
            // importer's timer field is null.
            Assert.Null(ImportTimer(field.GetValue(null)));
            Call(service, "OnStop");
        }
    }

    [Fact]
    public void LanguageFollowsTheMyDevicesName()
    {
        Save();
        Importer002 i2 = new Importer002();
        // The timers are stopped at once, because the language was already chosen while the
        // importer was constructed.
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
        // Reloading the settings picks the language again, and the name "Renamed" gives English.
        i3.SettingsAndLangugesLoading();
        Assert.Equal("en", LangHelper.CurrentLanguage.Code);
    }

    [Fact]
    public void ExportTickExportsOnlyInTheExportMinuteWithoutTheDesktopApp()
    {
        string exportDir = TestUtil.NewDir();
        string report = Path.Combine(exportDir, "Daily.xlsx");
        settings.autoExportPath = exportDir;
        // Daily covers the last day; Ever covers all time and, as the end of the test shows,
        // produces no file.
        settings.SavedReports.Add(new SavedReport { name = "Daily", AutoExport = true, ExportToExcell = true, simpleCustomPeriod = SimpleCustomPeriods.LastDay });
        settings.SavedReports.Add(new SavedReport { name = "Ever", AutoExport = true, ExportToExcell = true, simpleCustomPeriod = SimpleCustomPeriods.AllTime });
        // Late in a minute, this waits one second into the next minute so that the export minute
        // added below stays current; at second 50 it sleeps 11 seconds.
        if (DateTime.Now.Second > 40)
            Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        // The export time is five minutes ahead, so the first tick falls outside any export
        // minute.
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
        // /bin/sleep is copied under the desktop program's name and run for 30 seconds, so a
        // process of that name exists during the tick.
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
        // Polls for up to 200 × 50 ms = 10 seconds for the background export to finish.
        for (int i = 0; i < 200 && importer.exportWorker.IsBusy; i++) Thread.Sleep(50);
        Assert.True(File.Exists(report));
        Assert.False(File.Exists(Path.Combine(exportDir, "Ever.xlsx")));

        // The later ticks of the minute do not export again.
        Tick(importer, "autoExportTimer_Elapsed");
        Assert.False(importer.exportWorker.IsBusy);

        // The other service holds the export back while it imports, then exports once.
        Importer003 other = new Importer003();
        other.StopTimers();
        ManualResetEvent importing = new ManualResetEvent(false);
        // The added DoWork handler blocks until importing is set, which keeps the import worker
        // busy during the first export tick.
        other.bgImporter.DoWork += (s, e) => importing.WaitOne();
        other.bgImporter.RunWorkerAsync();
        Tick(other, "autoExportTimer_Elapsed");
        Assert.False(other.exportWorker.IsBusy);
        importing.Set();
        // The done event confirms that the held import finished before export is tried again.
        Assert.True(other._resetImportEvent.WaitOne(10000));
        other.StopTimers();
        // Removing the first importer's file means its reappearance proves that this importer
        // exported.
        File.Delete(report);
        Tick(other, "autoExportTimer_Elapsed");
        for (int i = 0; i < 200 && other.exportWorker.IsBusy; i++) Thread.Sleep(50);
        Assert.True(File.Exists(report));
        Tick(other, "autoExportTimer_Elapsed");
        // A further tick in the same minute starts nothing, as it did with the first importer.
        Assert.False(other.exportWorker.IsBusy);
    }
}
