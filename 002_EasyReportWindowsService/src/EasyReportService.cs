/*
 * Runs the report import as a Windows service, tying the lifetime of one static Importer to
 * service control and power events. Start, continue and a resume from sleep each build a fresh
 * Importer and call Start. Stop, shutdown, pause and suspend each stop and clean its timers, then
 * block until its import and export workers, if busy, signal their reset events, and write an
 * Application log entry. The paused and suspended flags keep a suspend from tearing down an
 * importer that pause already tore down, and let a resume rebuild only after a suspend this code
 * handled. Every power event is then passed on to the base class.
 */
using System.Diagnostics;
using System.ServiceProcess;
using EasyReportWindowsService.Classes;

namespace EasyReportWindowsService
{
    public class EasyReportService : ServiceBase
    {
        /// <summary>
        /// Shared by every handler; each start, continue or resume replaces it with a new instance
        /// instead of restarting the old one.
        /// </summary>
        private static Importer importer;
        // Set while the service is paused, and while the importer is torn down for a sleep.
        private static bool paused, suspended;

        public EasyReportService()
        {
            this.CanHandlePowerEvent = true;
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            // Every entry in this class goes under source Application with event id 101 and
            // category 1.
            using (var eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service started", EventLogEntryType.Information, 101, 1);
            }

            importer = new Importer();
            importer.Start();
        }

        protected override void OnContinue()
        {
            base.OnContinue();

            using (var eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service started", EventLogEntryType.Information, 101, 1);
            }

            // Cleared so that later suspend notifications tear the new importer down again.
            paused = false;
            importer = new Importer();
            importer.Start();
        }
        
        protected override void OnStop()
        {
            base.OnStop();

            // Stops and cleans the timers before waiting on the workers, the same sequence that
            // shutdown, pause and suspend use.
            importer.StopTimers();
            importer.CleanTimers();

            // WaitOne has no timeout, so if the import worker is busy, stopping blocks until the
            // importer sets _resetImportEvent.
            if (importer.bgImporter.IsBusy)
                importer._resetImportEvent.WaitOne();

            // Same wait for the export worker, done only after the import wait has returned.
            if (importer.exportWorker.IsBusy)
                importer._resetExportEvent.WaitOne();
            
            using (var eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
            }
        }

        protected override void OnShutdown()
        {
            base.OnShutdown();

            importer.StopTimers();
            importer.CleanTimers();

            if (importer.bgImporter.IsBusy)
                importer._resetImportEvent.WaitOne();

            if (importer.exportWorker.IsBusy)
                importer._resetExportEvent.WaitOne();

            using (var eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Set before the teardown, so a suspend that arrives while paused skips a second
            // teardown.
            paused = true;

            importer.StopTimers();
            importer.CleanTimers();

            if (importer.bgImporter.IsBusy)
                importer._resetImportEvent.WaitOne();

            if (importer.exportWorker.IsBusy)
                importer._resetExportEvent.WaitOne();

            using (var eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Application";
                eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // A paused service has no running importer; continue builds it.
            if (powerStatus == PowerBroadcastStatus.Suspend && !paused)
            {
                // Recorded so that only a resume after this teardown rebuilds the importer.
                suspended = true;
                importer.StopTimers();
                importer.CleanTimers();

                if (importer.bgImporter.IsBusy)
                    importer._resetImportEvent.WaitOne();

                if (importer.exportWorker.IsBusy)
                    importer._resetExportEvent.WaitOne();

                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Service stopped", EventLogEntryType.Information, 101, 1);
                }
            }
            
            // An unattended wake sends only ResumeAutomatic, a wake by a user both; the importer
            // is built once.
            if ((powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeSuspend) && suspended)
            {
                // Cleared first, so the second resume notification of a user wake finds it false
                // and does nothing.
                suspended = false;
                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Service started", EventLogEntryType.Information, 101, 1);
                }

                importer = new Importer();
                importer.Start();
            }
			// Returns the base result unchanged, whichever branch ran.
			return base.OnPowerEvent(powerStatus);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose, then lets the base
            // class release its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "EasyReportService";
        }

        #endregion
    }
}
