/*
 * Holds the settings of a stored report: its type, step and date range, the chosen groups,
 * sensors, cash registers, loyalty buttons and periods, plus chart and export options.
 * XmlSerializer writes the public read-write properties. Icon and the three count properties are
 * marked XmlIgnore and exist only at runtime. The constructor creates every list empty, so the
 * counts can be read on a new report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace Desktop.Classes
{
    public class SavedReport
    {
        public string name { get; set; }
        public DateTime created { get; set; }
        public DateTime accessed { get; set; }
        public ReportType reportType { get; set; }
        public SummaryReportType sreportType { get; set; }
        public STEP step { get; set; }
        public DateTime periodFrom { get; set; }
        public DateTime periodTo { get; set; }
        public List<Group> Groups { get; set; }
        public List<Sensor> Sensors { get; set; }
        public List<CashRegister> CashRegisters { get; set; }
        public List<LoyaltyButton> LoyaltyButtons { get; set; }
        public List<PeriodRow> Periods { get; set; }

        public bool Enable3D { get; set; }
        public int Dimension_X { get; set; }
        public int Dimension_Y { get; set; }
        public int Dimension_Z { get; set; }
        public bool ShowChartNumbers { get; set; }

        public bool AutoExport { get; set; }
        public bool ExportToPdf { get; set; }
        public bool ExportToExcell { get; set; }

        public int SelectedNotificationFilter { get; set; }
        public string SelectedNotificationSensorsCheckBox { get; set; }

        public SimpleCustomPeriods simpleCustomPeriod { get; set; }

        public bool dontExportEmpty { get; set; }

        /// <summary>
        /// Excluded from XML, so after loading the icon is null until code sets it.
        /// </summary>
        private Image _icon;
        [XmlIgnore]
        public Image Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        /// <summary>
        /// The counts are computed from the lists each time and are never stored.
        /// </summary>
        [XmlIgnore]
        public int SensorsTotal
        {
            get
            {
                return Sensors.Count;
            }
        }

        [XmlIgnore]
        public int CashRegistersTotal
        {
            get
            {
                return CashRegisters.Count;
            }
        }

        [XmlIgnore]
        public int LoyaltyButtonsTotal
        {
            get
            {
                return LoyaltyButtons.Count;
            }
        }

        /// <summary>
        /// simpleCustomPeriod starts as NonSet, and dontExportEmpty and the notification filter
        /// start at false and 0; the other settings keep their type defaults.
        /// </summary>
        public SavedReport()
        {
            Groups = new List<Group>();
            Sensors = new List<Sensor>();
            CashRegisters = new List<CashRegister>();
            LoyaltyButtons = new List<LoyaltyButton>();
            Periods = new List<PeriodRow>();
            simpleCustomPeriod = SimpleCustomPeriods.NonSet;
            dontExportEmpty = false;
            SelectedNotificationFilter = 0;
        }
    }
}
