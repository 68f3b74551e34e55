using Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Threading;
using Desktop.Classes;
using Desktop.Languages;
using Desktop.Properties;

namespace EasyReportWindowsService.Classes
{
    class Importer
    {
        /// <summary>
        /// Starts unsignaled and is set in the finally block of bgImporter_ImportCompleted, so it
        /// signals once per finished import, not once per import timer tick.
        /// </summary>
        public AutoResetEvent _resetImportEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set at the end of every export timer tick, whether or not an export was started on that
        /// tick.
        /// </summary>
        public AutoResetEvent _resetExportEvent = new AutoResetEvent(false);
        /// <summary>
        /// Held for the whole import timer handler, so overlapping Elapsed events, which
        /// System.Timers can raise on separate thread-pool threads, run one after another.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// Serializes reloads of languages and settings, which run from the constructor and from
        /// import ticks.
        /// </summary>
        private object lockSettingsObj = new object();
        private SettingsReader settingsReader;
        private System.Timers.Timer autoImportTimer;
        private System.Timers.Timer autoExportTimer;
        /// <summary>
        /// Set by Download when it begins; bgImporter_ImportCompleted measures the import duration
        /// from it.
        /// </summary>
        private DateTime importTimeStart = DateTime.MinValue;
        /// <summary>
        /// The export time last started, as today's date plus hour and minute; a tick whose
        /// computed export time equals it does not start another export.
        /// </summary>
        private DateTime lastAutoExport = DateTime.MinValue;
        public BackgroundWorker exportWorker;
        /// <summary>
        /// Left at its default, DateTime.MinValue, until the first import is scheduled, so the
        /// first import tick finds it in the past and an import is due at once.
        /// </summary>
        private DateTime nextAutoImport;
        private List<Group> groupsForExport = new List<Group>();
        private List<Sensor> sensorsForExport = new List<Sensor>();
        private List<CashRegister> cashregistersForExport = new List<CashRegister>();
        private Group m_RootGroup = new Group(0, "All", "", null);
        public BackgroundWorker bgImporter;
        /// <summary>
        /// Written by CheckFTPSettings on the timer thread and by Download on the worker thread;
        /// each of them resets it before use.
        /// </summary>
        private bool ftpSettingExist;

        /// <summary>
        /// Groups with exactly this name are skipped when sensors are loaded and are removed by
        /// UploadNewTree.
        /// </summary>
        private const string unsortedGroupName = "Unsorted";
        /// <summary>
        /// Name of the empty hidden marker file that StartBackgroundImport writes in the working
        /// directory; import ticks and the completion handler delete it.
        /// </summary>
        private const string importFileName = "serviceimport";

        #region Constructors

        /// <summary>
        /// Settings and the UI language are loaded before the workers and timers are wired, so the
        /// first tick already sees them. Only the export timer is started here; imports begin after
        /// Start is called.
        /// </summary>
        public Importer()
        {
            settingsReader = new SettingsReader();
            SettingsAndLangugesLoading();
            Desktop.Classes.Settings.fromService = true;

            bgImporter = new BackgroundWorker();
            bgImporter.DoWork += new DoWorkEventHandler(bgImporter_Import);
            bgImporter.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bgImporter_ImportCompleted);

            // 20000 ms: the import due check runs every 20 seconds, repeatedly because AutoReset
            // is true.
            autoImportTimer = new System.Timers.Timer(20000);
            autoImportTimer.AutoReset = true;
            autoImportTimer.Elapsed += new System.Timers.ElapsedEventHandler(autoImportTimer_Elapsed);

            exportWorker = new BackgroundWorker();
            exportWorker.DoWork += new DoWorkEventHandler(exportWorker_DoWork);
            // 2500 ms: about 24 checks fall into each minute, so a configured export minute is not
            // missed; lastAutoExport keeps those checks from starting the same export again.
            autoExportTimer = new System.Timers.Timer(2500);
            autoExportTimer.AutoReset = true;
            autoExportTimer.Elapsed += new System.Timers.ElapsedEventHandler(autoExportTimer_Elapsed);
            autoExportTimer.Start();
        }

        #endregion Constructors

        #region Various

