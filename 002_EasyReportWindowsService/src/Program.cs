/*
 * Entry point that installs or removes the service from a console and otherwise hands control to
 * the service controller. When run interactively, the arguments are joined into one string and
 * matched against --install or --uninstall, which call the installer helper on this assembly's own
 * file, adding /u for removal. Any other argument does nothing. When not interactive, it runs a
 * new EasyReportService.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

namespace EasyReportWindowsService
{
    static class Program
    {
        static void Main(string[] args)
        {
			if (Environment.UserInteractive)
            {
	            // string.Concat joins with no separator, so only a single argument matches:
	            // "--install x" becomes "--installx" and falls through the switch.
	            var parameter = string.Concat(args);
	
	            switch (parameter)
	            {
	                case "--install":
	                    try
	                    {
	                        ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
	                    }
	                    catch (Exception ex)
	                    {
	                        // Failures are not shown on the console. They go only to this custom
	                        // event log, under an Error entry.
	                        using (var eventLog = new EventLog("EasyReportWindowsServiceUserAccount"))
	                        {
	                            eventLog.Source = "EasyReportWindowsServiceUserAccount";
	                            eventLog.WriteEntry("Error on service install. Exception: " + ex.ToString(), EventLogEntryType.Error, 101, 1);
	                        }
	                        // Exit code 1 reports the failure to the calling shell; a successful
	                        // run leaves it at its default of 0.
	                        Environment.ExitCode = 1;
	                    }
	                    break;
	                case "--uninstall":
	                    try
	                    {
	                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
	                    }
	                    catch (Exception ex)
	                    {
	                        using (var eventLog = new EventLog("EasyReportWindowsServiceUserAccount"))
	                        {
	                            eventLog.Source = "EasyReportWindowsServiceUserAccount";
	                            eventLog.WriteEntry("Error on service install. Exception: " + ex.ToString(), EventLogEntryType.Error, 101, 1);
	                        }
	                        Environment.ExitCode = 1;
	                    }
	                    break;
	            }
            }
            else
            {
                // Run blocks until the service stops, passing control and power events to the
                // handlers of EasyReportService.
                ServiceBase.Run(new EasyReportService());
            }
        }
    }
}
