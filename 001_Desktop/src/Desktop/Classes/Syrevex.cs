using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using Shared;

namespace Desktop.Classes
{
    /// <summary>
    /// What the services use: the configured working directory, the device tree lookups and the
    /// imports that bring collector archives (see ExportSettings) and admin settings (see
    /// Settings.SaveFTPSetting) back from a folder, an FTP directory or an HTTP server.
    /// </summary>
    public partial class Syrevex
    {
        /// <summary>
        /// Fixed m_IdName values of the groups the program creates, whatever their shown names.
        /// </summary>
        public const string MyDevicesId = "MyDevices";
        public const string AllSensorsId = "AllSensors";
        public const string AllCashRegistersId = "AllCashRegisters";

        private const string AdminSettingsFile = "AdminSettings.dat";

        public static List<CashRegister> cashRegistersList = new List<CashRegister>();

        /// <summary>
        /// The working directory set by the appSettings key WorkingDirectory of the program's
        /// config file; empty when unset.
        /// </summary>
        public static string GetWorkingDirectoryForService()
        {
            m_WorkDir = ConfigurationManager.AppSettings["WorkingDirectory"];
            if (!workDirEmpty()) {
                m_WorkDir = Path.GetFullPath(m_WorkDir);
                Directory.CreateDirectory(m_WorkDir);
                Sensor.workingDir = m_WorkDir;
            }
            return m_WorkDir;
        }

        public static bool workDirEmpty()
        {
            return string.IsNullOrEmpty(m_WorkDir);
        }

        /// <summary>
        /// With useDefault, the working directory goes back to the default folder.
        /// </summary>
        public static string GetWorkingDirectory(bool useDefault)
        {
            if (useDefault) {
                m_WorkDir = null;
            }
            return GetWorkingDirectory();
        }

        public static Group FindByName(string name)
        {
            return FindByName(name, CurrentSettings.m_Groups);
        }

