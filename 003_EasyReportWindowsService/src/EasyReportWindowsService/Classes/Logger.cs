/*
 * Appends a timestamped line to service.log in the working directory for each call, deleting the
 * file first once it grows past 1 MiB so the log starts over, and swallowing failures of the file
 * writing so they never reach the caller.
 */
namespace EasyReportWindowsService.Classes
{
    using System;
    using System.IO;
    using Desktop.Classes;

    internal static class Logger
    {
        #region Methods

        public static void WriteLine(Object value)
        {
            if (value == null)
            {
                value = string.Empty;
            }
            var message = value.ToString();
            const string logFileName = "service.log";
            var logPath = Path.Combine(Syrevex.GetWorkingDirectory(), logFileName);
            StreamWriter writer = null;
            try
            {
                // 1024 * 1024 is 1,048,576 bytes; the size is checked before each write.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 1024 * 1024L)
                {
                    File.Delete(logPath);
                }
                // The true argument opens the file for appending.
                writer = new StreamWriter(logPath, true);
                writer.WriteLine(string.Format("[{0}] {1}", DateTime.Now, message));
            }
            catch
            {
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        #endregion
    }
}
