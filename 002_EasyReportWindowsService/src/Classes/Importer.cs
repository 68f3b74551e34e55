/*
 * Runs the service's two timed jobs: importing device data from the configured FTP, network, local
 * and SensWeb locations, and exporting saved reports at set times of day. The import timer ticks
 * every 20 seconds. Once the next-import time has passed and the desktop application is not
 * running, it starts bgImporter, which reloads sensors and calls Download. The completion handler
 * then records the time, schedules the next import from ftpInterval and restarts the timer. The
 * export timer ticks every 2.5 seconds and starts exportWorker when the clock matches a configured
 * export time; each job waits while the other's worker is busy. A hidden marker file in the
 * working directory is written when an import starts and removed when it ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Shared;
using Desktop.Classes;
using Desktop.Languages;
using Desktop.Properties;
using Timer = System.Timers.Timer;

namespace EasyReportWindowsService.Classes
{
    class Importer
    {
        private SettingsReader settingsReader;
        /// <summary>
        /// Set by CheckFTPSettings on the timer thread and by Download on the worker thread. Each
        /// sets it to false before testing an entry, so it only holds the result of the latest
        /// check.
        /// </summary>
        private bool ftpSettingExist = false;
        private Timer autoImportTimer;
        private Timer autoExportTimer;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first tick after Start finds the time already passed
        /// and imports at once. Afterwards it is set to now plus ftpInterval seconds.
        /// </summary>
        private DateTime nextAutoImport;
        /// <summary>
        /// Set by Download when it begins and read by the completion handler to get the import's
        /// duration.
        /// </summary>
        private DateTime importTimeStart = DateTime.MinValue;
        private DateTime lastAutoExport = DateTime.MinValue;
        private List<Group> groupsForExport = new List<Group>();
        private List<Sensor> sensorsForExport = new List<Sensor>();
        private List<CashRegister> cashregistersForExport = new List<CashRegister>();
        /// <summary>
        /// _resetImportEvent is set each time an import completes; _resetExportEvent is set after
        /// every export tick, whether or not an export started.
        /// </summary>
        public AutoResetEvent _resetImportEvent = new AutoResetEvent(false);
        public AutoResetEvent _resetExportEvent = new AutoResetEvent(false);
        public BackgroundWorker bgImporter;
        public BackgroundWorker exportWorker;
        /// <summary>
        /// Held by both the import tick and the import completion handler, so the scheduling and
        /// marker-file steps of one never interleave with the other.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// Keeps two settings and language reloads from running at once; the import tick takes it
        /// while already holding lockObj.
        /// </summary>
        private object lockSettingsObj = new object();
        private Group m_RootGroup = new Group(0, "All", "");
        private const string unsortedGroupName = "Unsorted";
        /// <summary>
        /// Name of the empty marker file written in the working directory when an import starts,
        /// and deleted on completion or on the next tick.
        /// </summary>
        private const string importFileName = "serviceimport";

        public Importer()
        {
            settingsReader = new SettingsReader();
            // Settings and language are loaded before the timers exist, so the first tick already
            // finds CurrentSettings filled.
            SettingsAndLangugesLoading();
            Desktop.Classes.Settings.fromService = true;
            bgImporter = new BackgroundWorker();
            bgImporter.DoWork += bgImporter_Import;
            bgImporter.RunWorkerCompleted += bgImporter_ImportCompleted;
            // Created stopped; only Start begins the 20-second import checks.
            autoImportTimer = new Timer(20 * 1000) { AutoReset = true };
            for (int i = 0; i < 100000; i++)
                autoImportTimer.Elapsed -= autoImportTimer_Elapsed;
            autoImportTimer.Elapsed += autoImportTimer_Elapsed;
            exportWorker = new BackgroundWorker();
            exportWorker.DoWork += exportWorker_DoWork;
            // 15 * 1000 / 6 is integer arithmetic giving 2500 ms, so a one-minute export window
            // gets about 24 ticks.
            autoExportTimer = new Timer(15 * 1000 / 6) { AutoReset = true };
            autoExportTimer.Elapsed += autoExportTimer_Elapsed;
            // Unlike the import timer, the export timer starts here, so exports are checked from
            // construction on, before Start is called.
            autoExportTimer.Start();
        }

        public void SettingsAndLangugesLoading()
        {
            lock (lockSettingsObj)
            {
                // Languages are loaded before the settings are read, and the language is chosen
                // only after that, because the choice depends on the loaded groups.
                LangHelper.LoadLanguages();
                settingsReader.LoadSettings();
                #region My_Devices
                // The language comes from the stored name of the group whose m_IdName is
                // MyDevicesId; each known localized name maps to a code, e.g. "Mina enheter" gives
                // "se". Any other name, or no such group, gets SetLanguage() with no argument.
                Group myDevices = Syrevex.CurrentSettings.m_Groups.Find(gr => gr.m_IdName == Syrevex.MyDevicesId);
                if (myDevices != null)
                {
                    switch (myDevices.m_Name)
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
                else LangHelper.SetLanguage();
                #endregion
            }
        }

        public void Start()
        {
            autoImportTimer?.Start();
        }
        public void Stop()
        {
            autoImportTimer.Stop();
        }
        /// <summary>
        /// Runs on the export worker's thread and is started only by the export tick.
        /// </summary>
        private void exportWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SavedReportAutoExport();
        }

        private void autoExportTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // If the previous export or an import is still running, this tick is skipped
                // entirely, so import and export never overlap.
                if (!exportWorker.IsBusy && !bgImporter.IsBusy)
                {
                    // The times are copied to a list before the loop; only the hour and minute of
                    // each are used and the date part is ignored.
                    List<DateTime> dates = Syrevex.CurrentSettings.m_ExportTimes.ToList();
                    foreach (DateTime date in dates)
                    {
                        double hour = date.Hour;
                        double minute = date.Minute;
                        // Both sides are truncated to whole minutes, so d is 0 when the current
                        // minute equals the export minute. It is a multiple of 60 otherwise.
                        // Example: export at 14:30 and now 14:30:45 gives d = 0, so the export
                        // runs; at 14:29 d = 60, so it does not. An export time already started
                        // today is not started again by the later ticks of its minute.
                        DateTime exportTime = DateTime.Now.Date.AddHours(hour).AddMinutes(minute);
                        TimeSpan d = exportTime - DateTime.Now.Date.AddHours(DateTime.Now.TimeOfDay.Hours).AddMinutes(DateTime.Now.TimeOfDay.Minutes);
                        // Export is also skipped while the desktop application is running. If it
                        // runs through the whole export minute, that time is missed for the day:
                        // at 14:31 an export set for 14:30 gives d = -60.
                        if (d.TotalSeconds.IsBetween(0, 10) && lastAutoExport != exportTime && !CheckForEasyReportRunning())
                        {
                            lastAutoExport = exportTime;
                            exportWorker.RunWorkerAsync();
                            // Only one export starts per tick; the worker is then busy, so later
                            // ticks skip until it ends.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(ex.ToString());
            }
            finally
            {
                _resetExportEvent.Set();
            }
        }
        private void autoImportTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (lockObj)
            {
                try
                {
                    #region if busy
                    // d is taken before the busy check. A tick that finds either worker busy
                    // returns without reloading settings or logging.
                    TimeSpan d = nextAutoImport - DateTime.Now;
                    if (bgImporter.IsBusy || exportWorker.IsBusy) return;
                    #endregion
                    // Settings are reloaded on every tick that gets this far, so changed intervals
                    // and locations take effect without a restart.
                    SettingsAndLangugesLoading();
                    Logger.WriteLine("Time until next import: " + d.TotalSeconds);
                    string tempFileName = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
                    // Any marker left behind is removed on each tick; StartBackgroundImport writes
                    // a new one if an import starts now.
                    if (File.Exists(tempFileName)) File.Delete(tempFileName);
                    if (d.TotalSeconds <= 0)
                    {
                        // While the desktop application runs, no import starts and the timer keeps
                        // ticking.
                        if (!CheckForEasyReportRunning())
                        {
                            Logger.WriteLine("Import started.");
                            // The timer is stopped before the import begins;
                            // bgImporter_ImportCompleted starts it again.
                            Stop();
                            foreach (Group g in Syrevex.CurrentSettings.m_Groups)
                                Syrevex.SetupParents(g);
                            CheckFTPSettings();
                        }
                        // IsBusy is already true once RunWorkerAsync has been called. So this
                        // schedules the next import only when none started, e.g. while the desktop
                        // application runs; a started import is scheduled by the completion
                        // handler. With ftpInterval 0, nextAutoImport stays in the past and every
                        // tick tries again.
                        if (!bgImporter.IsBusy)
                        {
                            if (Syrevex.CurrentSettings.ftpInterval > 0)
                            {
                                nextAutoImport = DateTime.Now.AddSeconds((double)Syrevex.CurrentSettings.ftpInterval);
                                Logger.WriteLine(string.Format("Next import: {0}", nextAutoImport.ToShortTimeString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any failure, the error is logged, the timer, which the import start may
                    // have stopped, runs again, settings are reloaded and the marker is removed,
                    // so the next tick starts from a known state.
                    Logger.WriteLine(ex.ToString());
                    Start();
                    SettingsAndLangugesLoading();
                    string tempFileName = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
                    if (File.Exists(tempFileName)) File.Delete(tempFileName);
                }
                finally
                {
                }
            }
        }

        #region Importer
        /// <summary>
        /// Runs on the worker thread. It clears the shared cash register and sensor lists, reloads
        /// sensors for every top-level group except Unsorted, then downloads from each location.
        /// </summary>
        private void bgImporter_Import(object sender, DoWorkEventArgs e)
        {
            Logger.WriteLine("Start background import.");
            Syrevex.cashRegistersList.Clear();
            Syrevex.sensorsList.Clear();
            foreach (var item in Syrevex.CurrentSettings.m_Groups)
            {
                if (item.m_Name != unsortedGroupName)
                    Syrevex.LoadSensors(item);
            }
            // Download catches its own exceptions, so e.Error in the completion handler only
            // reports failures from the steps above.
            Download();
            Thread.Sleep(100);
        }
        private void bgImporter_ImportCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Without a synchronization context, as in a service, RunWorkerCompleted is raised on
            // a thread-pool thread and could run at the same time as a timer tick.
            lock (lockObj)
            {
                try
                {
                    Language lang = LangHelper.CurrentLanguage;
                    TimeSpan importTime = DateTime.Now.Subtract(importTimeStart);
                    // Only the hours, minutes and seconds of the duration are shown. An import
                    // lasting longer than a day loses the days. A failed import is logged and
                    // leaves the last import time as it was.
                    if (e.Error != null)
                        Logger.WriteLine(e.Error.ToString());
                    else
                        Syrevex.CurrentSettings.lastImportTime = string.Format(lang.siMessage + ": {0}." + lang.lbLastImport[1] + " {1:00}:{2:00}:{3:00}.", DateTime.Now, importTime.Hours, importTime.Minutes, importTime.Seconds);
                    // Settings are saved whether or not the import failed.
                    Syrevex.CurrentSettings.Save();
                    string tempFileName = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
                    if (File.Exists(tempFileName)) File.Delete(tempFileName);
                    Logger.WriteLine("Import finished.");
                    #region CheckFtpSettings
                    // Example: ftpInterval 900 gives a next import 15 minutes from now; 0 or less
                    // leaves the old time, which has already passed.
                    if (Syrevex.CurrentSettings.ftpInterval > 0)
                    {
                        nextAutoImport = DateTime.Now.AddSeconds((double)Syrevex.CurrentSettings.ftpInterval);
                        Logger.WriteLine(string.Format("Next import: {0}", nextAutoImport.ToShortTimeString()));
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(ex.ToString());
                }
                finally
                {
                    // The timer is restarted even when ftpInterval is 0 or the handler hit an
                    // exception. The next tick will then import again right away.
                    Start();
                    _resetImportEvent.Set();
                }
            }
        }

        /// <summary>
        /// Exports each saved report flagged AutoExport, except those whose period is AllTime, one
        /// after another on the export worker thread.
        /// </summary>
        private void SavedReportAutoExport()
        {
            foreach (SavedReport r in Syrevex.CurrentSettings.SavedReports)
            {
                if (r.AutoExport)
                {
                    if (r.simpleCustomPeriod != SimpleCustomPeriods.AllTime)
                    {
                        InvisibleReportAutoExport.OpenSavedReport(r);
                    }
                }
            }
        }
        private void StartBackgroundImport()
        {
            // Returns without writing the marker or touching the timer if an import is already
            // running.
            if (bgImporter.IsBusy) return;

            string tempFileName = Path.Combine(Syrevex.GetWorkingDirectory(), importFileName);
            // The marker is an empty file marked hidden and temporary.
            File.WriteAllText(tempFileName, string.Empty);
            File.SetAttributes(tempFileName, FileAttributes.Hidden | FileAttributes.Temporary);
            // Ftp is passed as the worker argument, but bgImporter_Import does not read it.
            bgImporter.RunWorkerAsync(AutoImportOptions.Ftp);
            autoImportTimer.Stop();
        }
        /// <summary>
        /// True when any process has the name in Resources.AppName, compared exactly, case
        /// included.
        /// </summary>
        private bool CheckForEasyReportRunning()
        {
            IEnumerable<Process> processes = Process.GetProcesses().Where(p => p.ProcessName.Equals(Resources.AppName));
            return processes.Count() > 0;
        }
        /// <summary>
        /// A user counts as logged in only when currentUser exists and has a non-empty login.
        /// </summary>
        private bool CheckUser()
        {
            return (Syrevex.CurrentSettings.currentUser != null && !string.IsNullOrEmpty(Syrevex.CurrentSettings.currentUser.m_Login));
        }

        /// <summary>
        /// Only AdminSettings entries are checked for FTP settings. The first one that has them
        /// clears the devices list when a user is logged in, then starts the import. With none
        /// found, the import starts without clearing. Either way StartBackgroundImport is reached,
        /// so an import starts unless one is already running.
        /// </summary>
        private void CheckFTPSettings()
        {
            // Reset first, so a value left by the last download cannot stop the import below.
            ftpSettingExist = false;
            foreach (var i in Syrevex.CurrentSettings.ftpInfos)
            {
                ftpSettingExist = false;
                if (i.Type == AutoImportOptions.AdminSettings) ftpSettingExist = Syrevex.FtpSettingsExist(i);
                if (ftpSettingExist)
                {
                    if (CheckUser())
                        Syrevex.ClearDevicesList();
                    StartBackgroundImport();
                    break;
                }
            }
            if (!ftpSettingExist) StartBackgroundImport();
        }
        /// <summary>
        /// Works in two passes over ftpInfos. The first looks for an AdminSettings, NetWork or
        /// Local entry with admin settings, found by FtpSettingsExist or by an AdminSettings.dat
        /// file in its directory; it stops at the first one and, if found, clears the devices list
        /// once before anything is imported. The second pass imports from each entry in order.
        /// </summary>
        private void Download()
        {
            try
            {
                #region if exists ftp - should be the first & should be only one
                // Timing starts here, so the duration shown later covers the download but not the
                // sensor reload done before it.
                importTimeStart = DateTime.Now;
                foreach (var i in Syrevex.CurrentSettings.ftpInfos)
                {
                    if (i.Type == AutoImportOptions.AdminSettings ||
                        i.Type == AutoImportOptions.NetWork ||
                        i.Type == AutoImportOptions.Local)
                    {
                        ftpSettingExist = false;
                        if (i.Type == AutoImportOptions.AdminSettings) ftpSettingExist = Syrevex.FtpSettingsExist(i);
                        if (i.Type == AutoImportOptions.Local || i.Type == AutoImportOptions.NetWork)
                            ftpSettingExist = File.Exists(Path.Combine(i.Directory, "AdminSettings.dat"));
                        if (ftpSettingExist)
                        {
                            break;
                        }
                    }
                }
                if (ftpSettingExist) //a single ftp should only exist. this clears my devices list in case there is an ftp
                    Syrevex.ClearDevicesList();
                #endregion
                #region now for each import location and/or ftp
                foreach (var i in Syrevex.CurrentSettings.ftpInfos)
                {
                    // AdminSettings entries with settings and a logged-in user download settings
                    // for that user. AdminSettings entries without settings, and every Ftp entry,
                    // go through FtpImport with the entry's own host, login, password, directory
                    // and passive flag. An AdminSettings entry with settings but no user imports
                    // nothing.
                    if (i.Type == AutoImportOptions.AdminSettings || i.Type == AutoImportOptions.Ftp)
                    {
                        ftpSettingExist = false;
                        if (i.Type == AutoImportOptions.AdminSettings) ftpSettingExist = Syrevex.FtpSettingsExist(i);
                        // This branch is never true inside the AdminSettings/Ftp block, so for Ftp
                        // entries ftpSettingExist stays false.
                        if (i.Type == AutoImportOptions.Local || i.Type == AutoImportOptions.NetWork)
                            ftpSettingExist = File.Exists(Path.Combine(i.Directory, "AdminSettings.dat"));

                        if (ftpSettingExist)
                        {
                            Logger.WriteLine("FTP settings exists.");
                            if (CheckUser())
                            {
                                Logger.WriteLine("Current user login: " + Syrevex.CurrentSettings.currentUser.m_Login);
                                Syrevex.DownloadSettingsWithFtp(Syrevex.CurrentSettings.currentUser, i);
                            }
                        }
                        else
                        {      
                            Logger.WriteLine("No FTP settings exists.");
                            Syrevex.FtpImport(i.Host, i.Login, i.Password, i.Directory, i.Passive);
                        }
                    }
                    else if (i.Type == AutoImportOptions.Local || i.Type == AutoImportOptions.NetWork)
                    {
                        // currentUser is passed here without the CheckUser test.
                        Syrevex.LocalResourceImport(i.Directory, Syrevex.CurrentSettings.currentUser);
                        Logger.WriteLine("Local/Network Resource synchronization completed.");
                    }
                    else if (i.Type == AutoImportOptions.SensWeb)
                        Syrevex.SensWebImport(i);

                    // Parent links are rebuilt for all groups after every entry, so devices or
                    // groups added by this entry have their parents set before the next one.
                    foreach (var g in Syrevex.CurrentSettings.m_Groups)
                        Syrevex.SetupParents(g);
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Download errors go to the Windows Application event log, not to service.log.
                // They are written as Error with event id 101.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    // An exception stops the remaining entries for this run. The worker still
                    // completes without an error, so the completion handler records a finished
                    // import.
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Error in download: " + ex.ToString(), EventLogEntryType.Error, 101, 1);
                }
            }
        }
        
        /// <summary>
        /// Moves devices into the tree under a My Devices group. Sensors and cash registers found
        /// outside the My Devices, All Sensors, All Cash Registers and Unsorted top-level groups,
        /// plus the cash registers under Unsorted, are first marked as copies. Each is then rebuilt
        /// as a new object in the All Sensors or All Cash Registers child of My Devices, with its
        /// old name, serial and id restored. Finally the Unsorted group is removed, m_Migrated is
        /// set and the settings are saved.
        /// </summary>
        private void UploadNewTree()
        {
            Logger.WriteLine("Start migration.");
            List<Sensor> sensors = new List<Sensor>();
            List<CashRegister> cashers = new List<CashRegister>();
   
            bool devicesGroupFound = false;
            bool sensorsGroupFound = false;
            bool cashRegistersGroupFound = false;

            LangHelper.LoadLanguages();
            // The language is reset to the default first, so loaded_language supplies that
            // language's group names for every comparison below.
            LangHelper.SetLanguage();
            Devices loaded_language = new Devices();
            Logger.WriteLine("Load current language: ");

            //If group with native devices exists - just rename it, otherwise create new group
            foreach (var group in Syrevex.CurrentSettings.m_Groups)
            {//m_IdName - id of group even if group was renamed
                // The group is matched by current name or by stored id; the first match is renamed
                // to this language's name.
                if (group.m_Name == loaded_language.MyDevices || group.m_IdName == Syrevex.MyDevicesId)
                {
                    group.m_Name = loaded_language.MyDevices;
                    devicesGroupFound = true;
                    break;
                }
            }
            if (!devicesGroupFound)
            {
                Logger.WriteLine("My Devices group is not exists.");
                Group myDev = new Group(0, loaded_language.MyDevices, "");
                myDev.m_IdName = Syrevex.MyDevicesId;
                Syrevex.CurrentSettings.m_Groups.Add(myDev);
            }

            foreach (var group in Syrevex.FindByName(loaded_language.MyDevices).m_Groups)
            {
                if (group.m_Name == loaded_language.AllSensors)
                {
                    group.m_IdName = Syrevex.AllSensorsId;
                    sensorsGroupFound = true;
                }
                if (group.m_Name == loaded_language.AllCashRegisters)
                {
                    group.m_IdName = Syrevex.AllCashRegistersId;
                    cashRegistersGroupFound = true;
                }
            }


            // Only top-level groups are filtered by name; GetSensors and GetCashRegisters recurse
            // into their children. Unsorted gives cash registers but not sensors.
            foreach (var item in Syrevex.CurrentSettings.m_Groups)
            {
                if (item.m_Name != loaded_language.AllSensors && item.m_Name != loaded_language.AllCashRegisters &&
                    item.m_Name != loaded_language.MyDevices && item.m_Name != unsortedGroupName)
                {
                    GetSensors(item, sensors);
                    GetCashRegisters(item, cashers);
                }
                else if (item.m_Name == unsortedGroupName)
                {
                    GetCashRegisters(item, cashers);
                }
            }
            if (!sensorsGroupFound)
            {
                Logger.WriteLine("All Sensors group is not exists.");
                Group allSensors = new Group(0, loaded_language.AllSensors, "");
                allSensors.m_IdName = Syrevex.AllSensorsId;
            }
            if (!cashRegistersGroupFound)
            {
                Logger.WriteLine("All CashRegisters group is not exists.");
                Group allCashRegisters = new Group(0, loaded_language.AllCashRegisters, "");
                allCashRegisters.m_IdName = Syrevex.AllCashRegistersId;
            }

            // Devices go only into children of My Devices named exactly All Sensors or All Cash
            // Registers in this language.
            foreach (var g in Syrevex.FindByName(loaded_language.MyDevices).m_Groups)
            {
                if (sensors.Count > 0)
                {
                    if (g.m_Name == loaded_language.AllSensors)
                    {
                        foreach (Sensor sen in sensors)
                        {
                            Sensor newSensor = new Sensor()
                            {
                                m_Negative = sen.m_Negative,
                                m_Bidirectional = sen.m_Bidirectional,
                                Name = sen.Name
                            };
                            // The markers added by GetSensors are stripped: "Copy of Pump" becomes
                            // "Pump" and serial "S1_copy" becomes "S1". The id saved in
                            // m_Id_original is restored.
                            newSensor.Name = SubStrDel(newSensor.Name, "Copy of ");
                            newSensor.m_Serial = sen.m_Serial;
                            newSensor.m_Serial = SubStrDel(newSensor.m_Serial, "_copy");

                            newSensor.m_Id = sen.m_Id_original;
                            newSensor.m_Id_original = 0;
                            newSensor.m_Records = sen.m_Records;
                            newSensor.m_LastRec = sen.m_LastRec;
                            newSensor.m_Group = sen.m_Group;
                            // Names starting with A4 or B4 go into a child group named without the
                            // first letter. So "A4Flow" and "B4Flow" share one group "4Flow",
                            // created on first use and flagged DualSensor.
                            if (newSensor.m_Name.StartsWith("B4") || newSensor.m_Name.StartsWith("A4"))
                            {
                                string groupName = newSensor.m_Name.Remove(0, 1);
                                Group groupFound = Syrevex.FindByName(groupName, g.m_Groups);
                                if (groupFound == null)
                                {
                                    groupFound = new Group(0, groupName, "A group for dual-direction sensor"); 
                                    groupFound.DualSensor = true;
                                    groupFound.m_Sensors.Add(newSensor);
                                    g.m_Groups.Add(groupFound);
                                }
                                else
                                    groupFound.m_Sensors.Add(newSensor);
                            }
                            else
                                g.m_Sensors.Add(newSensor);
                            // The file deleted is named after the marked serial, e.g. "S1_copy"
                            // plus SETTINGS_FILE_EXT in Sensor.workingDir.
                            File.Delete(Sensor.workingDir + "\\" + sen.m_Serial + sen.SETTINGS_FILE_EXT);
                        }
                    }

                }
                if (cashers.Count > 0)
                { 
                    if (g.m_Name == loaded_language.AllCashRegisters)
                    {
                        foreach (CashRegister cash in cashers)
                        {
                            CashRegister newCashRegister = new CashRegister();
                            newCashRegister.m_Negative = cash.m_Negative;
                            newCashRegister.m_Bidirectional = cash.m_Bidirectional;
                            newCashRegister.Name = cash.Name;
                            newCashRegister.Name = SubStrDel(newCashRegister.Name, "Copy of ");
                            newCashRegister.m_Serial = cash.m_Serial;
                            newCashRegister.m_Serial = SubStrDel(newCashRegister.m_Serial, "_copy");

                            newCashRegister.m_Id = cash.m_Id_original;
                            newCashRegister.m_Id_original = 0;
                            newCashRegister.m_Records = cash.m_Records;
                            newCashRegister.m_LastRec = cash.m_LastRec;
                            newCashRegister.m_Group = cash.m_Group;

                            g.m_CashRegisters.Add(newCashRegister);
                            File.Delete(Sensor.workingDir + "\\" + cash.m_Serial + cash.SETTINGS_FILE_EXT);
                        }
                    }
                }

            }

            // Only a top-level group named Unsorted is removed, together with whatever it still
            // holds.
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
        /// Walks depth first, children before the group itself. A group flagged VirtualSensor gives
        /// none of its own sensors, but its child groups are still visited. Only sensors with
        /// m_Id_original 0 are taken, and each is marked in place, e.g. id 7, "Pump", "S1" becomes
        /// m_Id_original 7, "Copy of Pump", "S1_copy". So no sensor is collected twice, and the new
        /// id is Sensor.lastId + 1.
        /// </summary>
        private void GetSensors(Group group, List<Sensor> sensors)
        {
            foreach (Group g in group.m_Groups)
                GetSensors(g, sensors);
            if (!group.VirtualSensor)
            {
                if (group.m_Sensors.Count > 0)
                {
                    foreach (Sensor sensor in group.m_Sensors)
                    {
                        if (sensor.m_Id_original == 0)
                        {
                            sensor.m_Id_original = sensor.m_Id;
                            sensor.m_Id = Sensor.lastId + 1;
                            sensor.Name = string.Format("Copy of {0}", sensor.Name);
                            sensor.m_Serial = sensor.m_Serial + "_copy";
                            sensor.m_index_copy++;
                            sensors.Add(sensor);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same walk and marking as GetSensors, applied to cash registers; the new id also comes
        /// from Sensor.lastId.
        /// </summary>
        private void GetCashRegisters(Group group, List<CashRegister> cashers)
        {
            foreach (Group g in group.m_Groups)
                GetCashRegisters(g, cashers);
            if (!group.VirtualSensor)
            {
                if (group.m_CashRegisters.Count > 0)
                {
                    foreach (CashRegister cashRegister in group.m_CashRegisters)
                    {
                        if (cashRegister.m_Id_original == 0)
                        {
                            cashRegister.m_Id_original = cashRegister.m_Id;
                            cashRegister.m_Id = Sensor.lastId + 1;
                            cashRegister.Name = string.Format("Copy of {0}", cashRegister.Name);
                            cashRegister.m_Serial = cashRegister.m_Serial + "_copy";
                            cashRegister.m_index_copy++;
                            cashers.Add(cashRegister);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Removes the first occurrence of subStr. subStr must occur in str, since IndexOf returns
        /// -1 otherwise and Remove throws ArgumentOutOfRangeException. The migration only passes
        /// names and serials that GetSensors or GetCashRegisters marked.
        /// </summary>
        private string SubStrDel(string str,string subStr)
        {
            int i = str.IndexOf(subStr);
            str = str.Remove(i, subStr.Length);
            return str;
        }
        #endregion
        #region Timer control
        /// <summary>
        /// Stops both timers without disposing them. Only the import timer can run again, through
        /// Start or the finally block of an import that completes later; the export timer stays
        /// stopped for the life of this object.
        /// </summary>
        public void StopTimers()
        {
            autoExportTimer?.Stop();
            autoImportTimer?.Stop();
        }
        /// <summary>
        /// The timers are dropped without being disposed. Stop after this would throw; Start and
        /// StopTimers do nothing, so an import that ends after a pause and a paused service's
        /// stop go through.
        /// </summary>
        public void CleanTimers()
        {
            autoExportTimer = null;
            autoImportTimer = null;
        }
        #endregion
    }
}