        /// <summary>
        /// Reloads language resources and settings under lockSettingsObj, then picks the UI
        /// language from the display name of the group whose m_IdName is MyDevicesId. For example,
        /// a group named "Mina enheter" selects "se". A name not in the table, or no such group,
        /// calls SetLanguage with no argument.
        /// </summary>
        public void SettingsAndLangugesLoading()
        {
            lock (lockSettingsObj)
            {
                LangHelper.LoadLanguages();
                settingsReader.LoadSettings();
                // The group is found by its id, but its stored name, not the id, decides the
                // language.
                var sg = Syrevex.CurrentSettings.m_Groups.Find(gr => gr.m_IdName == Syrevex.MyDevicesId);
                if (sg != null)
                {
                    switch (sg.m_Name)
                    {

                        case "My Devices (Bulgarian)":
                            LangHelper.SetLanguage("bg");
                            break;
                        case "My Devices":
                            LangHelper.SetLanguage("en");
                            break;
                        case "My Devices (French)":
                            LangHelper.SetLanguage("fr");
                            break;
                        case "My Devices (German)":
                            LangHelper.SetLanguage("de");
                            break;
                        case "My Devices (Kazah)":
                            LangHelper.SetLanguage("kz");
                            break;
                        case "Manas iekārtas":
                            LangHelper.SetLanguage("lv");
                            break;
                        case "My Devices (Lithuanian)":
                            LangHelper.SetLanguage("lt");
                            break;
                        case "My Devices (Romanian)":
                            LangHelper.SetLanguage("ro");
                            break;
                        case "Мои устройства":
                            LangHelper.SetLanguage("ru");
                            break;
                        case "My Devices (Spanish)":
                            LangHelper.SetLanguage("sp");
                            break;
                        case "Mina enheter":
                            LangHelper.SetLanguage("se");
                            break;
                        case "My Devices (Ukrainian)":
                            LangHelper.SetLanguage("ua");
                            break;
                        case "أجهزتي":
                            LangHelper.SetLanguage("ar");
                            break;
                        default:
                            LangHelper.SetLanguage();
                            break;
                    }
                }
                else
                {
                    LangHelper.SetLanguage();
                }
            }
        }

        #endregion Various

        #region ExportReports

