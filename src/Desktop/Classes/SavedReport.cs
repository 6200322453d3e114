/*
 * Holds the settings of one saved report: its name and timestamps, report and summary type, period
 * step and range, the chosen groups, sensors and cash registers, period rows, and chart options.
 * Each public property reads and writes one private field with no checks. The parameterless
 * constructor gives all four lists empty instances. The members marked XmlIgnore are left out when
 * the report is written by XmlSerializer, and the two counts are read live from the lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

namespace Desktop.Classes
{
    public class SavedReport
    {
        private string _name;
        private DateTime _created;
        private DateTime _accessed;
        private ReportType _reportType;
        private SummaryReportType _sreportType;
        private STEP _PeriodBy;
        private DateTime _periodFrom;
        private DateTime _periodTo;

        private List<Group> _groups;
        private List<Sensor> _sensors;
        private List<CashRegister> _cashRegisters;

        private List<PeriodRow> _periods;

        private bool _enable3d;
        private int _dim_x;
        private int _dim_y;
        private int _dim_z;
        private bool _shownumbers;
        private bool _autoexport;

        private Image _icon;

        public string name { get { return _name; } set { _name = value; } }
        public DateTime created { get { return _created; } set { _created = value; } }
        public DateTime accessed { get { return _accessed; } set { _accessed = value; } }
        public ReportType reportType { get { return _reportType; } set { _reportType = value; } }
        public SummaryReportType sreportType { get { return _sreportType; } set { _sreportType = value; } }
        /// <summary>
        /// The step property is stored in _PeriodBy.
        /// </summary>
        public STEP step { get { return _PeriodBy; } set { _PeriodBy = value; } }
        public DateTime periodFrom { get { return _periodFrom; } set { _periodFrom = value; } }
        public DateTime periodTo { get { return _periodTo; } set { _periodTo = value; } }
        public List<Group> Groups { get { return _groups; } set { _groups = value; } }
        public List<Sensor> Sensors { get { return _sensors; } set { _sensors = value; } }
        public List<CashRegister> CashRegisters { get { return _cashRegisters; } set { _cashRegisters = value; } }
        public List<PeriodRow> Periods { get { return _periods;} set { _periods = value;} }
        public bool Enable3D { get { return _enable3d;} set { _enable3d = value;} }
        public int Dimension_X { get { return _dim_x; } set { _dim_x = value; } }
        public int Dimension_Y { get { return _dim_y; } set { _dim_y = value; } }
        public int Dimension_Z { get { return _dim_z; } set { _dim_z = value; } }
        public bool ShowChartNumbers { get { return _shownumbers; } set { _shownumbers = value; } }
        public bool AutoExport { get { return _autoexport; } set { _autoexport = value; } }

        /// <summary>
        /// An Image cannot be written by XmlSerializer, so it is excluded and is null after a
        /// report is loaded unless it is set again.
        /// </summary>
        [XmlIgnore]
        public Image Icon { get { return _icon; } set { _icon = value; } }


        /// <summary>
        /// Starting with empty lists lets callers add items and read the counts without null
        /// checks; if a setter is given null, the matching count property throws.
        /// </summary>
        public SavedReport()
        {
            Groups = new List<Group>();
            Sensors = new List<Sensor>();
            CashRegisters = new List<CashRegister>();
            this.Periods = new List<PeriodRow>();
        }

        /// <summary>
        /// Computed from the list on each read and never stored.
        /// </summary>
        [XmlIgnore]
        public int SensorsTotal
        {
            get
            {
                return this.Sensors.Count;
            }
        }

        [XmlIgnore]
        public int CashRegistersTotal
        {
            get { return this.CashRegisters.Count; }
        }
    }
}
