/*
 * Keeps the application's configuration and persists it as XML, either as a plain file or
 * encrypted through Crypto. A constructor picks the route by file extension: plain files go to
 * LoadXML, encrypted ones through LoadDAT, which decrypts to a temporary XML file and hands it to
 * LoadXML, and a missing or unknown file gets defaults written by NewSettings. LoadXML
 * deserializes into a second instance and copies chosen fields onto this one, while Save
 * serializes the whole object back under a per-instance lock. The first load pushes the stored
 * sensor and group id counters into the statics Sensor.lastId and Group.lastId, and every save
 * reads them back. LoadFTPSetting and SaveFTPSetting exchange a subset of fields through a
 * separate encrypted file, and the Shared namespace adds an alarm text-and-sound pair and a
 * delimiter table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Data.SQLite;
using System.Threading;
using System.Xml;
using Shared;

namespace Desktop.Classes
{
    public class Settings
    {
        /// <summary>
        /// Element names in the file differ from field names, so renaming a field keeps existing
        /// files readable, while changing an XmlElement name leaves that value at its default when
        /// an existing file loads.
        /// </summary>
        [XmlElement("option1")]
        public bool m_AutoTimeDateSync = true;
        [XmlElement("option2")]
        public bool m_ClearAfterReading = true;
        [XmlElement("isBlock")]
        public bool m_block = false;
        [XmlElement("isMigrated")]
        public bool m_Migrated = false;
        [XmlElement("periodFrom")]
        public DateTime m_PeriodFrom;
        [XmlElement("periodTo")]
        public DateTime m_PeriodTo;
        [XmlElement("notifPeriodFrom")]
        public DateTime m_NotificationPeriodFrom;
        [XmlElement("notifPeriodTo")]
        public DateTime m_NotificationPeriodTo;
        [XmlElement("notifCustomPeriod")]
        public string m_NotificatgionCustomPeriod = "manualRadioButton";
        [XmlElement("notifReportSensors")]
        public string m_NotificationSensors = "allSensorsRadioButton";
        [XmlElement("notifBuildType")]
        public string m_NotificationBuildType = "usePeriodRadioButton";
        [XmlElement("selectedNotifType")]
        public int m_SelectedNotificatinonType = 0;
        [XmlElement("dataPath")]
        public string m_DataPath;
        [XmlElement("updateFreq")]
        public int m_SensorUpdateFreq = 1;
        [XmlElement("Groups")]
        public List<Group> m_Groups;
        [XmlElement("markRed")]
        public bool m_MarkSensorsRed = true;
        /// <summary>
        /// Not stored; LoadXML sets it to true on every load.
        /// </summary>
        [XmlIgnore]
        public bool tmp_MarkSensorsRed = true;
        [XmlElement("ftpInterval")]
        public decimal ftpInterval = 600;
        [XmlElement("ftpHost")]
        public string ftpHost;
        [XmlElement("ftpDir")]
        public string ftpDir;
        [XmlElement("ftpUser")]
        public string ftpUser;
        /// <summary>
        /// LoadXML takes the host, directory, user and password as the file holds them, so the FTP
        /// upload can use them. Save writes these fields exactly as they are held.
        /// </summary>
        [XmlElement("ftpPass")]
        public string ftpPass;
        [XmlElement("visitorsLimit")]
        public decimal visitorsLimit = 100;
        [XmlElement("collectionInterval")]
        public decimal collectionInterval = 0;
        [XmlElement("secret")]
        public string lockPass;
        [XmlElement("id")]
        public string clientID;
        [XmlElement("usePassword")]
        public bool m_PasswordProtection;
        [XmlElement("showSensorsData")]
        public bool m_ShowSensorsData;
        [XmlElement("ftpFunctionality")]
        public bool ftpFunc;
        [XmlElement("autoImport")]
        public AutoImportOptions autoImport;
        [XmlElement("autoExport")]
        public AutoExportOptions autoExport;
        [XmlElement("autoExportPath")]
        public string autoExportPath;
        [XmlElement("locResPath")]
        public string localNetworkResourcePath;
        [XmlElement("alarmThreshold")]
        public decimal alarmThreshold;
        [XmlElement("sensorQueryInterval")]
        public decimal sensorQueryInterval;
        [XmlElement("showBatteryIcon")]
        public bool showBatteryIcon;
        [XmlElement("showDigitsOnChart")]
        public bool showDigitsOnChart;
        /// <summary>
        /// This boolean is read into the temporary instance, but LoadXML copies only the integer
        /// mode below, so on this instance it stays false after a load.
        /// </summary>
        [XmlElement("beepWhenCrossing")]
        public bool beepWhenCrossing_obsolete = false;
        [XmlElement("beepWhenCrossingMode")]
        public int beepWhenCrossing = 0;
        [XmlElement("enableManualCollector")]
        public bool enableManualCollector = true;
        [XmlElement("eraseCollectorAfterReading")]
        public bool eraseCollectorAfterReading = false;
        [XmlElement("showNotifyOnly")]
        public bool showNotifyOnly;
        [XmlElement("ftpCredentials")]
        public List<FtpInfo> ftpInfos = new List<FtpInfo>();
        [XmlElement("windowsMemory")]
        public List<WindowInfo> windowsMemory = new List<WindowInfo>();
        /// <summary>
        /// Without XmlElement these serialize under their field names, alarmDirA and alarmDirB, and
        /// LoadXML copies each object whole.
        /// </summary>
        public AgentAlarm alarmDirA = new AgentAlarm();
        public AgentAlarm alarmDirB = new AgentAlarm();
        [XmlElement("updateHostServer")]
        public string updateHttpHost = "http://updates.example/downloads/autoupdates/";

        /// <summary>
        /// Chooses Save's branch, encrypted or plain, and stops LoadXML from taking a decrypted
        /// temporary file as m_Path; constructors set it before loading. Being private,
        /// XmlSerializer neither writes nor reads it.
        /// </summary>
        private bool fileEncrypted = false;
        /// <summary>
        /// The file Save writes, and the folder that receives the reset log.
        /// </summary>
        private string m_Path;
        [XmlElement("appLangauge")]
        public string appLangauge = "en";
        [XmlElement("SavedReports")]
        public List<SavedReport> SavedReports = new List<SavedReport>();
        [XmlElement("LiveReportsSta")]
        public List<LiveReportUnit> LiveReports = new List<LiveReportUnit>();

        /// <summary>
        /// Save fills this from Group.lastId, and only the first load in the process pushes it back
        /// into that static.
        /// </summary>
        [XmlElement("lastGroupId")]
        public uint lastGroupId = 0;
        [XmlElement("lastSensorId")]
        public uint lastSensorId = 0;
        [XmlElement("lastCashRegisterId")]
        public uint lastCashRegisterId = 0;
        [XmlElement("StartOfDay")]
        public int StartOfDay = 0;
        [XmlElement("StartOfDayMinutes")]
        public int StartOfDayMinutes = 0;

        /// <summary>
        /// Process-wide switch: while true, Save returns without writing anything, whichever
        /// instance calls it.
        /// </summary>
        [XmlIgnore]
        public static bool fromService = false;
        /// <summary>
        /// Process-wide: set by the first successful LoadXML, after which later loads no longer
        /// push StartOfDay and the id counters into Sensor and Group.
        /// </summary>
        private static bool SettingsLoaded = false;

        [XmlElement("InvertDirection")]
        public bool InvertDirection = false;

        [XmlElement("AutoFullScreen")]
        public bool AutoFullScreen = false;

        public List<SensorFile> sensorFiles;

        [XmlElement("timeProfileIndex")]
        public int timeProfileIndex = 1;
        [XmlElement("lastImportTime")]
        public string lastImportTime = "";

        [XmlElement("CashRegisterImportFormats")]
        public List<CashRegisterImportFormat> crImportFormats = new List<CashRegisterImportFormat>();

        [XmlElement("SelectedFromatIndex")]
        public int selectedFormatIndex = 4;

        [XmlElement("dateExportFormats")]
        public string dateExportFormat = "";

        [XmlElement("timeExportFormats")]
        public string timeExportFormat = "";

        [XmlElement("numberFormat")]
        public string numberFormat = "";

        [XmlElement("OverwriteSavedReports")]
        public bool overwriteSavedReports = true;

        /// <summary>
        /// Not stored, so a deserialized instance holds its initializer true here, and LoadXML
        /// copies that true across.
        /// </summary>
        [XmlIgnore]
        public bool enableBackgroundImport = true;

        public List<string> importedFilesTable;

        [XmlElement("enableAutoUpdate")]
        public bool autoUpdateEnabled;

        /// <summary>
        /// Written by Save but not copied by LoadXML; only LoadFTPSetting takes it from a file.
        /// </summary>
        public bool hideRevenueDecimals = true;

        /// <summary>
        /// Not stored; LoadDAT sets it after a failed decrypt, and a successful LoadXML clears it.
        /// </summary>
        [XmlIgnore]
        public bool isSettingsReset = false;

        [XmlElement("currentUser")]
        public User currentUser;

        [XmlElement("simpleCustomPeriod")]
        public SimpleCustomPeriods m_simpleCustomPeriod = SimpleCustomPeriods.NonSet;
        
        public bool forceUpdateDevTree = false;

        public bool forceUpdateSettings = false;

        [XmlElement("lastModified")]
        public DateTime lastModified;

        [XmlElement("reportPeriodTabIndex")]
        public int reportPeriodTabIndex = 0;

        [XmlElement("showMyReports")]
        public bool showMyReportsOnStart = true;

        [XmlElement("ExportTimes")]
        public List<DateTime> m_ExportTimes = new List<DateTime>();

        [XmlElement("SkipVersion")]
        public string SkipVersion;

        [XmlElement("ApiKeys")]
        public XmlSerializableDictionary<string, string> apiKeys = new XmlSerializableDictionary<string, string>();

        /// <summary>
        /// Reads an XML settings file and applies it to this instance. The file is deserialized
        /// into a separate Settings object built through the parameterless constructor, then the
        /// listed fields are copied across; any field not copied keeps its current value. If
        /// deserializing or copying throws, the exception is logged, the file closed and
        /// NewSettings overwrites m_Path with defaults.
        /// </summary>
        private void LoadXML(string FileName)
        {
            FileStream fs = null;
            XmlSerializer serializer;
            Settings tmp;
            XmlReader reader = null;
            var settings = new XmlReaderSettings();
            // Characters not allowed in XML make the reader throw during deserialization, which
            // ends in the reset branch below.
            settings.CheckCharacters = true;
            // When called from LoadDAT, FileName is the temporary decrypted copy; leaving m_Path
            // as LoadDAT set it makes saves and any reset go back to the encrypted file.
            if (!fileEncrypted)
            {
                m_Path = FileName;
            }
            serializer = new XmlSerializer(GetType());
            try
            {
                fs = new FileStream(FileName, FileMode.Open);
                Console.WriteLine("Settings file opened successfully.");
                reader = XmlReader.Create(fs, settings);
            }
            catch (Exception ex)
            {
                if (fs != null)
                {
                    reader.Close();
                    fs.Close();
                }
                Console.WriteLine("Settings file open failed.");
                WriteSettingsException(ex, "LoadXML1");
            }
            try
            {
                // The copy below goes field by field; a newly persisted field needs a line here,
                // or Save writes it but the next load drops it.
                tmp = (Settings)serializer.Deserialize(reader);
                m_Groups        = tmp.m_Groups;
                m_block         = tmp.m_block;
                m_Migrated      = tmp.m_Migrated;
                m_AutoTimeDateSync = tmp.m_AutoTimeDateSync;
                m_ClearAfterReading = tmp.m_ClearAfterReading;
                m_PeriodFrom    = tmp.m_PeriodFrom;
                m_PeriodTo      = tmp.m_PeriodTo;
                m_NotificationPeriodFrom = tmp.m_NotificationPeriodFrom;
                m_NotificationPeriodTo = tmp.m_NotificationPeriodTo;
                m_NotificatgionCustomPeriod = tmp.m_NotificatgionCustomPeriod;
                m_NotificationSensors = tmp.m_NotificationSensors;
                m_NotificationBuildType = tmp.m_NotificationBuildType;
                m_SelectedNotificatinonType = tmp.m_SelectedNotificatinonType;
                m_MarkSensorsRed = tmp.m_MarkSensorsRed;
                m_SensorUpdateFreq = tmp.m_SensorUpdateFreq;
                // Clamps the update frequency to at least 1: a stored 0 or -5 becomes 1, a stored
                // 3 stays 3; the assignment just above is overwritten.
                m_SensorUpdateFreq  = (tmp.m_SensorUpdateFreq  <= 0) ? (1) : (tmp.m_SensorUpdateFreq );
                m_DataPath      = tmp.m_DataPath;
                // Both red-marking flags are forced true whatever the file holds.
                tmp_MarkSensorsRed = true;
                m_MarkSensorsRed = true;

                ftpHost = tmp.ftpHost;
                ftpDir = tmp.ftpDir;
                ftpInterval = tmp.ftpInterval;
                ftpUser = tmp.ftpUser;
                ftpPass = tmp.ftpPass;
                collectionInterval = tmp.collectionInterval;
                lockPass = tmp.lockPass; clientID = tmp.clientID; m_PasswordProtection = tmp.m_PasswordProtection; m_ShowSensorsData = tmp.m_ShowSensorsData;
                sensorQueryInterval = tmp.sensorQueryInterval; alarmThreshold = tmp.alarmThreshold; showBatteryIcon = tmp.showBatteryIcon;
                ftpFunc = tmp.ftpFunc;
                localNetworkResourcePath = tmp.localNetworkResourcePath;
                autoImport = tmp.autoImport;
                showDigitsOnChart = tmp.showDigitsOnChart;
                autoExport = tmp.autoExport;
                autoExportPath = tmp.autoExportPath;
                beepWhenCrossing = tmp.beepWhenCrossing;
                enableManualCollector = tmp.enableManualCollector;
                eraseCollectorAfterReading = tmp.eraseCollectorAfterReading;
                ftpInfos = tmp.ftpInfos;
                windowsMemory  = tmp.windowsMemory ;
                sensorFiles = tmp.sensorFiles;
                showNotifyOnly = tmp.showNotifyOnly;
                alarmDirA = tmp.alarmDirA;
                alarmDirB = tmp.alarmDirB;
                appLangauge = tmp.appLangauge;
                SavedReports = tmp.SavedReports;

                lastSensorId = tmp.lastSensorId;
                lastGroupId = tmp.lastGroupId;
                lastCashRegisterId = tmp.lastCashRegisterId;

                InvertDirection = tmp.InvertDirection;

                StartOfDayMinutes = tmp.StartOfDayMinutes;

                visitorsLimit = tmp.visitorsLimit;

                AutoFullScreen = tmp.AutoFullScreen;

                autoUpdateEnabled = tmp.autoUpdateEnabled;

                currentUser = tmp.currentUser;

                lastModified = tmp.lastModified;

                timeProfileIndex = tmp.timeProfileIndex;

                lastImportTime = tmp.lastImportTime;

                // Only the first successful load in the process seeds StartOfDay and the static
                // counters; a second Settings loaded later keeps StartOfDay at 0 and leaves Sensor
                // and Group untouched.
                if (!SettingsLoaded)
                {
                    SettingsLoaded = true;
                    StartOfDay = tmp.StartOfDay;
                    Sensor.StartOfDay = tmp.StartOfDay;
                    // Save copies these statics back into lastSensorId and lastGroupId before
                    // writing, so the counters round-trip through the file.
                    Sensor.lastId = this.lastSensorId;
                    Group.lastId = this.lastGroupId;
                }

                LiveReports = tmp.LiveReports;

                isSettingsReset = false;

                enableBackgroundImport = tmp.enableBackgroundImport;

                crImportFormats = tmp.crImportFormats;
                selectedFormatIndex = tmp.selectedFormatIndex;

                dateExportFormat = tmp.dateExportFormat;
                timeExportFormat = tmp.timeExportFormat;

                numberFormat = tmp.numberFormat;

                m_simpleCustomPeriod = tmp.m_simpleCustomPeriod;

                overwriteSavedReports = tmp.overwriteSavedReports;

                reportPeriodTabIndex = tmp.reportPeriodTabIndex;

                m_ExportTimes = tmp.m_ExportTimes;

                showMyReportsOnStart = tmp.showMyReportsOnStart;
                apiKeys = tmp.apiKeys;
                SkipVersion = tmp.SkipVersion;

                Console.WriteLine("Settings successfully applied");
            }
            catch (Exception ex)
            {
                WriteSettingsException(ex, "LoadXML2");
                Console.WriteLine("Error occurred while applying settings");

                m_Groups = new List<Group>();

                // Save inside NewSettings overwrites the file at m_Path with defaults, so the file
                // read here is closed first.
                if (fs != null)
                {
                    reader.Close();
                    fs.Close();
                    fs = null;
                }
                // For a .dat load m_Path is still the encrypted path, so the defaults are
                // encrypted back over it rather than written to the temporary copy.
                NewSettings(m_Path);
            }
            finally
            {
                // The reset branch sets fs to null after closing it, so the stream is not closed a
                // second time here.
                if (fs != null)
                {
                    reader.Close();
                    fs.Flush();
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Decrypts an encrypted settings file to a temporary XML file beside m_Path, loads it with
        /// LoadXML and deletes it. With one argument, FileName is both the file read and the save
        /// target; with two, FileName only becomes m_Path and Path is the file decrypted. If
        /// decryption or file handling throws, the temporary file is removed, the error logged,
        /// defaults written over the file that was read, and isSettingsReset set; a deserialize
        /// failure inside LoadXML is handled there through its own NewSettings call.
        /// </summary>
        private void LoadDAT(string FileName, string Path = null)
        {
            m_Path = FileName;

            //decrypt
            string DecryptName = this.m_Path + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + ".xml";

            // A leftover file with the same name is removed before decrypting into it.
            if (File.Exists(DecryptName))
            {
                File.Delete(DecryptName);
            }
            try
            {
                if (Path == null)
                    Crypto.DecryptFile(FileName, DecryptName);
                else
                    Crypto.DecryptFile(Path, DecryptName);
                Console.WriteLine("Settings file decrypted successfully.");
                LoadXML(DecryptName);

                //delete temp xml files
                File.Delete(DecryptName);
            }
            catch (Exception ex)
            {
                if (File.Exists(DecryptName))
                    File.Delete(DecryptName);
                WriteSettingsException(ex, "LoadDAT");
                Console.WriteLine("Settings file decryption failed.");
                if (Path == null)
                    NewSettings(FileName);
                else
                    NewSettings(Path);
                isSettingsReset = true;
            }
        }

        /// <summary>
        /// Starts a fresh configuration at FileName: it empties groups and the imported files list,
        /// turns auto update on and saves. Every other field keeps the value it already has, which
        /// on a new instance is its initializer; while fromService is true nothing is written.
        /// </summary>
        private void NewSettings(string FileName)
        {
            m_Groups = new List<Group>();
            importedFilesTable = new List<string>();
            //for new installation
            m_Path = FileName;
            autoUpdateEnabled = true;
            Save();
        }

        private object thisLock = new object();

        /// <summary>
        /// XmlSerializer builds instances through this constructor during LoadXML and
        /// LoadFTPSetting, so it must not load or save anything.
        /// </summary>
        public Settings() { }
        /// <summary>
        /// A missing file gets defaults written at path, encrypted unless the name ends in .xml
        /// (case ignored). An existing .xml is loaded as plain XML, an existing .dat through
        /// LoadDAT, and any other existing file, e.g. settings.cfg, is treated as encrypted and
        /// overwritten with defaults.
        /// </summary>
        public Settings(string path)
        {
            if (!File.Exists(path))
            {
                if (path.ToLower().EndsWith(".xml"))
                    fileEncrypted = false;
                else
                    fileEncrypted = true;

                NewSettings(path);
            }
            else
            {
                FileInfo fileInfo = new FileInfo(path);
                if (fileInfo.Extension.ToLower().Equals(".xml"))
                {
                    fileEncrypted = false;
                    LoadXML(path);
                }
                else if (fileInfo.Extension.ToLower().Equals(".dat"))
                {
                    fileEncrypted = true;
                    LoadDAT(path);
                }
                else
                {
                    fileEncrypted = true;
                    NewSettings(path);
                }
            }
        }

        /// <summary>
        /// Makes the same choices as the one-path constructor, except that for an existing .dat
        /// file WorkingDirectory becomes m_Path while path is decrypted, and for an unrecognized
        /// extension the defaults are written to WorkingDirectory instead of path.
        /// </summary>
        public Settings(string WorkingDirectory, string path)
        {
            if (!File.Exists(path))
            {
                if (path.ToLower().EndsWith(".xml"))
                    fileEncrypted = false;
                else
                    fileEncrypted = true;

                NewSettings(path);
            }
            else
            {
                FileInfo fileInfo = new FileInfo(path);
                if (fileInfo.Extension.ToLower().Equals(".xml"))
                {
                    fileEncrypted = false;
                    LoadXML(path);
                }
                else if (fileInfo.Extension.ToLower().Equals(".dat"))
                {
                    fileEncrypted = true;
                    LoadDAT(WorkingDirectory, path);
                }
                else
                {
                    fileEncrypted = true;
                    NewSettings(WorkingDirectory);
                }
            }
        }
        
        /// <summary>
        /// Changes only where later saves and reset logs go; it does not switch between plain and
        /// encrypted writing.
        /// </summary>
        public void SetPath(string p)
        {
            m_Path = p;
        }

        /// <summary>
        /// Writes the whole object, including fields LoadXML never copies back. Monitor.TryEnter
        /// does not wait: if another thread is already saving through this instance, this call is
        /// skipped with a console note. The lock belongs to the instance, so two Settings objects
        /// writing the same file are not kept apart. Serialize and write errors are caught, logged
        /// and printed.
        /// </summary>
        public void Save()
        {
            if (!fromService)
            {
                if (fileEncrypted)
                {
                    if (Monitor.TryEnter(thisLock))
                    {
                        try
                        {
                            //save last ids
                            lastSensorId = Sensor.lastId;
                            lastGroupId = Group.lastId;

                            XmlSerializer serializer = new XmlSerializer(GetType());
                            var mem_settings = new MemoryStream();

                            serializer.Serialize(mem_settings, this);
                            // Rewinds the buffer so EncryptFile reads the serialized XML from its
                            // first byte.
                            mem_settings.Position = 0;

                            Crypto.EncryptFile(mem_settings, m_Path);
                            
                            mem_settings.Close();
                            mem_settings.Dispose();
                        }
                        catch (Exception ex)
                        {
                            WriteSettingsException(ex, "Save1");


                            Console.WriteLine("Error while settings save");
                            Console.WriteLine(ex.ToString());
                        }
                        finally
                        {
                            Monitor.Exit(thisLock);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Another part of program trying save settings.");
                    }

                }
                else
                {
                    if (Monitor.TryEnter(thisLock))
                    {
                        try
                        {
                            string l_Path = this.m_Path;
                            this.lastSensorId = Sensor.lastId;
                            this.lastGroupId = Group.lastId;
                            // The plain XML file is marked hidden every time it is written; the mark
                            // is taken off first, because a hidden file cannot be created over.
                            if (File.Exists(l_Path))
                                File.SetAttributes(l_Path, FileAttributes.Normal);
                            // FileMode.Create truncates any existing content before the new XML is
                            // written.
                            FileStream fs = new FileStream(l_Path, FileMode.Create);
                            // Set right after creating, so the file is already hidden while it is
                            // written.
                            File.SetAttributes(l_Path, FileAttributes.Hidden);

                            var settings = new XmlWriterSettings();
                            settings.CheckCharacters = true;
                            XmlWriter xtw = XmlWriter.Create(fs, settings);

                            XmlSerializer serializer = new XmlSerializer(GetType());
                            serializer.Serialize(xtw, this);
                            xtw.Close();
                            fs.Flush();
                            fs.Close();
                        }
                        catch (Exception ex)
                        {
                            WriteSettingsException(ex, "Save2");

                            Console.WriteLine("Error while settings save");
                            Console.WriteLine(ex.ToString());
                        }
                        finally
                        {
                            Monitor.Exit(thisLock);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Another part of program trying save settings.");
                    }

                }   
            }
        }

        /// <summary>
        /// Appends to SettingReseted.txt in the folder of the settings file at m_Path, whatever its
        /// name. For example, "C:\App\settings.xml" logs to "C:\App\SettingReseted.txt".
        /// </summary>
        public void WriteSettingsException(Exception ex, string from)
        {
            // Opens in append mode, so each logged failure adds one line and earlier lines stay.
            StreamWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(this.m_Path), "SettingReseted.txt"), true);
            writer.AutoFlush = true;
            writer.WriteLine(String.Format("{0}: Settings reseted. Exception: {1}. From: {2}", DateTime.Now.ToString(), ex.ToString(), from));
            writer.Close();
        }

        /// <summary>
        /// Imports FTP-related settings from an encrypted settings file. Returns false for an empty
        /// file, a failed decrypt, or an import that holds several FTP entries when only one exists
        /// locally. Deserialize errors propagate to the caller once the decrypted copy is deleted.
        /// </summary>
        public bool LoadFTPSetting(string path)
        {
            // The decrypted copy sits beside the source as path plus ".tmp", e.g. "a.dat" becomes
            // "a.dat.tmp", and every exit after the stream opens deletes it.
            string l_Path = path + ".tmp";
            
            FileInfo file = new FileInfo(path);
            // FileInfo.Length throws FileNotFoundException for a missing file, so only an existing
            // empty file returns false here.
            if (file.Length == 0)
                return false;
            XmlSerializer serializer = new XmlSerializer(GetType());
            FileStream fs;
            try
            {
                Crypto.DecryptFile(path, l_Path);
                fs = new FileStream(l_Path, FileMode.Open);
               
                Console.WriteLine("Settings file opened successfully.");
            }
            catch (Exception ex)
            {
                fs = null;
                return false;
            }

            Settings tmp;
            try
            {
                tmp = (Settings)serializer.Deserialize(fs);
            }
            catch
            {
                fs.Close();
                File.Delete(l_Path);
                throw;
            }
            // Example: one local entry and three in the file returns false with nothing applied;
            // one local entry and one imported replaces entry 0.
            if (ftpInfos.Count == 1 && tmp.ftpInfos.Count > 1) {
                fs.Close();
                File.Delete(l_Path);
                return false;
            }
            else
            {
                // With exactly one local entry, only that entry is replaced, and it is kept when
                // the file has none. Otherwise the whole list is taken from the file.
                if (ftpInfos.Count == 1)
                {
                    if (tmp.ftpInfos.Count > 0)
                        ftpInfos[0] = tmp.ftpInfos[0];
                }
                else
                    ftpInfos = tmp.ftpInfos;
                
                ftpInterval = tmp.ftpInterval;
                showBatteryIcon = tmp.showBatteryIcon;
                // Forced true, as in LoadXML.
                m_MarkSensorsRed = true;

                autoImport = tmp.autoImport;

                // Only this field changes; unlike the first LoadXML, this does not reach
                // Sensor.StartOfDay.
                StartOfDay = tmp.StartOfDay;

                hideRevenueDecimals = tmp.hideRevenueDecimals;

                enableBackgroundImport = tmp.enableBackgroundImport;

                lastModified = tmp.lastModified;

                timeProfileIndex = tmp.timeProfileIndex;

                lastImportTime = tmp.lastImportTime;

                crImportFormats = tmp.crImportFormats;
                selectedFormatIndex = tmp.selectedFormatIndex;

                m_simpleCustomPeriod = tmp.m_simpleCustomPeriod;

                fs.Flush();
                fs.Close();
                File.Delete(l_Path);

                return true;
            }
        }

        /// <summary>
        /// Writes the whole settings object as plain XML to path plus ".tmp", encrypts that into
        /// path and deletes the temporary file. The first FTP entry is marked Hidden on this live
        /// object before writing, so ftpInfos must hold at least one entry, or the indexer throws
        /// ArgumentOutOfRangeException before anything is written. Errors are printed and rethrown.
        /// </summary>
        public void SaveFTPSetting(string path)
        {
            string l_Path = path + ".tmp";

            ftpInfos[0].Hidden = true;

            try
            {
                FileStream fs = new FileStream(l_Path, FileMode.Create);
                XmlSerializer serializer = new XmlSerializer(GetType());
                serializer.Serialize(fs, this);

                fs.Flush();
                fs.Close();

                Crypto.EncryptFile(l_Path, path);
                File.Delete(l_Path);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error:" + e.Message);
                throw;
            }
        }

        /// <summary>
        /// The folder is "SyreVex Counters Data" under the user's Documents folder. It is created
        /// on demand, so callers always get an existing directory.
        /// </summary>
        public static string GetLocalExportDir()
        {
            string exportPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\SyreVex Counters Data";

            if (!Directory.Exists(exportPath))
            {
                Directory.CreateDirectory(exportPath);
            }
            return exportPath;
        }
    }
}

namespace Shared
{
    /// <summary>
    /// A text and sound pair, held twice in Settings as alarmDirA and alarmDirB.
    /// </summary>
    public class AgentAlarm
    {
        public string Text { get; set; }
        public string Sound { get; set; }
    }

    /// <summary>
    /// Maps display labels to the delimiter string each stands for; the indexer throws
    /// KeyNotFoundException for an unknown label.
    /// </summary>
    public class DelimetrTypes
    {
        private static readonly Dictionary<string, string> _dictionary = new Dictionary<string, string>()
        {
            { "Tab( )", "\t" },
            { "Comma(,)", "," },
            { "Semicolomn(;)", ";" },
            { "Dash(-)", "-" },
            { "Lower dash(_)", "_" },
            { "White space( )", " " },
            { "Forward slash(/)", "/" },
            { "Pipe(|)", "|" }
        };

        public string this[string index]
        {
            get
            {
                return _dictionary[index];
            }
        }
        /// <summary>
        /// Turns a delimiter back into its label by linear search, or returns null; "\t" gives
        /// "Tab( )" and " " gives "White space( )", even though both labels show "( )".
        /// </summary>
        public string GetKeyByValue(string value)
        {
            foreach (KeyValuePair<string, string> keyvalue in _dictionary)
            {
                if (keyvalue.Value == value)
                {
                    return keyvalue.Key;
                }
            }
            return null;
        }

        public List<string> GetKeys()
        {
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, string> keyvalue in _dictionary)
            {
                keys.Add(keyvalue.Key);
            }
            return keys;
        }
    }

}
