/*
 * Appends one timestamped line to service.log in the working directory, opening and closing the
 * file on every call. Null is written as an empty message.
 */
using System;
using System.IO;
using Shared;
using Desktop.Classes;

namespace EasyReportWindowsService.Classes
{
    static class Logger
    {
        public static void WriteLine(object value)
        {
            string valueToWrite = (value ?? string.Empty).ToString();

            string settingsDirectory = Syrevex.GetWorkingDirectory();

            string logFileName = Path.Combine(settingsDirectory, "service.log");

            StreamWriter sw = null;

            try
            {
                if (File.Exists(logFileName))
                {
                    FileInfo info = new FileInfo(logFileName);
                    // A log over 1 MiB is deleted, so the next line starts a new file. Errors
                    // while opening or writing are swallowed.
                    if (info.Length > 1024*1024) File.Delete(logFileName);
                }
                sw = new StreamWriter(logFileName, true);
                sw.WriteLine(string.Format("[{0}] {1}", DateTime.Now, valueToWrite));
            }
            catch { }
            finally
            {
                if (sw != null) sw.Close();
            }
        }
    }
}