        /// <summary>
        /// Runs on the worker's thread, so a long export does not hold up the export timer; IsBusy
        /// then keeps later ticks from starting another export.
        /// </summary>
        private void exportWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SavedReportAutoExport();
        }

        /// <summary>
        /// Starts an export when the current minute equals a configured export time. A busy export
        /// worker, a running import or a running desktop application skips this tick.
        /// </summary>
        private void autoExportTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (!exportWorker.IsBusy && !bgImporter.IsBusy)
                {
                    var times = Syrevex.CurrentSettings.m_ExportTimes.ToList();
                    foreach (var time in times)
                    {
                        // Example: an export time of 14:30 and a tick at 14:30:41 give 14:30 on
                        // both sides, so dif is zero; a tick at 14:29:59 gives 60 seconds and
                        // nothing starts.
                        var exportTime = DateTime.Now.Date.AddHours(time.Hour).AddMinutes(time.Minute);
                        var dif = exportTime - DateTime.Now.Date.AddHours(DateTime.Now.TimeOfDay.Hours).AddMinutes(DateTime.Now.TimeOfDay.Minutes);

                        // Only a dif of exactly 0 can match here, since both times are whole
                        // minutes. An export time already started today is not started again, so
                        // an export that finishes within the same minute does not run twice.
                        if (dif.TotalSeconds.IsBetween(0, 10) && lastAutoExport != exportTime && !CheckForEasyReportRunning())
                        {
                            lastAutoExport = exportTime;
                            exportWorker.RunWorkerAsync();
                            // At most one export is started per tick.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged; the timer keeps ticking because AutoReset is set.
                Logger.WriteLine(ex.ToString());
            }
            finally
            {
                _resetExportEvent.Set();
            }
        }

        #endregion ExportReports

        #region Import

        /// <summary>
        /// Runs every 20 seconds while the import timer is on. If neither worker is busy it reloads
        /// settings, removes a leftover marker file and, once nextAutoImport has passed, starts an
        /// import unless the desktop application is running. With an ftpInterval of zero or less,
        /// nextAutoImport is never moved forward, so every such tick finds an import due.
        /// </summary>
        private void autoImportTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (lockObj)
            {
                try
                {
                    // Measured before the busy check; a zero or negative span means the import is
                    // due.
                    TimeSpan time = nextAutoImport - DateTime.Now;

                    if (bgImporter.IsBusy || exportWorker.IsBusy)
                    {
                        // Returning here leaves the marker file of the running import in place.
                        return;
                    }

                    SettingsAndLangugesLoading();

                    // No worker is busy at this point, so a marker file found here belongs to no
                    // running import.
                    var path = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    if (time.TotalSeconds <= 0)
                    {
                        if (!CheckForEasyReportRunning())
                        {
                            Logger.WriteLine("Import started.");
                            // Pauses polling for the whole import; bgImporter_ImportCompleted
                            // calls Start again.
                            Stop();

                            foreach (Group group in Syrevex.CurrentSettings.m_Groups)
                            {
                                Syrevex.SetupParents(group);
                            }

                            // Starts bgImporter through StartBackgroundImport, unless it is
                            // already busy.
                            CheckFTPSettings();
                        }

                        // After an import has just been started the worker is busy, so the next
                        // time is set by bgImporter_ImportCompleted instead. When the desktop
                        // application blocked the import, the next attempt waits a full interval
                        // from now.
                        if (!bgImporter.IsBusy && (Syrevex.CurrentSettings.ftpInterval > 0))
                        {
                            // ftpInterval counts seconds: 900 puts the next import 15 minutes from
                            // now.
                            nextAutoImport = DateTime.Now.AddSeconds((double)Syrevex.CurrentSettings.ftpInterval);
                            Logger.WriteLine(string.Format("Next import: {0}", nextAutoImport.ToShortTimeString()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and polling, which the import start may have paused,
                    // runs again.
                    Logger.WriteLine(ex.ToString());
                    Start();
                    SettingsAndLangugesLoading();

                    var path = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. Download catches its own exceptions and writes them to the
        /// Windows event log, so the completion handler's Error can only come from the steps before
        /// it.
        /// </summary>
        private void bgImporter_Import(object sender, DoWorkEventArgs e)
        {
            Logger.WriteLine("Start background import.");

            // Both shared lists are emptied before the groups are loaded again.
            Syrevex.cashRegistersList.Clear();
            Syrevex.sensorsList.Clear();

            foreach (Group group in Syrevex.CurrentSettings.m_Groups)
            {
                if (group.m_Name == unsortedGroupName)
                    continue;

                Syrevex.LoadSensors(group);
            }

            Download();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Saves settings whether or not the import failed, deletes the marker file and schedules
        /// the next import from the time this import finished.
        /// </summary>
        private void bgImporter_ImportCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                var lang = LangHelper.CurrentLanguage;
                // Example: importTimeStart at 10:00:05 and completion at 10:12:09 give 00:12:04 in
                // the saved message.
                var elapsed = DateTime.Now.Subtract(importTimeStart);
                // The time taken is shown as hh:mm:ss with two digits each. Runs of a day or more
                // lose the days, because only the Hours component is used. A failed import is
                // logged and leaves the last import time as it was.
                if (e.Error != null)
                    Logger.WriteLine(e.Error.ToString());
                else
                    Syrevex.CurrentSettings.lastImportTime = string.Format(lang.siMessage + ": {0}." + lang.lbLastImport[1] + " {1:00}:{2:00}:{3:00}.", DateTime.Now, elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
                // Saving happens after a failed import as well as a successful one.
                Syrevex.CurrentSettings.Save();

                var path = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                Logger.WriteLine("Import finished.");

                // The interval runs from the end of this import: with 600 seconds and completion
                // at 10:05, the next import is due at 10:15 and begins on the first 20-second tick
                // after that.
                if (Syrevex.CurrentSettings.ftpInterval > 0)
                {
                    nextAutoImport = DateTime.Now.AddSeconds((double)Syrevex.CurrentSettings.ftpInterval);
                    Logger.WriteLine(string.Format("Next import: {0}", nextAutoImport.ToShortTimeString()));
                }

            }
            catch (Exception ex)
            {
                Logger.WriteLine(ex.ToString());
            }
            finally
            {
                // Restarts polling that was stopped when the import began, also when anything
                // above throws.
                Start();
                _resetImportEvent.Set();
            }
        }

        #endregion Import

        #region Start/Stop timer

        public void Start()
        {
            autoImportTimer?.Start();
        }

        public void Stop()
        {
            // Called from the import tick before an import starts.
            autoImportTimer.Stop();
        }

        #endregion Start/Stop timer

        #region Export
        /// <summary>
        /// Exports each saved report flagged for auto export. AllTime reports have no fixed period
        /// and are skipped.
        /// </summary>
        private void SavedReportAutoExport()
        {
            foreach (var item in Syrevex.CurrentSettings.SavedReports)
            {
                if (item.AutoExport && item.simpleCustomPeriod != SimpleCustomPeriods.AllTime)
                {
                    InvisibleReportAutoExport.OpenSavedReport(item);
                }
            }
        }
        #endregion
        
        #region Utils

        /// <summary>
        /// Does nothing while an import runs. Otherwise it writes the marker file, starts the
        /// worker and then stops the import timer, which bgImporter_ImportCompleted restarts.
        /// </summary>
        private void StartBackgroundImport()
        {
            if (bgImporter.IsBusy)
            {
                return;
            }
            var path = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
            // The file is created empty, marked hidden and temporary, and stays until the import
            // completes.
            File.WriteAllText(path, string.Empty);
            File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.Temporary);

            // The AutoImportOptions.Ftp argument reaches bgImporter_Import as e.Argument.
            bgImporter.RunWorkerAsync(AutoImportOptions.Ftp);
            autoImportTimer.Stop();
        }

        /// <summary>
        /// True when any process has exactly the name in Resources.AppName. Process names carry no
        /// file extension, so the resource has to hold the name without ".exe".
        /// </summary>
        private bool CheckForEasyReportRunning()
        {
            var q = from p in System.Diagnostics.Process.GetProcesses()
                    where p.ProcessName == Resources.AppName
                    select p;
            var procs = q.ToArray();
            return procs.Count() > 0;
        }

        /// <summary>
        /// True only when a current user is set and its login is not empty.
        /// </summary>
        private bool CheckUser()
        {
            return (Syrevex.CurrentSettings.currentUser != null && !string.IsNullOrEmpty(Syrevex.CurrentSettings.currentUser.m_Login));
        }

        /// <summary>
        /// Looks for the first AdminSettings entry whose settings exist; if one is found and a user
        /// is logged in, the device list is cleared before the import starts. The import is started
        /// in either case, so the loop only decides whether the device list is cleared first.
        /// </summary>
        private void CheckFTPSettings()
        {
            // Reset first, so a value left by the last download cannot stop the import below.
            ftpSettingExist = false;
            foreach (FtpInfo ftpInfo in Syrevex.CurrentSettings.ftpInfos)
            {
                // Reset per entry, so an entry of another type never counts as having settings.
                ftpSettingExist = false;
                if (ftpInfo.Type == AutoImportOptions.AdminSettings)
                {
                    ftpSettingExist = Syrevex.FtpSettingsExist(ftpInfo);
                }

                if (ftpSettingExist)
                {
                    if (CheckUser())
                    {
                        Syrevex.ClearDevicesList();
                    }

                    StartBackgroundImport();
                    break;
                }
            }
            // Reached when no entry had settings, including when ftpInfos is empty.
            if (!ftpSettingExist)
            {
                StartBackgroundImport();
            }
        }

        /// <summary>
        /// Runs in two passes over ftpInfos. The first looks for existing admin settings in
        /// AdminSettings, Local or NetWork entries and, if any are found, clears the device list
        /// once. The second imports each entry by its type and reruns SetupParents after each one.
        /// Any exception ends the whole download, skipping the remaining entries, and goes to the
        /// Windows Application event log rather than to the worker, so the import still counts as
        /// successful.
        /// </summary>
        private void Download()
        {
            try
            {
                // Set here, so the duration reported on completion leaves out the sensor loading
                // done before Download.
                importTimeStart = DateTime.Now;

                foreach (FtpInfo ftpInfo in Syrevex.CurrentSettings.ftpInfos)
                {
                    if (ftpInfo.Type == AutoImportOptions.AdminSettings || ftpInfo.Type == AutoImportOptions.Local || ftpInfo.Type == AutoImportOptions.NetWork)
                    {
                        ftpSettingExist = false;
                        if (ftpInfo.Type == AutoImportOptions.AdminSettings)
                        {
                            ftpSettingExist = Syrevex.FtpSettingsExist(ftpInfo);
                        }

                        if (ftpInfo.Type == AutoImportOptions.Local || ftpInfo.Type == AutoImportOptions.NetWork)
                        {
                            // For local and network entries, an AdminSettings.dat file in the
                            // entry's directory counts as existing settings.
                            ftpSettingExist = File.Exists(Path.Combine(ftpInfo.Directory, "AdminSettings.dat"));
                        }
                        if (ftpSettingExist)
                        {
                            // The first entry with settings is enough.
                            break;
                        }
                    }
                }
                if (ftpSettingExist)
                {
                    Syrevex.ClearDevicesList();
                }

                foreach (FtpInfo ftpInfo in Syrevex.CurrentSettings.ftpInfos)
                {
                    // An Ftp entry always leaves ftpSettingExist false and goes to FtpImport, as
                    // does an AdminSettings entry whose settings are missing.
                    if (ftpInfo.Type == AutoImportOptions.AdminSettings || ftpInfo.Type == AutoImportOptions.Ftp)
                    {
                        ftpSettingExist = false;

                        if (ftpInfo.Type == AutoImportOptions.AdminSettings)
                        {
                            ftpSettingExist = Syrevex.FtpSettingsExist(ftpInfo);
                        }

                        if (ftpInfo.Type == AutoImportOptions.Local || ftpInfo.Type == AutoImportOptions.NetWork)
                        {
                            ftpSettingExist = File.Exists(Path.Combine(ftpInfo.Directory, "AdminSettings.dat"));
                        }
                        if (ftpSettingExist)
                        {
                            Logger.WriteLine("FTP settings exists.");

                            // With settings present but no logged-in user, this entry does
                            // nothing.
                            if (CheckUser())
                            {
                                Logger.WriteLine("Current user login: " + Syrevex.CurrentSettings.currentUser.m_Login);
                                Syrevex.DownloadSettingsWithFtp(Syrevex.CurrentSettings.currentUser, ftpInfo);
                            }
                        }
                        else
                        {
                            Logger.WriteLine("No FTP settings exists.");

                            Syrevex.FtpImport(ftpInfo.Host, ftpInfo.Login, ftpInfo.Password, ftpInfo.Directory, ftpInfo.Passive);
                        }
                    }
                    else if (ftpInfo.Type == AutoImportOptions.Local || ftpInfo.Type == AutoImportOptions.NetWork)
                    {
                        // Local and network entries import from their directory with the current
                        // user.
                        Syrevex.LocalResourceImport(ftpInfo.Directory, Syrevex.CurrentSettings.currentUser);
                        Logger.WriteLine("Local/Network Resource synchronization completed.");
                    }
                    else if (ftpInfo.Type == AutoImportOptions.SensWeb)
                    {
                        Syrevex.SensWebImport(ftpInfo);
                    }

                    // Runs after every entry, including types that none of the branches above
                    // handle.
                    foreach (Group group in Syrevex.CurrentSettings.m_Groups)
                    {
                        Syrevex.SetupParents(group);
                    }

                }
            }
            catch (Exception ex)
            {
                // Written with event id 101 and category 1 under the "Application" source.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Error in download: " + ex.ToString(), EventLogEntryType.Error, 101, 1);
                }
            }
        }

        /// <summary>
        /// Moves devices into the language-specific My Devices tree. It sets the default language,
        /// makes sure a My Devices group exists under its current-language name, tags its All
        /// Sensors and All Cash Registers subgroups with their ids, collects devices from the other
        /// top-level groups as marked copies, and rebuilds them as new objects in those subgroups.
        /// It then removes the Unsorted group, sets m_Migrated and saves the settings.
        /// </summary>
        private void UploadNewTree()
        {
            Logger.WriteLine("Start migration.");

            List<Sensor> sensorsList = new List<Sensor>();
            List<CashRegister> cashersList = new List<CashRegister>();

            bool allSensorsIsExists = false;
            bool allCashersIsExists = false;
            bool myDevicesIsExists = false;

            LangHelper.LoadLanguages();
            LangHelper.SetLanguage();

            Devices myDevices = new Devices();

            Logger.WriteLine("Load current language: ");

            foreach (Group group in Syrevex.CurrentSettings.m_Groups)
            {
                // The group may be matched by id under an old name; it is renamed so the
                // FindByName calls below find it.
                if (group.m_Name == myDevices.MyDevices || group.m_IdName == Syrevex.MyDevicesId)
                {
                    group.m_Name = myDevices.MyDevices;
                    myDevicesIsExists = true;
                    break;
                }
            }

            if (!myDevicesIsExists)
            {
                Logger.WriteLine("My Devices group is not exists.");
                Group group = new Group(0, myDevices.MyDevices, "");
                group.m_IdName = Syrevex.MyDevicesId;
                Syrevex.CurrentSettings.m_Groups.Add(group);
            }

            foreach (Group group in Syrevex.FindByName(myDevices.MyDevices).m_Groups)
            {
                if (group.m_Name == myDevices.AllSensors)
                {
                    group.m_IdName = Syrevex.AllSensorsId;
                    allSensorsIsExists = true;
                }
                if (group.m_Name == myDevices.AllCashRegisters)
                {
                    group.m_IdName = Syrevex.AllCashRegistersId;
                    allCashersIsExists = true;
                }
            }

            foreach (Group group in Syrevex.CurrentSettings.m_Groups)
            {
                // Only top-level groups are visited here, but GetSensors and GetCashRegisters
                // recurse into their subgroups. The Unsorted group gives up cash registers only.
                if ((group.m_Name != myDevices.AllSensors) && (group.m_Name != myDevices.AllCashRegisters) && (group.m_Name != myDevices.MyDevices) && (group.m_Name != unsortedGroupName))
                {
                    GetSensors(group, sensorsList);
                    GetCashRegisters(group, cashersList);
                }
                else if (group.m_Name == unsortedGroupName)
                {
                    GetCashRegisters(group, cashersList);
                }
            }

            if (!allSensorsIsExists)
            {
                Logger.WriteLine("All Sensors group is not exists.");
                Group g = new Group(0, myDevices.AllSensors, "");
                g.m_IdName = Syrevex.AllSensorsId;
            }
            if (!allCashersIsExists)
            {
                Logger.WriteLine("All CashRegisters group is not exists.");

                Group g = new Group(0, myDevices.AllCashRegisters, "");
                g.m_IdName = Syrevex.AllCashRegistersId;
            }

            foreach (Group group in Syrevex.FindByName(myDevices.MyDevices).m_Groups)
            {
                if ((sensorsList.Count > 0) && (group.m_Name == myDevices.AllSensors))
                {
                    foreach (Sensor item in sensorsList)
                    {
                        Sensor sensor = new Sensor();
                        sensor.m_Negative = item.m_Negative;
                        sensor.m_Bidirectional = item.m_Bidirectional;
                        sensor.Name = item.Name;
                        // Removes the marker that GetSensors added, so "Copy of Fridge" becomes
                        // "Fridge" again; SubStrDel needs the marker to be present.
                        sensor.Name = SubStrDel(sensor.Name, "Copy of ");
                        sensor.m_Serial = item.m_Serial;
                        sensor.m_Serial = SubStrDel(sensor.m_Serial, "_copy");
                        // The id saved by GetSensors is restored, and m_Id_original 0 marks the
                        // new object as not being a copy.
                        sensor.m_Id = item.m_Id_original;
                        sensor.m_Id_original = 0;
                        sensor.m_Records = item.m_Records;
                        sensor.m_LastRec = item.m_LastRec;
                        sensor.m_Group = item.m_Group;
                        // Sensors whose m_Name starts with "A4" or "B4" share a dual-direction
                        // subgroup named by dropping the first character: "A4X" and "B4X" both go
                        // to group "4X", which is created by whichever of them comes first.
                        if (sensor.m_Name.StartsWith("B4") || sensor.m_Name.StartsWith("A4"))
                        {
                            String name = sensor.m_Name.Remove(0, 1);
                            if (Syrevex.FindByName(name, group.m_Groups) == null)
                            {
                                Group g = new Group(0, name, "A group for dual-direction sensor");
                                g.DualSensor = true;
                                g.m_Sensors.Add(sensor);
                                group.m_Groups.Add(g);
                            }
                            else
                            {
                                Group g = Syrevex.FindByName(name, group.m_Groups);
                                g.m_Sensors.Add(sensor);
                            }
                        }
                        else
                        {
                            group.m_Sensors.Add(sensor);
                        }
                        // Deletes the settings file under the copy's serial; for serial "123" that
                        // is "123_copy" plus SETTINGS_FILE_EXT in Sensor.workingDir.
                        File.Delete(Sensor.workingDir + "\\" + item.m_Serial + item.SETTINGS_FILE_EXT);
                    }
                }
                if ((cashersList.Count > 0) && (group.m_Name == myDevices.AllCashRegisters))
                {
                    foreach (CashRegister item in cashersList)
                    {
                        CashRegister cashRegister = new CashRegister();
                        cashRegister.m_Negative = item.m_Negative;
                        cashRegister.m_Bidirectional = item.m_Bidirectional;
                        cashRegister.Name = item.Name;
                        cashRegister.Name = SubStrDel(cashRegister.Name, "Copy of ");
                        cashRegister.m_Serial = item.m_Serial;
                        cashRegister.m_Serial = SubStrDel(cashRegister.m_Serial, "_copy");
                        cashRegister.m_Id = item.m_Id_original;
                        cashRegister.m_Id_original = 0;
                        cashRegister.m_Records = item.m_Records;
                        cashRegister.m_LastRec = item.m_LastRec;
                        cashRegister.m_Group = item.m_Group;
                        group.m_CashRegisters.Add(cashRegister);
                        // Cash register files are deleted from Sensor.workingDir as well.
                        File.Delete(Sensor.workingDir + "\\" + item.m_Serial + item.SETTINGS_FILE_EXT);
                    }
                }
            }

            // Only the first group named Unsorted is found and removed.
            Group unsortedGroup = Syrevex.CurrentSettings.m_Groups.Find(gr => gr.m_Name == unsortedGroupName);
            if (unsortedGroup != null)
            {
                Logger.WriteLine("Remove Unsorted group.");
                Syrevex.CurrentSettings.m_Groups.Remove(unsortedGroup);
            }

            Syrevex.CurrentSettings.m_Migrated = true;

            Logger.WriteLine("Mmigration finished.");

            Syrevex.CurrentSettings.Save();
        }


        /// <summary>
        /// Walks the tree depth first, subgroups before the group's own sensors; a group flagged
        /// VirtualSensor has its own sensors skipped, though its subgroups are still visited. Each
        /// sensor with m_Id_original 0 is changed in place into a marked copy: its id is saved in
        /// m_Id_original, m_Id becomes Sensor.lastId + 1, the name gets a "Copy of " prefix, the
        /// serial a "_copy" suffix, and m_index_copy goes up by one. Sensors already marked are not
        /// added again.
        /// </summary>
        private void GetSensors(Group group, List<Sensor> sensors)
        {
            foreach (Group grp in group.m_Groups)
            {
                GetSensors(grp, sensors);
            }
            if ((!group.VirtualSensor) && group.m_Sensors.Count > 0)
            {
                foreach (Sensor item in group.m_Sensors)
                {
                    if (item.m_Id_original == 0)
                    {
                        item.m_Id_original = item.m_Id;
                        item.m_Id = Sensor.lastId + 1;
                        item.Name = String.Format("Copy of {0}", item.Name);
                        item.m_Serial = item.m_Serial + "_copy";
                        item.m_index_copy = item.m_index_copy + 1;
                        sensors.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same marking as GetSensors to cash registers; their new id also comes from
        /// Sensor.lastId.
        /// </summary>
        private void GetCashRegisters(Group group, List<CashRegister> cashers)
        {
            foreach (Group grp in group.m_Groups)
            {
                GetCashRegisters(grp, cashers);
            }
            if ((!group.VirtualSensor) && group.m_CashRegisters.Count > 0)
            {
                foreach (CashRegister item in group.m_CashRegisters)
                {
                    if (item.m_Id_original == 0)
                    {
                        item.m_Id_original = item.m_Id;
                        item.m_Id = Sensor.lastId + 1;
                        item.Name = String.Format("Copy of {0}", item.Name);
                        item.m_Serial = item.m_Serial + "_copy";
                        item.m_index_copy = item.m_index_copy + 1;
                        cashers.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first occurrence of subStr: "123_copy" with "_copy" gives "123". When subStr
        /// is absent, IndexOf returns -1 and Remove throws ArgumentOutOfRangeException.
        /// </summary>
        private string SubStrDel(string str, string subStr)
        {
            var pos = str.IndexOf(subStr);
            str = str.Remove(pos, subStr.Length);
            return str;
        }

        #endregion

        public void StopTimers()
        {
            // Stops export checks and import polling; a worker that is already running is not
            // cancelled.
            autoExportTimer?.Stop();
            autoImportTimer?.Stop();
        }

        /// <summary>
        /// Drops the timer references without disposing them. Call StopTimers first. Start and
        /// StopTimers then do nothing, so an import that ends after a pause and a paused service's
        /// stop go through.
        /// </summary>
        public void CleanTimers()
        {
            autoExportTimer = null;
            autoImportTimer = null;
        }
    }
}
