/*
 * Runs as the service when launched by the service control manager, and installs or uninstalls
 * itself when run interactively. Interactive arguments are joined with no separator and matched
 * exactly, so only an exact --install or --uninstall does anything. Any other input, including
 * none, exits without action. Both paths pass this assembly's own location to the managed
 * installer helper, adding /u for removal.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace EasyReportWindowsServiceUserAccount {
    /// <summary>
    /// Entry point for install and service code
    /// </summary>
    static class Program {

        static void Main(string[] args) {

            // UserInteractive is false when the service control manager starts the process, which
            // sends control to the else branch.
            if(Environment.UserInteractive) {
                // For example, arguments "--in" and "stall" join to "--install" and match as well.
                switch(string.Concat(args)) {
                    case "--install" :
                        try {
                            System.Configuration.Install.ManagedInstallerClass.InstallHelper(new String[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                        }
                        catch(Exception ex) {
                            // Install failures are not rethrown; they go to this event log as errors
                            // and set the exit code, so a failed install leaves no console error.
                            using(System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog("EasyReportWindowsServiceUserAccount")) {
                                eventLog.Source = "EasyReportWindowsServiceUserAccount";
                                eventLog.WriteEntry("Error on service install. Exception: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error, 101, 1);
                            }
                            // A nonzero exit code lets a calling script detect the failure.
                            Environment.ExitCode = 1;
                        }
                        break;
                    case "--uninstall":
                        try {
                            System.Configuration.Install.ManagedInstallerClass.InstallHelper(new String[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                        }
                        catch(Exception ex) {
                            using(System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog("EasyReportWindowsServiceUserAccount")) {
                                eventLog.Source = "EasyReportWindowsServiceUserAccount";
                                eventLog.WriteEntry("Error on service install. Exception: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error, 101, 1);
                            }
                            Environment.ExitCode = 1;
                        }
                        break;
                    default:                        
                        break;
                }
            } else {
                // Run blocks until the service ends, dispatching every control callback to this
                // one instance.
                ServiceBase.Run(new EasyReportService());
            }
        }
    }
}
