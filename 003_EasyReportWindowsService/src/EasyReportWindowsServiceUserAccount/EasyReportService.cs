/*
 * Hosts the importer as a Windows service. Starting callbacks build a new Importer and call Start.
 * Stopping callbacks call StopTimers then CleanTimers, block on the importer's reset events while
 * its import or export worker is busy, and then write an Application event log entry. Every
 * callback shares the static importer field, and continue and resume replace the old instance
 * rather than restarting it. The paused and suspended flags keep the power handler from stopping
 * an importer that pause already stopped, and from building a second one when both resume
 * notifications arrive.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using EasyReportWindowsService.Classes;

namespace EasyReportWindowsServiceUserAccount {
    /// <summary>
    /// Service class responsible for starting and stopping easyreport importer
    /// </summary>
    public class EasyReportService : ServiceBase {
        /// <summary>
        /// Static so every callback works on the same instance; it is null until OnStart runs, so
        /// stop, pause, shutdown and suspend expect OnStart to have come first.
        /// </summary>
        private static EasyReportWindowsService.Classes.Importer importer;
        // Set while the service is paused, and while the importer is torn down for a sleep.
        private static bool paused, suspended;
        private IContainer components = null;

        public EasyReportService() {
            // Power notifications are delivered only if this flag is set before the service
            // starts.
            CanHandlePowerEvent = true;
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            base.OnStart(args);
            using(EventLog eventLog = new EventLog("Application")) {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service started", EventLogEntryType.Information, 101, 1);
            }

            importer = new EasyReportWindowsService.Classes.Importer();
            importer.Start();
        }

        protected override void OnContinue() {
            base.OnContinue();

            using(EventLog eventLog = new EventLog("Application")) {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service started", EventLogEntryType.Information, 101, 1);
            }
            paused = false;
            // Pause left the old importer with its timers cleaned, so continue builds a new
            // instance instead of restarting that one.
            importer = new Importer();
            importer.Start();
        }

        protected override void OnStop() {
            base.OnStop();            
            
            // Timers are stopped first so no new job begins while the busy checks below run.
            importer.StopTimers();
            importer.CleanTimers();
            
            // Import is awaited before export, and an idle worker skips its wait, so this call
            // blocks the control thread only as long as a job is running.
            if (importer.bgImporter.IsBusy) {                
                importer._resetImportEvent.WaitOne();
            }

            if (importer.exportWorker.IsBusy) {
                importer._resetExportEvent.WaitOne();
            }

            using(EventLog eventLog = new EventLog("Application")) {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
            }
        }

        protected override void OnShutdown() {
            base.OnShutdown();

            importer.StopTimers();
            importer.CleanTimers();

            if (importer.bgImporter.IsBusy) {
                importer._resetImportEvent.WaitOne();
            }

            if (importer.exportWorker.IsBusy) {
                importer._resetExportEvent.WaitOne();
            }

            using(EventLog eventLog = new EventLog("Application")) {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
            }
        }

        protected override void OnPause() {
            base.OnPause();
            // Set before teardown so a suspend arriving while paused skips a second teardown of
            // the same importer.
            paused = true;

            importer.StopTimers();
            importer.CleanTimers();


            if (importer.bgImporter.IsBusy) {
                importer._resetImportEvent.WaitOne();
            }

            if (importer.exportWorker.IsBusy) {
                importer._resetExportEvent.WaitOne();
            }
           
            using(EventLog eventLog = new EventLog("Application")) {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
            // Suspend drains running jobs before the machine sleeps; the log entry reads "stopped"
            // like a real stop. A paused service has no running importer; continue builds it.
            if(powerStatus == PowerBroadcastStatus.Suspend && !paused) {
                // Records that this handler tore the importer down, which the resume branch
                // requires before it rebuilds.
                suspended = true;

                importer.StopTimers();
                importer.CleanTimers();

                if (importer.bgImporter.IsBusy) {
                    importer._resetImportEvent.WaitOne();
                }

                if (importer.exportWorker.IsBusy) {
                    importer._resetExportEvent.WaitOne();
                }

                using(EventLog eventLog = new EventLog("Application")) {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
                }
            }

            // An unattended wake sends only ResumeAutomatic, a wake by a user both; the importer
            // is built once.
            if((powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeSuspend) && suspended) {
                suspended = false;
                using(EventLog eventLog = new EventLog("Application")) {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Service started", EventLogEntryType.Information, 101, 1);
                }
                // Built the same way as in OnContinue, so a resumed service runs on fresh timers.
                importer = new Importer();
                importer.Start();

                return base.OnPowerEvent(powerStatus);
            }
                        
            // Every other status, and any resume with no prior suspend by this handler, just
            // defers to the base handler.
            return base.OnPowerEvent(powerStatus);
        }

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Without CanPauseAndContinue the OnPause and OnContinue overrides would never be called,
        /// and without CanShutdown neither would OnShutdown.
        /// </summary>
        private void InitializeComponent() {
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "EasyReportServiceUserAccount";
        }        
    }
}