        /// <summary>
        /// The first group of that name in the list or below it, or null.
        /// </summary>
        public static Group FindByName(string name, List<Group> groups)
        {
            foreach (Group g in groups) {
                if (g.m_Name == name) {
                    return g;
                }
                Group found = FindByName(name, g.m_Groups);
                if (found != null) {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the parent links under the group, which loading from XML leaves unset.
        /// </summary>
        public static void SetupParents(Group group)
        {
            foreach (Sensor s in group.m_Sensors) {
                s.m_Group = group;
            }
            foreach (CashRegister c in group.m_CashRegisters) {
                c.m_Group = group;
            }
            foreach (LoyaltyButton l in group.m_LoyaltyButtons) {
                l.m_Group = group;
            }
            foreach (Group g in group.m_Groups) {
                g.m_Parent = group;
                SetupParents(g);
            }
        }

        /// <summary>
        /// Empties the device lists and the My Devices tree, for an import that brings the devices
        /// anew.
        /// </summary>
        public static void ClearDevicesList()
        {
            sensorsList.Clear();
            cashRegistersList.Clear();
            Group myDevices = CurrentSettings.m_Groups.Find(g => g.m_IdName == MyDevicesId);
            if (myDevices != null) {
                ClearDevices(myDevices);
            }
        }

        private static void ClearDevices(Group group)
        {
            group.m_Sensors.Clear();
            group.m_CashRegisters.Clear();
            group.m_LoyaltyButtons.Clear();
            foreach (Group g in group.m_Groups) {
                ClearDevices(g);
            }
        }

        /// <summary>
        /// Loads the admin settings when a user is logged in, then imports every archive of the
        /// folder.
        /// </summary>
        public static void LocalResourceImport(string dir, User user)
        {
            string admin = Path.Combine(dir, AdminSettingsFile);
            if (File.Exists(admin) && UserLoggedIn(user)) {
                ImportFile(tmp => File.Copy(admin, tmp, true), ApplyAdminSettings);
            }
            ImportEach(Directory.GetFiles(dir, "*.syrevex"), ImportArchive);
        }

        public static void FtpImport(string host, string login, string password, string dir, bool passive)
        {
            string folder = Url("ftp", host, dir);
            ImportEach(FtpList(folder, login, password, passive).Where(n => n.EndsWith(".syrevex", StringComparison.OrdinalIgnoreCase)),
                name => ImportFile(tmp => FtpDownload(folder + name, login, password, passive, tmp), ImportArchive));
        }

        /// <summary>
        /// Whether the entry's FTP directory holds admin settings; false when it cannot be read.
        /// </summary>
        public static bool FtpSettingsExist(FtpInfo info)
        {
            try {
                return FtpList(Url("ftp", info.Host, info.Directory), info.Login, info.Password, info.Passive).Contains(AdminSettingsFile);
            } catch (WebException ex) {
                Log("FTP directory of '{0}' cannot be read: {1}", info.Host, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Applies the admin settings of the entry's FTP directory for the logged-in user, then
        /// imports the archives of that directory.
        /// </summary>
        public static void DownloadSettingsWithFtp(User user, FtpInfo info)
        {
            string folder = Url("ftp", info.Host, info.Directory);
            if (UserLoggedIn(user)) {
                ImportFile(tmp => FtpDownload(folder + AdminSettingsFile, info.Login, info.Password, info.Passive, tmp), ApplyAdminSettings);
            }
            FtpImport(info.Host, info.Login, info.Password, info.Directory, info.Passive);
        }

        /// <summary>
        /// Imports the account's archive, Login.syrevex, from the HTTP server the entry names.
        /// </summary>
        public static void SensWebImport(FtpInfo info)
        {
            string uri = Url("http", info.Host, info.Directory) + info.Login + ".syrevex";
            ImportFile(tmp => {
                using (WebClient client = new WebClient()) {
                    client.Credentials = new NetworkCredential(info.Login, info.Password);
                    client.DownloadFile(uri, tmp);
                }
            }, ImportArchive);
        }

        private static bool UserLoggedIn(User user)
        {
            return user != null && !string.IsNullOrEmpty(user.m_Login);
        }

        private static string Url(string scheme, string host, string dir)
        {
            string path = (dir ?? "").Trim('/');
            return string.Format("{0}://{1}/{2}", scheme, host, path.Length > 0 ? path + "/" : "");
        }

        private static List<string> FtpList(string folder, string login, string password, bool passive)
        {
            List<string> names = new List<string>();
            using (WebResponse response = AsynchronousFtp.Request(login, password, folder, WebRequestMethods.Ftp.ListDirectory, passive).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    if (line.Length > 0) {
                        names.Add(line.Substring(line.LastIndexOf('/') + 1));
                    }
                }
            }
            return names;
        }

        private static void FtpDownload(string uri, string login, string password, bool passive, string dest)
        {
            using (WebResponse response = AsynchronousFtp.Request(login, password, uri, WebRequestMethods.Ftp.DownloadFile, passive).GetResponse())
            using (Stream src = response.GetResponseStream())
            using (FileStream dst = File.Create(dest)) {
                src.CopyTo(dst);
            }
        }

        /// <summary>
        /// Imports each archive; one that fails does not stop the others, and the first failure
        /// is thrown at the end for the caller to report.
        /// </summary>
        private static void ImportEach(IEnumerable<string> archives, Action<string> import)
        {
            ExceptionDispatchInfo failure = null;
            foreach (string archive in archives) {
                try {
                    import(archive);
                } catch (Exception ex) {
                    Log("Import of '{0}' failed: {1}", archive, ex.Message);
                    failure = failure ?? ExceptionDispatchInfo.Capture(ex);
                }
            }
            if (failure != null) {
                failure.Throw();
            }
        }

        /// <summary>
        /// Fetches a file into a temporary copy, uses it and deletes it.
        /// </summary>
        private static void ImportFile(Action<string> fetch, Action<string> use)
        {
            string tmp = Path.GetTempFileName();
            try {
                fetch(tmp);
                use(tmp);
            } finally {
                File.Delete(tmp);
            }
        }

        private static void ApplyAdminSettings(string path)
        {
            // LoadFTPSetting may replace an entry in place; a new list lets a caller that is going
            // through the entries go on.
            CurrentSettings.ftpInfos = new List<FtpInfo>(CurrentSettings.ftpInfos);
            if (!CurrentSettings.LoadFTPSetting(path)) {
                Log("Admin settings were not applied.");
            }
        }

        /// <summary>
        /// Merges each sensor file of a collector archive into the sensor of that serial; a serial
        /// not known here becomes a new sensor in the first group.
        /// </summary>
        private static void ImportArchive(string archive)
        {
            string dir = Path.Combine(Path.GetTempPath(), "syrevex-" + Guid.NewGuid().ToString("N"));
            try {
                new FileArchive(archive).ExtractTo(dir);
                foreach (string sdb in Directory.GetFiles(dir, "*.sdb")) {
                    Sensor s = FindOrAddSensor(Path.GetFileNameWithoutExtension(sdb));
                    s.Merge(sdb);
                    s.UpdateUserCounters(Path.Combine(Sensor.workingDir, s.SerialOriginal + s.SETTINGS_FILE_EXT));
                }
                Log("Imported '{0}'.", archive);
            } finally {
                if (Directory.Exists(dir)) {
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
