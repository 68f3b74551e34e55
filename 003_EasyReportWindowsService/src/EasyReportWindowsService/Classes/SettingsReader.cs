using System;
using Desktop.Classes;

namespace EasyReportWindowsService.Classes
{
    class SettingsReader
    {
        /// <summary>
        /// Resolves the working directory, then loads settings. If the load fails, the failure is
        /// logged and it returns.
        /// </summary>
        public void LoadSettings()
        {
            Syrevex.GetWorkingDirectoryForService();

            if (Syrevex.workDirEmpty())
            {
                Syrevex.GetWorkingDirectory(true);
            }

            try
            {
                Syrevex.LoadSettings();
            }
            catch (Exception ex)
            {
                Logger.WriteLine(ex.ToString());
                return;
            }

            Logger.WriteLine("Load settings.");
            foreach (var ftpInfo in Syrevex.CurrentSettings.ftpInfos)
            {
                if (ftpInfo.Type != AutoImportOptions.Disabled)
                {
                    Logger.WriteLine("Type: " + ftpInfo.Type);
                    Logger.WriteLine("Host: " + ftpInfo.Host);
                    Logger.WriteLine("Directory: " + ftpInfo.Directory);
                }
            }
            // ftpInterval is a decimal number of seconds, so the minutes keep their fraction. For
            // example, 90 is shown as 1.5.
            Logger.WriteLine("FTP interval: " + Syrevex.CurrentSettings.ftpInterval/60 + " minute(s).");
        }
    }
}
