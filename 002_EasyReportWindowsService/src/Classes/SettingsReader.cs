using System;
using System.IO;
using Shared;
using Desktop.Classes;

namespace EasyReportWindowsService.Classes
{
    class SettingsReader
    {
        /// <summary>
        /// The service's working directory is resolved first, with a default used when it is empty.
        /// Otherwise settings would load from the wrong place.
        /// </summary>
        public void LoadSettings()
        {
            Syrevex.GetWorkingDirectoryForService();
            if (Syrevex.workDirEmpty()) Syrevex.GetWorkingDirectory(true);                

            try
            {
               Syrevex.LoadSettings();
            }
            catch (Exception ex)
            {
                // If the settings fail to load, the previous CurrentSettings are kept and the
                // failure is logged.
                Logger.WriteLine(ex.ToString());
                return;
            }
            Logger.WriteLine("Load settings.");
            foreach (var i in Syrevex.CurrentSettings.ftpInfos)
            {
                if (i.Type != AutoImportOptions.Disabled)
                {
                    Logger.WriteLine("Type: " + i.Type);
                    Logger.WriteLine("Host: " + i.Host);
                    Logger.WriteLine("Directory: " + i.Directory);
                }
            }
            // Decimal division: an interval of 30 seconds is logged as 0.5 minutes.
            Logger.WriteLine("FTP interval: " + (Syrevex.CurrentSettings.ftpInterval / 60) + " minute(s).");
        }
    }
}
