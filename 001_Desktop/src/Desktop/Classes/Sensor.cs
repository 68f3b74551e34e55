using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using HidLibrary;
using Shared;
using System.Threading;

namespace Desktop.Classes
{
    /// <summary>
    /// Fields marked XmlElement, plus public read/write properties without XmlIgnore, are what
    /// XmlSerializer writes and reads back; the SQLite handles, record lists and statistics are
    /// rebuilt at run time.
    /// </summary>
    public class Sensor
    {
        
        /// <summary>
        /// Extension appended to every database file name built by Connect, dbDelete and the copy
        /// path, so all of them must agree on it.
        /// </summary>
        [XmlIgnore]
        public string SETTINGS_FILE_EXT = ".sdb";
        /// <summary>
        /// Shared counter: each constructed Sensor takes its current value as m_Id and increments
        /// it, including objects later filled from XML.
        /// </summary>
        public static uint lastId = 1;
        [XmlElement("id")]
        public uint m_Id;
        [XmlElement("id_original")]
        public uint m_Id_original;
        [XmlElement("serial")]
        public string m_Serial;
        [XmlElement("name")]
        public string m_Name;
        [XmlElement("comments")]
        public string m_Comments;
        [XmlElement("records")]
        public uint m_Records;
        [XmlElement("lastrec")]
        public DateTime m_LastRec;
        [XmlElement("bi_dir")]
        public bool m_Bidirectional;
        [XmlElement("negative")]
        public bool m_Negative;
        [XmlIgnore]
        public Group m_Group;
        [XmlElement("checked")]
        public bool m_Checked;
        [XmlElement("index_copy")]
        public uint m_index_copy = 1;
        
        /// <summary>
        /// Persisted live-report settings for this sensor, written as the liveReport element.
        /// </summary>
        [XmlElement("liveReport")]
        public LiveReportUnit liveReport;

        
        [XmlIgnore]
        public Group PseudoGroup = null;
        /// <summary>
        /// When set, LoadAll and LoadExtendedData read the three files prefixed 1, 2 and 3 and
        /// merge them by date instead of reading the single main file.
        /// </summary>
        [XmlIgnore]
        public bool TripleSensor;
        [XmlIgnore]
        public int TripleCount;

        
        [XmlIgnore]
        public bool m_NeedUpdate;
        /// <summary>
        /// Day records, or one record per period after a roll-up Load; most loaders replace this
        /// list instead of appending to it, and Save sorts it in place by last entry.
        /// </summary>
        [XmlIgnore]
        public List<Record> m_RecList;
        /// <summary>
        /// Per-day arrays decoded from the records_extended blobs by SetRecords or built by
        /// TripleLoyaltyExtRow.
        /// </summary>
        [XmlIgnore]
        public List<Record> m_ExtendedRecList;
        [XmlIgnore]
        public List<Record> m_ErrList;
        [XmlIgnore]
        public List<Record> m_ExtendedErrList;
        /// <summary>
        /// Shared by all instance methods: Connect reuses it when it is non-null, while Disconnect
        /// and Save null it so that the next Connect builds a connection for its own path.
        /// </summary>
        protected SQLiteConnection db_Conn;
        protected SQLiteDataReader db_Reader;
        protected SQLiteCommand db_Cmd;

        protected DataSet recSet = new DataSet();
        protected DataTable recTab = new DataTable();
        /// <summary>
        /// Static switch read by Load: when true, every day of a DAY or HOUR range without a row
        /// gets an invalid placeholder record.
        /// </summary>
        public static bool addMissingDays =true;
        
        [XmlIgnore]
        public double stats_Total;
        [XmlIgnore]
        public double stats_DayAvg;
        [XmlIgnore]
        public double stats_DayMax;
        [XmlIgnore]
        public double stats_HrsAvg;
        [XmlIgnore]
        public DateTime stats_DateMax;
        [XmlElement("batUpd")]
        public DateTime batUpdate;
        [XmlElement("bat")]
        public bool batteryOk = true;
        [XmlElement("dontUseInReport")]
        public bool dontUseInReport = false;
        /// <summary>
        /// When above zero, each MONTH roll-up chunk runs from walker to walker plus this many days
        /// instead of to the end of walker's month.
        /// </summary>
        [XmlIgnore]
        public int OverrideDaysInMonth { get; set; }

        [XmlIgnore]
        public int todayVisits;

        [XmlIgnore]
        public bool IsSensorIn;
        [XmlIgnore]
        public bool IsSensorOut;
        [XmlElement("LiveThresh")]
        public int Threshold;
        /// <summary>
        /// Persisted end of the hour window; DoWindow zeroes slots from this index on, so the
        /// default of 24 keeps every slot of a 24-slot day.
        /// </summary>
        [XmlElement("WindowTo")]
        public int m_windowTo = 24;
        /// <summary>
        /// Persisted first hour kept by DoWindow; slots below it are zeroed.
        /// </summary>
        [XmlElement("WindowFrom")]
        public int m_windowFrom = 0;
        /// <summary>
        /// Working window that Load actually applies; SetWindow changes only these two, and
        /// UnsetWindow copies the persisted values back into them.
        /// </summary>
        private int _windowFrom;
        private int _windowTo;
        /// <summary>
        /// Persisted correction amount handed to DoCorrection for each day record.
        /// </summary>
        [XmlElement("StaffSub")]
        public int m_StaffSub = 0;
        /// <summary>
        /// Working correction used by Load; SetCorrection overrides it and UnsetCorrection restores
        /// it from m_StaffSub.
        /// </summary>
        private int _StaffSub;
        [XmlIgnore]
        public double dailyShift = 0;
        [XmlIgnore]
        public double fullRatio = 1;
        /// <summary>
        /// Set by Load when it inserts placeholder days; Load sets it but never clears it.
        /// </summary>
        [XmlIgnore]
        public bool NeedsRecordSort;
        /// <summary>
        /// Divisor used by isSerialValid; a serial whose quotient lies between 1 and 1.5 is
        /// rejected.
        /// </summary>
        private const int SERIAL_VERIFY_VALUE = 20000000;
        public int WindowModeFrom
        {
            //  while in sensorsform it can be changed, we need to store the sensor tab selected value, and always use only that one
            // (we use m_windowFrom as sensorsform selected value) and in UnsetWindow() we set the previously set mode value, set in load screen
            get { return m_windowFrom; }
            // Writes the persisted and the working value together, so a value set here is used by
            // the next Load without a separate SetWindow.
            set { m_windowFrom = value; _windowFrom = value; }
        }
        public int WindowModeTo
        {
            get { return m_windowTo; }
            // Same pairing as WindowModeFrom: the persisted end and the working end change
            // together.
            set { m_windowTo = value; _windowTo = value; }

        }
        [XmlIgnore]
        public int StaffSub
        {
            get { return m_StaffSub; }
            // Sets the persisted and the working correction together, so the new value is used by
            // the next Load.
            set { m_StaffSub = value; _StaffSub = value; }
        }
        [XmlIgnore]
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        [XmlIgnore]
        public string Serial
        {
            get { return m_Serial; }
        }
        [XmlIgnore]
        public string SerialOriginal
        {
            get
            {
                // When the serial contains _copy, the last five characters are cut, so 1234_copy
                // gives 1234; Connect builds the file name from this, so a copy opens the
                // original's database.
                if (this.m_Serial != null)
                {
                    if (this.m_Serial.Contains("_copy"))
                        return this.m_Serial.Substring(0, this.m_Serial.Length - 5);
                }
                return this.m_Serial;
            }
        }
        [XmlIgnore]
        public string Battery
        {
            // Text form of batteryOk, which GetBattaryStatus sets from the newest stored row.
            get { return batteryOk == true ? "OK" : "LOW"; }
        }
        [XmlIgnore]
        public Image BatteryIcon
        {
            get { return batteryOk == true ? SharedRes.battery_ok_24: SharedRes.battery_low_24; }
        }

        [XmlIgnore]
        public int TodayVisits
        {
            get { return todayVisits; }
        }

        [XmlIgnore]
        public int TimeShift { get; set; }

        /// <summary>
        /// A public read/write property without XmlIgnore, so XmlSerializer writes it and reads it
        /// back.
        /// </summary>
        public string PosId { get; set; }

        /// <summary>
        /// Folder holding every sensor database; each path here is this folder, a backslash and the
        /// file name.
        /// </summary>
        [XmlIgnore]
        public static string workingDir;
        /// <summary>
        /// Hour at which a reporting day starts, shared by all sensors; Load rotates each day's
        /// hour slots by it and ShiftHoursWindow shifts hour labels by it.
        /// </summary>
        [XmlIgnore]
        public static int StartOfDay = 0;
        /// <summary>
        /// When set, Load turns records into running totals and skips the window and correction
        /// step.
        /// </summary>
        [XmlIgnore]
        public static bool AccumulateValues;

        /// <summary>
        /// Takes the next static id, starts with four empty lists and bidirectional counting, and
        /// copies the persisted window and correction into the working fields so that a first Load
        /// uses them.
        /// </summary>
        public Sensor()
        {
            m_Id = lastId++;
            m_RecList = new List<Record>();
            m_ExtendedRecList = new List<Record>();
            m_ErrList = new List<Record>();
            m_ExtendedErrList = new List<Record>();
            m_Bidirectional = true;
            UnsetWindow();
            UnsetCorrection();
        }

       

        /// <summary>
        /// Chains to the parameterless constructor first, so the id, the lists and the working
        /// window are ready before the serial, name, group and comments are stored.
        /// </summary>
        public Sensor(string serial, string name, string comments, Group group)
            : this()
        {
            m_Serial = serial;
            m_Name = name;
            m_Group = group;
            m_Comments = comments;
        }

        /// <summary>
        /// Adds StartOfDay to an hour and wraps past 23: with StartOfDay 6, hour 20 gives 26 and
        /// returns |24 - 26| = 2; for sums from 24 to 47 the result equals the sum minus 24.
        /// </summary>
        public static int ShiftHoursWindow(int orig)
        {
            int start = orig + StartOfDay;
            if (start > 23) return Math.Abs(24 - start);
            return start;
        }

        /// <summary>
        /// Chart hour labels use exactly the same shift as the window.
        /// </summary>
        public static int ShiftHoursChart(int orig)
        {
            return ShiftHoursWindow(orig);
        }

        /// <summary>
        /// Creates the list when it is null; records are appended in call order with no check for
        /// an existing record on the same date.
        /// </summary>
        public void AddRec(Record r)
        {
            if (m_RecList == null)
                m_RecList = new List<Record>();
            m_RecList.Add(r);
        }

        /// <summary>
        /// Same as AddRec for the extended list; the array goes to Save unchanged.
        /// </summary>
        public void AddRecExt(Record r)
        {
            if (m_ExtendedRecList == null)
                m_ExtendedRecList = new List<Record>();
            m_ExtendedRecList.Add(r);
        }

        /// <summary>
        /// Same as AddRec for the error list, which Save writes to the errors table.
        /// </summary>
        public void AddErr(Record r)
        {
            if (m_ErrList == null)
                m_ErrList = new List<Record>();
            m_ErrList.Add(r);
        }
        /// <summary>
        /// Closes, disposes and nulls the shared connection so that the next Connect builds one for
        /// its own path; an exception while closing is swallowed, and db_Conn then stays non-null.
        /// </summary>
        protected void Disconnect()
        {
            if (db_Conn != null)
            {
                try
                {
                    db_Conn.Close();
                    db_Conn.Dispose();
                    db_Conn = null;
                }
                catch
                {
                    
                }
            }
        }

        /// <summary>
        /// Opens any given file as the shared connection and adds the four tables if they are
        /// missing; when db_Conn already exists, its old data source is kept and only reopened if
        /// it is not open.
        /// </summary>
        public void ConnectForeign(string dbpath)
        {
            if (db_Conn == null)
            {
                db_Conn = new SQLiteConnection("Data Source=" + dbpath + ";Version=3;New=False;Compress=False;journal mode=MEMORY");
                db_Conn.ParseViaFramework = true;
            }

            if (db_Conn.State != ConnectionState.Open)
                db_Conn.Open();

            CreateTables();
        }

        /// <summary>
        /// Deletes the main file named after SerialOriginal and, without reporting, its _copy file;
        /// it returns true only when the main file existed and its deletion did not throw.
        /// </summary>
        public bool dbDelete()
        {
            string path = workingDir + "\\" + this.SerialOriginal + SETTINGS_FILE_EXT;
            dbDeleteCopy(workingDir + "\\" + this.SerialOriginal +"_copy"+ SETTINGS_FILE_EXT);
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch { }
            }
           
            return false;
        }

        /// <summary>
        /// Deletes the given file when it exists and ignores any failure, so the caller cannot tell
        /// whether it went away.
        /// </summary>
        public void dbDeleteCopy(string path)
        {
             
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    
                }
                catch { }
            }
        }

        /// <summary>
        /// The column order date, first_entry, last_entry, visits, total, battery is what the
        /// readers index as 0 to 5 after SELECT *; date is the primary key, so INSERT OR REPLACE
        /// keeps one row per date.
        /// </summary>
        private SQLiteCommand CreateTable(string table)
        {
            return new SQLiteCommand("CREATE TABLE IF NOT EXISTS [" + table + "] ([date] DATE  UNIQUE NULL PRIMARY KEY,[first_entry] TIMESTAMP  NULL,[last_entry] TIMESTAMP  NULL,[visits] TEXT  NULL,[total] INTEGER  NULL,[battery] INTEGER  NULL)", db_Conn);
        }

        /// <summary>
        /// Extended rows are read back as date at index 0, the visits blob at 1 and battery at 2,
        /// and date is again the primary key.
        /// </summary>
        private SQLiteCommand CreateTableExt(string table)
        {
            return new SQLiteCommand("CREATE TABLE IF NOT EXISTS [" + table + "] ([date] DATE  UNIQUE NULL PRIMARY KEY,[visits] blob  NULL,[battery] INTEGER  NULL)", db_Conn);
        }

        /// <summary>
        /// Runs only on an open connection; IF NOT EXISTS leaves existing tables and their rows
        /// untouched, so it can run on every connect.
        /// </summary>
        private void CreateTables()
        {
            if (db_Conn.State == ConnectionState.Open)
            {
                db_Cmd = CreateTable("records");
                db_Cmd.ExecuteNonQuery();

                db_Cmd = CreateTable("errors");
                db_Cmd.ExecuteNonQuery();

                db_Cmd = CreateTableExt("errors_extended");
                db_Cmd.ExecuteNonQuery();

                db_Cmd = CreateTableExt("records_extended");
                db_Cmd.ExecuteNonQuery();

             }
        }

        /// <summary>
        /// Builds workingDir\ + num + SerialOriginal + .sdb, so num 1 to 3 selects a triple
        /// sensor's files and an empty num the main file; New=True is set only when the file is
        /// missing. When db_Conn already exists it is closed and reopened with its old data source,
        /// so the path only applies after a Disconnect.
        /// </summary>
        private void Connect(string num="")
        {
            string p = workingDir + "\\" +num+ this.SerialOriginal + SETTINGS_FILE_EXT;

            if (!File.Exists(p))
            {
                if (db_Conn == null)
                {
                    db_Conn = new SQLiteConnection("Data Source=" + p + ";Version=3;New=True;Compress=False;journal mode=MEMORY");
                    db_Conn.ParseViaFramework = true;
                }
                else
                    db_Conn.Close();
                db_Conn.Open();
            }
            else
            {
                if (db_Conn == null)
                {
                    db_Conn = new SQLiteConnection("Data Source=" + p + ";Version=3;New=False;Compress=False;journal mode=MEMORY");
                    db_Conn.ParseViaFramework = true;
                }
                else
                    db_Conn.Close();
                db_Conn.Open();
            }

            CreateTables();
        }


        /// <summary>
        /// Reads the given file through a private connection and leaves the shared db_Conn alone:
        /// m_LastRec comes from the newest readable date and m_Records from the count of non-null
        /// totals. An exception ends the reads silently, and a field changes only when its query
        /// returned a value.
        /// </summary>
        public void UpdateUserCounters(string path)
        {
            object obj;
            SQLiteCommand _command = null;
            SQLiteConnection db_Conn = null;

            db_Conn = new SQLiteConnection("Data Source=" + path + ";Version=3;New=" + (!File.Exists(path) ? "True" : "False") + ";Compress=False;journal mode=MEMORY");
            db_Conn.ParseViaFramework = true;
            try
            {
                db_Conn.Open();
              
                // DATETIME(date) notnull drops rows whose date SQLite cannot read as a time value,
                // and the newest remaining date becomes m_LastRec.
                _command = new SQLiteCommand("SELECT DATETIME(date) FROM records WHERE  DATETIME(date) notnull  ORDER BY date DESC LIMIT 0,1", db_Conn);
                obj = _command.ExecuteScalar();
                if (obj != null)
                    m_LastRec = DateTime.Parse(obj.ToString());

                _command = new SQLiteCommand("SELECT count(total) as cnt FROM records", db_Conn);
                obj = _command.ExecuteScalar();
                if (obj != null)
                    m_Records = uint.Parse(obj.ToString());
            }
            catch
            {
            }
            finally
            {
                if (db_Conn != null)
                    db_Conn.Close();
                _command = null;
            }
            // Pooled connections are cleared once the local connection is closed.
            ClearAllConnections();
        }

        /// <summary>
        /// Sets batteryOk from the battery column of the newest dated row in the given file: it is
        /// true only for 1, and an empty table or any other value gives false. Any exception, such
        /// as a flag that does not parse, sets it true instead.
        /// </summary>
        public void GetBattaryStatus(string path)
        {

            object obj;
            SQLiteCommand _command = null;
            SQLiteConnection db_Conn = null;

            db_Conn = new SQLiteConnection("Data Source=" + path + ";Version=3;New=" + (!File.Exists(path) ? "True" : "False") + ";Compress=False;journal mode=MEMORY") { ParseViaFramework = true };
            try
            {
                db_Conn.Open();
                 
                _command = new SQLiteCommand("SELECT battery FROM records WHERE  DATETIME(date) notnull  ORDER BY date DESC LIMIT 0,1", db_Conn);
                obj = _command.ExecuteScalar();
                if (obj != null && int.Parse(obj.ToString()) == 1)
                    this.batteryOk = true;
                else
                    this.batteryOk = false;
            }
            catch
            {
                this.batteryOk = true;
            }
            finally
            {
                if (db_Conn != null)
                    db_Conn.Close();
                _command = null;
            }
            ClearAllConnections();
        }

        /// <summary>
        /// Replaces m_RecList with rows in the range whose battery flag is 0, ascending by date.
        /// Unlike Load, it does no DivisionByTwo, window, correction or filling of missing days,
        /// and it runs Accumulate only when AccumulateValues is set.
        /// </summary>
        public void GetRecordWIthDischargedBattary(DateTime from, DateTime to)
        {
            string path = workingDir + "\\" + this.SerialOriginal + SETTINGS_FILE_EXT;

            Record temp_r;
            double iahead = 0;
            //
            // If we have start of the day set, we need add one day to the end of the report range
            // because we need to count starting from the first column of the day
            //
            if (StartOfDay > 0)
                iahead = 1;
            // Connect runs only when there is no open connection; an exception from it is
            // swallowed.
            if ((this.db_Conn == null) || db_Conn.State != ConnectionState.Open)
                try { this.Connect(""); }
                catch (Exception e1) { }

            if (db_Conn.State == ConnectionState.Open)
            {

                // The upper bound is to plus one day, plus one more when StartOfDay is set: for to
                // on the 10th and StartOfDay 6, the query ends at the 12th.
                string cmd = "SELECT * FROM " + "records" + " WHERE battery = 0 AND date BETWEEN '" + from.ToString("yyyy-MM-dd") +
                    "' AND '" + to.AddDays(1 + iahead).ToString("yyyy-MM-dd") + "' ORDER BY date ASC";
                db_Cmd = new SQLiteCommand(cmd, db_Conn);
                db_Reader = db_Cmd.ExecuteReader();

                m_RecList = new List<Record>();
                // y stays 1 here and is handed to Record, whereas Load passes -1 for a sensor
                // marked negative.
                int y = 1;
                
                while (db_Reader.Read())
                {
                    
                    try
                    {
                        // The visits text and total go through Record's constructor with 24 slots;
                        // when that or a read throws, a fallback record keeps only the three times
                        // and a zero total.
                        temp_r = new Record(
                                        db_Reader.GetDateTime(0),
                                        db_Reader.GetDateTime(1),
                                        db_Reader.GetDateTime(2),
                                        db_Reader.GetString(3),
                                        db_Reader.GetInt32(4),
                                        y,
                                        24
                                        );
                    }
                    catch
                    // Some pssessors can give us incorrect value in DB for visits so we just ignore it
                    {
                        temp_r = new Record()
                        {
                            m_Date = db_Reader.GetDateTime(0),
                            m_FirstEntry = db_Reader.GetDateTime(1),
                            m_LastEntry = db_Reader.GetDateTime(2),
                            m_Total = 0
                        };
                    }
                    // A null or unreadable battery column leaves the record with whatever flag
                    // Record gave it.
                    try
                    {
                        temp_r.batteryOk = db_Reader.GetInt32(5) == 1 ? true : false;
                    }
                    catch { }

                    temp_r.ownerSensor = this;
                    if (AccumulateValues)
                        temp_r.Accumulate();

                    m_RecList.Add(temp_r);
                }
                db_Reader.Close();
                db_Cmd = null;
                Disconnect();
            }

        }

        /// <summary>
        /// Replaces m_RecList with the newest row by date only, or with an empty list for an empty
        /// table; the row is built as in Load but without DivisionByTwo, window or correction.
        /// </summary>
        public void GetLatestRecord()
        {
             
            if ((this.db_Conn == null) || db_Conn.State != ConnectionState.Open)
                try { this.Connect(""); }
                catch (Exception e1) { }

            if (db_Conn.State == ConnectionState.Open)
            {
                Record temp_r;
                string cmd2;
                cmd2 = "SELECT * FROM " + "records" + " ORDER BY date DESC LIMIT 1";
                db_Cmd = new SQLiteCommand(cmd2, db_Conn);
                db_Reader = db_Cmd.ExecuteReader();

                m_RecList = new List<Record>();
                int y=1;
                while (db_Reader.Read())
                {
                  
                    try
                    {
                        temp_r = new Record(
                                        db_Reader.GetDateTime(0),
                                        db_Reader.GetDateTime(1),
                                        db_Reader.GetDateTime(2),
                                        db_Reader.GetString(3),
                                        db_Reader.GetInt32(4),
                                        y,
                                        24
                                        );

                    }
                    catch
                    // Some pssessors can give us incorrect value in DB for visits so we just ignore it
                    {
                        temp_r = new Record()
                        {
                            m_Date = db_Reader.GetDateTime(0),
                            m_FirstEntry = db_Reader.GetDateTime(1),
                            m_LastEntry = db_Reader.GetDateTime(2),
                            m_Total = 0
                        };
                    }
                    try
                    {
                        temp_r.batteryOk = db_Reader.GetInt32(5) == 1 ? true : false;
                    }
                    catch { }

                    temp_r.ownerSensor = this;
                    if (AccumulateValues)
                        temp_r.Accumulate();
                    m_RecList.Add(temp_r);
                  
                }
                db_Reader.Close();
                db_Cmd = null;
                Disconnect();
            }

        }

        /// <summary>
        /// Drops the current connection first so that Connect opens the main file, then refreshes
        /// m_LastRec from the newest date and m_Records from the count of non-null totals; unlike
        /// the loaders, it leaves the connection open.
        /// </summary>
        public void Update()
        {
            Disconnect();
            if (this.db_Conn == null || db_Conn.State == ConnectionState.Closed)
            {
                try
                {
                    this.Connect("");
                }
                catch
                {
                    
                }
            }
            if (db_Conn.State == ConnectionState.Open)
            {
                db_Cmd = new SQLiteCommand("SELECT date FROM records ORDER BY date DESC LIMIT 0,1", db_Conn);
                object reslt;
                try
                {
                    reslt = db_Cmd.ExecuteScalar();
                    // A direct cast: when the value does not come back as a DateTime, or the table
                    // is empty, the catch leaves m_LastRec as it was.
                    m_LastRec = (DateTime)reslt;
                }
                catch (Exception e2)
                {

                }
                db_Cmd = new SQLiteCommand("SELECT count(total) as cnt FROM records", db_Conn);
                try
                {
                    reslt = db_Cmd.ExecuteScalar();
                    m_Records = uint.Parse(reslt.ToString());
                }
                catch { }
                
            }
        }

        /// <summary>
        /// Uses the shared connection, opening the main file only when there is none or it is
        /// closed, and releases it at the end whether or not the SQL succeeded.
        /// </summary>
        public void Merge(string filename)
        {
            if ((this.db_Conn == null) || (db_Conn.State == ConnectionState.Closed))
                this.Connect("");
            if (db_Conn.State == ConnectionState.Open)
            {
                System.Console.WriteLine("Merging sensor {0} database with {1}", m_Name, filename);
                // Attaches the given file as "import" and copies its records table with SELECT *,
                // so both files must have the same column layout. A date already present is
                // replaced by the imported row, as a save does; any failure is only written to the
                // console. The Disconnect below also drops the attachment.
                db_Cmd = new SQLiteCommand("ATTACH @file AS import; INSERT OR REPLACE INTO records SELECT * FROM import.records;", db_Conn);
                db_Cmd.Parameters.AddWithValue("@file", filename);
                try
                {
                    db_Cmd.ExecuteNonQuery();
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine("SQL Execution failed: {0}; Reason: {1}", db_Cmd.CommandText, ex.Message);
                }
            }
            Disconnect();
        }

        /// <summary>
        /// Unlike Disconnect, it does not dispose and swallows nothing, and when the connection was
        /// not open it leaves db_Conn set.
        /// </summary>
        public void Close()
        {
            if (db_Conn != null)
            {
                if (db_Conn.State == ConnectionState.Open)
                {
                    db_Conn.Close();
                    db_Conn = null;
                }
            }
        }

        /// <summary>
        /// Returns the visits array of the first record whose date equals dt1 exactly, time
        /// included, or null when none does; the array itself is returned, not a copy.
        /// </summary>
        private int[] GetVisitsArray(DateTime dt1, List<Record> list)
        {
            foreach (Record r in list)
            {
                if (r.m_Date == dt1)
                    return r.m_Visits;
            }
            return null;
        }
        /// <summary>
        /// Replaces the extended list, or the extended error list when isError is set, with one
        /// Record per row of a query that must return date, blob and battery in that order. On a
        /// closed connection it returns at once and the list keeps its old content.
        /// </summary>
        private void SetRecords(string selectQery, bool isError)
        {
            if (db_Conn.State != ConnectionState.Open)
                return;
            db_Cmd = new SQLiteCommand(selectQery, db_Conn);
            db_Reader = db_Cmd.ExecuteReader();

            if (isError)
                m_ExtendedErrList = new List<Record>();
            else
                m_ExtendedRecList = new List<Record>();
            Record temp_r;
            int records = 0;
            while (db_Reader.Read())
            {
                DateTime get;
                get = new DateTime();

                get = db_Reader.GetDateTime(0);
                //
                // Get array of ints
                //
                byte[] result = new byte[db_Reader.GetBytes(1, 0, null, 0, Int32.MaxValue)];
                // Get data from temp result
                db_Reader.GetBytes(1, 0, result, 0, result.Length);
                //Create array of bytes with memory size of int array
                int[] result_int = new int[result.Length / 2];
                // Every two bytes are one 16-bit value in the machine's byte order;
                // UpdateSensorFileExt writes the low byte first, so on a little-endian machine
                // 0x2C, 0x01 reads back as 300 and 0xFF, 0xFF as -1. An odd trailing byte is
                // dropped.
                for (int i = 0; i < result.Length / 2; i++)
                    result_int[i] = BitConverter.ToInt16(result, i * 2);
                temp_r = new Record(
                                get,
                                result_int
                                );
                try
                {
                    // A null or unreadable battery flag counts as OK for extended rows.
                    temp_r.batteryOk = db_Reader.GetInt32(2) == 1 ? true : false;
                }
                catch
                {
                    temp_r.batteryOk = true;
                }
                temp_r.ownerSensor = this;
                if (!isError)
                {
                    m_ExtendedRecList.Add(temp_r);
                }
                else
                {
                    m_ExtendedErrList.Add(temp_r);
                }
                records++;
            }
            db_Reader.Close();
        }
        /// <summary>
        /// For a triple sensor, extended records and extended errors are merged from the three
        /// numbered files; otherwise both tables are read from the main file, and the connection is
        /// released afterwards.
        /// </summary>
        public void LoadExtendedData()       
        {
            if (TripleSensor)
            {
                Dictionary<DateTime, List<int[]>> completeRecords = new Dictionary<DateTime, List<int[]>>();
                TripleLoyaltyExtRow(completeRecords, false, "SELECT * FROM " + "records_extended" + " ORDER BY date ASC");
                // A fresh dictionary for the error pass keeps extended errors apart from extended
                // records.
                completeRecords = new Dictionary<DateTime, List<int[]>>();
                TripleLoyaltyExtRow(completeRecords, true, "SELECT * FROM " + "errors_extended" + " ORDER BY date ASC");
                return;
            }

            // Connect runs only when no connection is open, so an already open connection is
            // queried as it is.
            if ((this.db_Conn == null) || db_Conn.State != ConnectionState.Open)
                this.Connect("");

            // Failures in either query are swallowed, and a list already replaced keeps whatever
            // rows were read before the failure.
            try
            {
                SetRecords("SELECT * FROM " + "records_extended"
                                   + " ORDER BY date ASC",
                                false);

                SetRecords("SELECT * FROM " + "errors_extended"
                                   + " ORDER BY date ASC",
                                true);
            }
            catch { }
            Disconnect();
        }

        /// <summary>
        /// Reads the same extended query from files 1, 2 and 3 and gathers each date's arrays in
        /// file order, then replaces the target list with one Record per date whose visits are the
        /// three arrays joined end to end.
        /// </summary>
        private void TripleLoyaltyExtRow(Dictionary<DateTime, List<int[]>> completeRow, bool isError, string sql)
        {
            for (var i = 1; i <= 3; i++)
            {
                // The Disconnect at the end of each pass nulls db_Conn, which is what lets this
                // Connect open the next numbered file rather than reopen the previous one.
                Connect(i.ToString());
                try
                {
                    db_Cmd = new SQLiteCommand(sql, db_Conn);
               
                    db_Reader = db_Cmd.ExecuteReader();
                    int[] result_int = null;
                    DateTime get;
                    get = new DateTime();

                    while (db_Reader.Read())
                    {

                        get = db_Reader.GetDateTime(0);

                        List<int[]> singleRecList = new List<int[]>();

                        byte[] result = new byte[db_Reader.GetBytes(1, 0, null, 0, Int32.MaxValue)];
                        // Get data from temp result
                        db_Reader.GetBytes(1, 0, result, 0, result.Length);
                        //Create array of bytes with memory size of int array
                        result_int = new int[result.Length / 2];
                        for (int j = 0; j < result.Length / 2; j++)
                            result_int[j] = BitConverter.ToInt16(result, j * 2);

               
                        // An array's position in a date's list is the order in which the files
                        // produced it, first file first.
                        if (completeRow.ContainsKey(get))
                        {
                            completeRow[get].Add(result_int);
                        }
                        else
                        {
                            singleRecList.Add(result_int);
                            completeRow.Add(get, singleRecList);
                        }
                    }
                    db_Reader.Close();
                    // A file that produced no rows adds a null to every date seen so far, which
                    // keeps the later files' arrays at their positions; the nulls become zero
                    // arrays below.
                    if (result_int == null)
                    {
                        foreach (var r in completeRow)
                        {
                            r.Value.Add(result_int);
                        }
                    }
                }
                catch { }
                Disconnect();

            }

            if (isError)
                m_ExtendedErrList = new List<Record>();
            else
                m_ExtendedRecList = new List<Record>();

            foreach (var singleRow in completeRow)
            {
                var triples = singleRow.Value;
                // A missing or null part becomes 24 * 12 = 288 zeros, and the parts are joined in
                // file order: with three full parts the result holds 864 values, with the second
                // file's part starting at index 288.
                int[] first = triples[0] == null ? EmptyArray((24 * 12), 0) : triples[0];
                int[] second = triples.Count < 2 ? EmptyArray((24 * 12), 0) : triples[1] == null ? EmptyArray((24 * 12), 0) : triples[1];
                int[] third = triples.Count < 3 ? EmptyArray((24 * 12), 0) : triples[2] == null ? EmptyArray((24 * 12), 0) : triples[2];
                int[] complete = new int[first.Length + second.Length + third.Length];
                Array.Copy(first, complete, first.Length);
                Array.Copy(second, 0, complete, first.Length, second.Length);
                Array.Copy(third, 0, complete, first.Length + second.Length, third.Length);

                Record temp_r = new Record(
                                singleRow.Key,
                                complete
                                );
                // Merged triple records are always marked battery OK, whatever the files stored.
                temp_r.batteryOk = true;
                temp_r.ownerSensor = this;
                if (isError)
                    m_ExtendedErrList.Add(temp_r);
                else
                    m_ExtendedRecList.Add(temp_r);

            }
        }
        /// <summary>
        /// Adds the first four arrays element by element over the first 288 positions and returns
        /// the sums as a one-element list; it needs at least four arrays of at least that length.
        /// </summary>
        private List<int[]> SumArray(List<int[]> arr)
        {
            List<int[]> result = new List<int[]>();
            int[] r = new int[24 * 12];
            for (int i = 0; i < 24 *12; ++i)
                r[i] = (arr[0][i] + arr[1][i] + arr[2][i] + arr[3][i]);
            
            result.Add(r);
            return result;
        }

        /// <summary>
        /// Returns a new array of the given length with every element set to init, for example
        /// EmptyArray(3, 0) gives [0, 0, 0].
        /// </summary>
        public static int[] EmptyArray(int length, int init)
        {
            int[] r = new int[length];
            for (int i = 0; i < r.Length; ++i)
                r[i] = init;

            return r;
        }

        /// <summary>
        /// A triple sensor merges extended records, records and errors from the three numbered
        /// files and then saves the result into the main file. Any other sensor reads records,
        /// errors and records_extended in full from the main file.
        /// </summary>
        public void LoadAll()
        {
            if (TripleSensor)
            {
                Dictionary<DateTime, List<int[]>> completeRecords = new Dictionary<DateTime, List<int[]>>();
                TripleLoyaltyExtRow(completeRecords, false, "SELECT * FROM " + "records_extended" + " ORDER BY date ASC");
                completeRecords = new Dictionary<DateTime, List<int[]>>();
                Dictionary<DateTime, Record> dates = new Dictionary<DateTime, Record>();
                TripleLoyaltyRow(completeRecords, dates, "SELECT * FROM " + "records" + " ORDER BY date ASC", false);
                completeRecords = new Dictionary<DateTime, List<int[]>>();
                dates = new Dictionary<DateTime, Record>();
                TripleLoyaltyRow(completeRecords, dates, "SELECT * FROM " + "errors" + " ORDER BY date ASC", true);
                // Save connects with an empty prefix, so the merged lists are written to the main
                // file.
                Save();
            }
            else
            {
                // errors_extended is not read on this path, and the connection is left open when
                // the reads finish.
                if ((this.db_Conn == null) || db_Conn.State != ConnectionState.Open)
                    this.Connect("");

                if (db_Conn.State == ConnectionState.Open)
                {
                    ReadRecords("SELECT * FROM " + "records"
                                        + " ORDER BY date ASC",
                                     false);

                    ReadRecords("SELECT * FROM " + "errors"
                                       + " ORDER BY date ASC",
                                    true);

                    SetRecords("SELECT * FROM " + "records_extended"
                                        + " ORDER BY date ASC",
                                     false);

                   

                }

            }
            // Only the command and reader fields are cleared; db_Conn stays as it is.
            db_Cmd = null;
            db_Reader = null;
            
        }

        /// <summary>
        /// Reads the same daily query from files 1, 2 and 3, collecting each date's visits arrays
        /// and keeping the first Record seen per date. It then replaces the target list with one
        /// Record per date whose first three slots hold the three files' daily sums.
        /// </summary>
        private void TripleLoyaltyRow(Dictionary<DateTime, List<int[]>> completeRow, Dictionary<DateTime, Record> dateRow, string command, bool isError)
        {
            Record temp_r;
            for (var i = 1; i <= 3; i++)
            {
                Connect(i.ToString());
                if (db_Conn.State == ConnectionState.Open)
                {
                    db_Cmd = new SQLiteCommand(command, db_Conn);
                    bool queryWasOk = false;
                    try
                    {
                        db_Reader = db_Cmd.ExecuteReader();
                        queryWasOk = true;
                    }
                    catch
                    {
                      queryWasOk = false;
                    } 

                    // This reset is repeated after the loop, so in the end the list holds only the
                    // merged rows.
                    if (isError)
                        m_ErrList = new List<Record>();
                    else
                        m_RecList = new List<Record>();
                    int y = 1;
                    // Each Record is built with 24 slots, as in Load.
                    int start = 24;
                    int records = 0;
                    while (queryWasOk && db_Reader.Read())
                    {
                        List<int[]> singleRecList = new List<int[]>();
              
                        temp_r = null;
                        ++records;
                        DateTime getdatetime;
                        getdatetime = new DateTime();
                        DateTime getfirst;
                        getfirst = new DateTime();
                        DateTime getlast;
                        getlast = new DateTime();
                        try
                        {
                            getdatetime = db_Reader.GetDateTime(0);
                            getfirst = db_Reader.GetDateTime(1);
                            getlast = db_Reader.GetDateTime(2);
                        }
                        catch
                        {
                            // Rows whose three time columns cannot be read are logged with their
                            // position and skipped, so that date gets nothing from this file.
                            Console.WriteLine("Cannot load DateTime for sensor {0} record {1}", m_Serial, records);
                            
                            continue;
                        }
                        try
                        {
                            temp_r = new Record(
                                            getdatetime,
                                            getfirst,
                                            getlast,
                                            db_Reader.GetString(3),
                                            db_Reader.GetInt32(4),
                                            y,
                                            start
                                            );
                        }
                        catch
                        // Some pssessors can give us incorrect value in DB for visits so we just ignore it
                        {
                            temp_r = new Record()
                            {
                                m_Date = db_Reader.GetDateTime(0),
                                m_FirstEntry = db_Reader.GetDateTime(1),
                                m_LastEntry = db_Reader.GetDateTime(2),
                                m_Total = 0
                            };
                        }
                        // Each date collects one visits array per file that has it; dateRow keeps
                        // the Record from the first file that had the date, and that Record later
                        // receives the merged values.
                        if  (completeRow.ContainsKey(getdatetime))
                        {
                            completeRow[getdatetime].Add(temp_r.m_Visits);
                        }
                        else
                        {
                            singleRecList.Add(temp_r.m_Visits);
                            completeRow.Add(getdatetime, singleRecList);

                        }
                        if (!dateRow.ContainsKey(getdatetime))
                            dateRow.Add(getdatetime, temp_r);
                   
                    }
          
                    db_Reader.Close();
                }
                Disconnect();
            }
            if (isError)
                m_ErrList = new List<Record>();
            else
                m_RecList = new List<Record>();

            foreach (var sinlgeRow in completeRow)
            {
                var triples = sinlgeRow.Value;
                Record afterTriple = dateRow[sinlgeRow.Key];
                // Each file's visits are summed to one count and the counts fill slots 0, 1 and 2
                // of a fresh 24-slot array; sums of 12, 0 and 5 give [12, 0, 5, 0, ...].
                int firstCount = triples[0] == null ? 0 : triples[0].Sum();
                int secondCount = sinlgeRow.Value.Count < 2 ? 0 : triples[1] == null ? 0 : triples[1].Sum();
                int thirdCount = sinlgeRow.Value.Count < 3 ? 0 : triples[2] == null ? 0 : triples[2].Sum();

                int[] overridenArray = EmptyArray(24, 0);
                overridenArray[0] = firstCount;
                overridenArray[1] = secondCount;
                overridenArray[2] = thirdCount;
                afterTriple.m_Visits = overridenArray;
                // The visits text is rebuilt to match the new array, so Save stores the three
                // counts.
                afterTriple.m_VisitsStr = GetVisitsStr(firstCount, secondCount, thirdCount);
                afterTriple.batteryOk = true;
                afterTriple.ownerSensor = this;
                if (isError)
                    m_ErrList.Add(afterTriple);
                else
                    m_RecList.Add(afterTriple);

            }
        }
       
        /// <summary>
        /// Builds the visits text as 24 five-character fields: the three counts zero-padded, then
        /// 21 fields of 00000. Counts 42, 7 and 0 give 000420000700000 followed by 105 zeros, 120
        /// characters in all; each count must be non-negative and at most five digits long for the
        /// padding to work.
        /// </summary>
        public static string GetVisitsStr(int pos, int neu, int neg)
        {
            String source = "00000";
            String target = string.Empty;

            String sPos = pos.ToString();
            String sNeu = neu.ToString();
            String sNeg = neg.ToString();
            target += source.Substring(0, 5 - sPos.Length) + sPos;
            target += source.Substring(0, 5 - sNeu.Length) + sNeu;
            target += source.Substring(0, 5 - sNeg.Length) + sNeg;


            // Fields 3 to 23 are always zero.
            for (int i = 3; i < 24; i++)
            { 
                target += source;
            }
            return target;
        }

        /// <summary>
        /// Reads the whole errors table into m_ErrList, ascending by date.
        /// </summary>
        private void ReadErrors(int count=-1)
        {
            db_Cmd = new SQLiteCommand("SELECT * FROM errors ORDER BY date ASC", db_Conn);
            Record temp_r;

            bool queryWasOk = false;
            try
            {
                db_Reader = db_Cmd.ExecuteReader();
                queryWasOk = true;
            }
            catch
            {
                queryWasOk = false;
            } 


            // With count below 2 the error list is replaced; otherwise rows are appended to the
            // existing list.
            if (count<2) m_ErrList = new List<Record>();
            int y = 1;
            int start = 24;
            while (queryWasOk && db_Reader.Read())
            {
                temp_r = new Record();
        

                try
                {
                    temp_r = new Record(
                                    db_Reader.GetDateTime(0),
                                    db_Reader.GetDateTime(1),
                                    db_Reader.GetDateTime(2),
                                    db_Reader.GetString(3),
                                    db_Reader.GetInt32(4),
                                    y,
                                    start
                                    );
                    temp_r.batteryOk = db_Reader.GetInt32(5) == 1 ? true : false;
                }
                catch
                {
                    // A row with any unreadable field, the battery flag included, is skipped
                    // entirely rather than kept as a zero-total record.
                    continue;
                }
                temp_r.ownerSensor = this;
                m_ErrList.Add(temp_r);

            }
            db_Reader.Close();
        }

        /// <summary>
        /// Reads every row of the given query into m_RecList, or into m_ErrList when isError is
        /// set. Rows with unreadable times are logged and skipped, and rows with unreadable visits
        /// or total are kept as zero-total records.
        /// </summary>
        private void ReadRecords(string command, bool isError, int count = -1)
        {
            db_Cmd = new SQLiteCommand(command, db_Conn);
            Record temp_r;

            bool queryWasOk = false;
            try
            {
                db_Reader = db_Cmd.ExecuteReader();
                queryWasOk = true;
            }
            catch
            {
                queryWasOk = false;
            } 
            


            // LoadAll leaves count at -1, so the target list starts empty.
            if (count <2)
            {
                if (isError)
                    m_ErrList = new List<Record>();
               
                else
                    m_RecList = new List<Record>();

            }
            int y = 1;
            int start = 24;
            int records = 0;
            while (queryWasOk && db_Reader.Read())
            {
                int[] temp = null;
                
                ++records;
                DateTime getdatetime;
                getdatetime = new DateTime();
                DateTime getfirst;
                getfirst = new DateTime();
                DateTime getlast;
                getlast = new DateTime();
                // All three time columns must be readable; otherwise the row is logged with its
                // position and skipped.
                try
                {
                    getdatetime = db_Reader.GetDateTime(0);
                    getfirst = db_Reader.GetDateTime(1);
                    getlast= db_Reader.GetDateTime(2);
                }
                catch 
                {
                        Console.WriteLine("Cannot load DateTime for sensor {0} record {1}", m_Serial, records);
                        continue;
                }
                try
                {
                    temp_r = new Record(
                                    getdatetime,
                                    getfirst,
                                    getlast,
                                    db_Reader.GetString(3),
                                    db_Reader.GetInt32(4),
                                    y,
                                    start
                                    );
  
                }
                catch
                // Some pssessors can give us incorrect value in DB for visits so we just ignore it
                {
                    temp_r = new Record()
                    {
                        m_Date = db_Reader.GetDateTime(0),
                        m_FirstEntry = db_Reader.GetDateTime(1),
                        m_LastEntry = db_Reader.GetDateTime(2),
                        m_Total = 0
                    };
                }
                // With count above 1, a row whose exact date matches a listed record has that
                // record's visits added slot by slot when the lengths agree; [1, 2] plus [3, 0]
                // gives [4, 2].
                if (count > 1)
                {
                    temp = GetVisitsArray(getdatetime, isError ? m_ErrList : m_RecList);
                    if (temp != null && temp_r.m_Visits.Length == temp.Length)
                    {
                        for (int i = 0; i < temp_r.m_Visits.Length; ++i)
                            temp[i] = temp_r.m_Visits[i] + temp[i];
                        temp_r.m_Visits = temp;
                    }
                    if (isError)
                        m_ErrList = new List<Record>();
                    else
                        m_RecList = new List<Record>();
                }
                try
                {
                   // A null or unreadable battery column leaves Record's default flag.
                   temp_r.batteryOk = db_Reader.GetInt32(5) == 1 ? true : false;
                }
                catch { }

                temp_r.ownerSensor = this;
                if (isError)
                    m_ErrList.Add(temp_r);
                else
                    m_RecList.Add(temp_r);

            }
            db_Reader.Close();
        }

        /// <summary>
        /// Replaces m_ErrList with error rows from from to to plus one day. It has no fallback for
        /// malformed rows, so such a row throws out of the method before Disconnect runs.
        /// </summary>
        public void LoadErrors(DateTime from, DateTime to)
        {
            if ((this.db_Conn == null) || db_Conn.State != ConnectionState.Open)
                try { this.Connect(""); }
                catch (Exception e1) { }

            if (db_Conn.State == ConnectionState.Open)
            {

                string cmd = "SELECT * FROM " + "errors" + " WHERE date BETWEEN '" + from.ToString("yyyy-MM-dd") +
                    "' AND '" + to.AddDays(1).ToString("yyyy-MM-dd") + "' ORDER BY date ASC";
                db_Cmd = new SQLiteCommand(cmd, db_Conn);
                db_Reader = db_Cmd.ExecuteReader();

                m_ErrList = new List<Record>();
                Record temp_r;
                while (db_Reader.Read())
                {

                    temp_r = new Record(
                                    db_Reader.GetDateTime(0),
                                    db_Reader.GetDateTime(1),
                                    db_Reader.GetDateTime(2),
                                    db_Reader.GetString(3),
                                    db_Reader.GetInt32(4),
                                    1,
                                    24
                                    );
                    temp_r.ownerSensor = this;
                    m_ErrList.Add(temp_r);
                }
                db_Reader.Close();
                db_Cmd = null;
                Disconnect();
            }

        }

        /// <summary>
        /// Overrides only the working window; Load applies it and then calls UnsetWindow, so the
        /// override lasts until that Load's windowing step has run.
        /// </summary>
        public void SetWindow(int from, int to)
        {
            _windowFrom = from;
            _windowTo = to;
        }

        /// <summary>
        /// Copies the persisted window back into the working fields; Load calls it after applying
        /// the window.
        /// </summary>
        public void UnsetWindow()
        {
            _windowFrom = this.WindowModeFrom;
            _windowTo = this.WindowModeTo;
        }

        /// <summary>
        /// Overrides only the working correction; Load applies it and then restores the persisted
        /// value through UnsetCorrection.
        /// </summary>
        public void SetCorrection(int Correction)
        {
            _StaffSub = Correction;
        }

        /// <summary>
        /// Copies the persisted correction back into the working field.
        /// </summary>
        public void UnsetCorrection()
        {
            _StaffSub =this.StaffSub;
        }

             
        /// <summary>
        /// A zero-day range, with from equal to to, turns SUMMARY into WEEK and every other step
        /// into HOUR before calling the full Load with fulfill false; any longer range passes the
        /// step through unchanged.
        /// </summary>
        public void Load(DateTime from, DateTime to, STEP st)
        {
            
            double days = (to - from).TotalDays;
            if (days == 0)
                Load(from, to, st == STEP.SUMMARY ? STEP.WEEK : STEP.HOUR, false);
            else
                Load(from, to, st, false);
        }
        /// <summary>
        /// Day-step load that passes the fulfill flag through to the full Load.
        /// </summary>
        public void Load(DateTime from, DateTime to, bool fulfill)
        {
            Load(from, to, STEP.DAY, fulfill);
        }



        /// <summary>
        /// Moves the record's total towards zero by Correction visits, one visit per slot per pass
        /// in slot order; a Correction of 0 or less changes nothing.
        /// </summary>
        public static void DoCorrection(int Correction, Record r)
        {
            if (!(0 < r.m_Total))
            {
                // Zero or negative total: each negative slot is raised by one per pass, and the
                // total rises with it.
                while (Correction > 0)
                {
                    for (int i = 0; i < r.m_Visits.Length; i++)
                    {
                        if (r.m_Visits[i] < 0)
                        {
                            r.m_Visits[i] = r.m_Visits[i] + 1;
                            Correction -= 1;
                            r.m_Total = r.m_Total + 1;
                        }
                        if (!(Correction > 0))
                        {
                            break;
                        }
                    }
                    // Stops once the total reaches 0, even if some correction is left.
                    if (r.m_Total >= 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                // Positive total: one visit is taken from each positive slot per pass. With
                // Correction 3 and visits [2, 0, 1] (total 3), the first pass gives [1, 0, 0] and
                // total 1 with 1 left, and the second gives [0, 0, 0] and total 0.
                while (Correction > 0)
                {
                    for (int i = 0; i < r.m_Visits.Length; i++)
                    {
                        if (r.m_Visits[i] > 0)
                        {
                            r.m_Visits[i] = r.m_Visits[i] - 1;
                            Correction -= 1;
                            r.m_Total = r.m_Total - 1;
                        }
                        if (!(Correction > 0))
                        {
                            break;
                        }
                    }
                    // The loop also stops once the total reaches zero, even when some correction
                    // is left.
                    if (r.m_Total <= 0)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Zeroes the slots before from and the slots from to onward, then sets m_Total to the sum
        /// of what remains; with from 8 and to 18 only slots 8 to 17 count. The total is recomputed
        /// even when nothing is zeroed, so any earlier m_Total is replaced.
        /// </summary>
        public static void DoWindow(int from, int to, Record r)
        {
            r.m_Total = 0;
            for (int i = 0; i < from; i++)
                r.m_Visits[i] = 0;

            for (int i = r.m_Visits.Length - 1; i >= to; i--)
                r.m_Visits[i] = 0;

            for (int i = 0; i < r.m_Visits.Length; i++)
            {
                r.m_Total = r.m_Visits[i] + r.m_Total;
            }
        }
        /// <summary>
        /// Fills m_RecList for the range at the given step. DAY, HOUR and SUMMARY read rows
        /// directly; WEEK, MONTH, QUARTER and YEAR call the day load once per chunk and keep one
        /// summed record per chunk. In every case it finishes by releasing the connection and
        /// reloading the extended data.
        /// </summary>
        public void Load(DateTime from, DateTime to, STEP currentStep, bool fulfill)
        {
            List<Record> tempRecList;
            Record temp_r;
            double iahead = 0;
            // Span of the request in days, used later to drop the extra day that is read when
            // StartOfDay is set.
            double temp_daysInWeek = (to - from).TotalDays;
            double daysInWeek = 7;
            // SUMMARY reads rows like DAY; the only difference is that DivisionByTwo is skipped.
            STEP realStep = currentStep == STEP.SUMMARY ? STEP.DAY : currentStep;
            if ((this.db_Conn == null) || db_Conn.State != ConnectionState.Open)
                this.Connect("");

            //
            // If we have start of the day set, we need add one day to the end of the report range
            // because we need to count starting from the first column of the day
            //
            if (StartOfDay > 0)
                iahead = 1;

            // Only DAY and HOUR read rows here; the roll-up steps get their rows from the
            // per-chunk Load calls further down.
            if (db_Conn.State == ConnectionState.Open && (realStep == STEP.HOUR || realStep == STEP.DAY))
            {
                string cmd = "SELECT * FROM " + "records" + " WHERE date BETWEEN '" + from.ToString("yyyy-MM-dd") +
                    "' AND '" + to.AddDays(1 + iahead).ToString("yyyy-MM-dd") + "' ORDER BY date ASC";
                db_Cmd = new SQLiteCommand(cmd, db_Conn);
                db_Reader = db_Cmd.ExecuteReader();

                m_RecList = new List<Record>();
                // y is -1 for a sensor marked negative and 1 otherwise, and is handed to Record's
                // constructor together with 24 slots.
                bool positive = m_Negative ? false : true;
                int y = positive ? 1 : -1;
                while (db_Reader.Read())
                {
                    
                    try
                    {
                        temp_r = new Record(
                                        db_Reader.GetDateTime(0),
                                        db_Reader.GetDateTime(1),
                                        db_Reader.GetDateTime(2),
                                        db_Reader.GetString(3),
                                        db_Reader.GetInt32(4),
                                        y,
                                        24
                                        );
                    }
                    catch
                    // Some presenters can give us incorrect value in DB for visits so we just ignore it
                    {
                        temp_r = new Record()
                        {
                            m_Date = db_Reader.GetDateTime(0),
                            m_FirstEntry = db_Reader.GetDateTime(1),
                            m_LastEntry = db_Reader.GetDateTime(2),
                            m_Total = 0
                        };
                    }
                    try
                    {
                        temp_r.batteryOk = db_Reader.GetInt32(5) == 1 ? true : false;
                    }
                    catch { }

                    temp_r.ownerSensor = this;
                    // DivisionByTwo runs on each row of a bidirectional sensor, except in SUMMARY.
                    if (m_Bidirectional && !(currentStep == STEP.SUMMARY))
                        temp_r.DivisionByTwo();
                    if (AccumulateValues)
                        temp_r.Accumulate();
                    m_RecList.Add(temp_r);

                }
                db_Reader.Close();
            }

            int y1 = 0;
                  
           
            if (realStep == STEP.DAY || realStep == STEP.HOUR)
            {
                //
                // Add any missing record (even if it wasn't found in the database)
                // This will help e.g. for Live report, so we can have always  7 days back even if one day has no record
                if (addMissingDays)
                {
                    // The gap filling below runs whether or not any rows were read.
                    bool fnd = false;
                    Record table;
                    // Days are matched by year, month and day only, so a stored time of day does
                    // not matter; the range includes the extra day when StartOfDay is set.
                    for (DateTime d = from; d <= to.AddDays(iahead); d = d.AddDays(1))
                    {
                        fnd = false;
                        foreach (Record rec in m_RecList)
                        {
                            if (rec.m_Date.Year == d.Year && rec.m_Date.Month == d.Month
                                && rec.m_Date.Day == d.Day)
                            {
                                
                                fnd = true;
                                break;
                            }
                        }
                        if (!fnd)
                        {
                            NeedsRecordSort = true;
                            // Placeholder days are marked invalid, so Save skips them, and they
                            // carry a zero total.
                            table = new Record()
                            {
                                m_Date = d,
                                m_FirstEntry = d,
                                m_LastEntry = d,

                                isValid = false,
                                m_Total = 0
                            };

                            m_RecList.Add(table);

                        }


                    }
                    // Sorting by date is needed because placeholders were appended at the end, and
                    // the StartOfDay rotation reads each record's next neighbour.
                    m_RecList.Sort(new Comparison<Record>((x,y) => x.m_Date.CompareTo(y.m_Date)));
                }
            }

            //
            // If we are starting at afternoon we need to reconfigure visits to rotate the array properly
            //
            //
            if (StartOfDay > 0)
            {
                // If we have one more record than days count, we need to remove it because it shifted from first record

                for (int r = 0; r < m_RecList.Count - 1; r++)
                    for (int i = 0; i < m_RecList[r].m_Visits.Length; i++)
                    {
                        // Slot i takes hour i + StartOfDay of its own day or, past 23, of the next
                        // day: with StartOfDay 6, slot 0 gets hour 6 and slot 18 gets the next
                        // day's hour 0. The ascending order makes every value be read before it is
                        // overwritten, since slot i reads only a higher slot of its own day and
                        // the next day is not yet rotated; the last record is not rotated.
                        y1 = i + StartOfDay;
                        if (y1 > 23)
                            m_RecList[r].m_Visits[i] = m_RecList[r + 1].m_Visits[y1 - 24];
                        else
                            m_RecList[r].m_Visits[i] = m_RecList[r].m_Visits[y1];
                    }
                // The unrotated extra day is removed: for a span of 6 days with 8 records the last
                // is dropped, and a one-day request (span 0) keeps one record of two.
                if (m_RecList.Count > temp_daysInWeek && temp_daysInWeek > 0 || m_RecList.Count > temp_daysInWeek && temp_daysInWeek == 0 && m_RecList.Count > 1)
                    m_RecList.RemoveAt(m_RecList.Count - 1);
            }
            //
            // Do additional calculation if we have set the window or corrections
            //
            if (AccumulateValues == false)
            {
                // Each record is windowed first and corrected afterwards, so the correction works
                // on the windowed total.
                foreach (Record r in m_RecList)
                {
                    DoWindow(_windowFrom, _windowTo, r);
                    DoCorrection(_StaffSub, r);
                }
            }
            // Restores the persisted window and correction for every later call, including the
            // per-chunk loads below.
            this.UnsetWindow();
            this.UnsetCorrection();



          
            // Roll-up: walker advances chunk by chunk through the range, each chunk is day-loaded
            // into m_RecList and summed into one record, and that record is dated to the start of
            // its period.
            if (realStep == STEP.WEEK || realStep == STEP.MONTH || realStep == STEP.YEAR || realStep == STEP.QUARTER)
            {



                // Parse record
                double offset = 0;
                DateTime walker = from;
                DateTime end = to;
                DateTime startOfYear = new DateTime(walker.Year, 1, 1);


            

                tempRecList = new List<Record>();
                // The first week chunk runs to Sunday: counting Monday as 1 and Sunday as 7, a
                // Wednesday start gives 7 - 3 + 1 = 5 days.
                if (realStep == STEP.WEEK) {
                    int day = (int)from.DayOfWeek;
                    if (day == 0) day = 7;
                    daysInWeek = 7 - day+1;
                }
                
                while(walker <= end)
                {

                    // Accumulator for one chunk, starting from a default date and a far-future
                    // first entry.
                    temp_r = new Record()
                    {
                        m_FirstEntry = new DateTime(9999,12,12)

                    };



                    // Load correct data based on step. Weeks are normal 
                    // Months are based on number of days it have
                    // Quarters are based as a sum of three months
                    if (realStep == STEP.WEEK)
                    {
                        // Near the end the chunk shrinks to what is left: with walker on a Monday
                        // and end on the Wednesday after it, 2 + 1 = 3 days.
                        if ((end - walker).TotalDays < 6)
                        {
                            daysInWeek = (end - walker).TotalDays + 1;
                            if (daysInWeek == 0)
                                daysInWeek = 7;
                        }

                        // Each chunk is loaded at the DAY step into m_RecList, which this call
                        // then folds into temp_r.
                        this.Load(walker, walker.AddDays(daysInWeek-1));
                        walker = walker.AddDays(daysInWeek);
                        // The chunk length goes back to 7 when at least 7 days remain after the
                        // step.
                        if ((end - walker).TotalDays >= 6) daysInWeek = 7;
                    }
                    else if (realStep == STEP.MONTH)
                    {
                        if (OverrideDaysInMonth > 0)
                        {
                            // With the override, a chunk runs from walker to walker plus
                            // OverrideDaysInMonth days, for example 30, and walker then moves one
                            // calendar month.
                            this.Load(walker, walker.AddDays(OverrideDaysInMonth));
                            walker = walker.AddMonths(1);
                        }
                        else
                        {

                            // A chunk runs from walker to the last day of walker's month, and
                            // walker then moves to the 1st of the next month, so only the first
                            // chunk can start mid-month.
                            DateTime fromd = walker;
                            DateTime td = new DateTime(walker.Year, walker.Month, 1);
                            td = td.AddMonths(1);

                            this.Load(fromd, td.AddDays(-1));
                            td = new DateTime(walker.Year, walker.Month, 1);
                            walker = td.AddMonths(1);
                        }

                    }
                    else if (realStep == STEP.YEAR)
                    {
                        startOfYear = new DateTime(walker.Year, 1, 1);
                        // Both ends are inclusive, so the chunk ends the day before the next
                        // chunk starts.
                        this.Load(walker, walker.AddYears(1).AddDays(-1));
                        walker = walker.AddYears(1);


                    }
                    else if (realStep == STEP.QUARTER)
                    {
                        DateTime fromd = walker;
                        // 3 * ((month - 1) / 3 + 1) is the last month of walker's quarter: month 5
                        // gives 3 * (1 + 1) = 6, and the 1st of the month after it minus one day
                        // is the quarter's last day.
                        DateTime td = new DateTime(walker.Year, 3 * ((walker.Month - 1) / 3 + 1), 1);
                        td = td.AddMonths(1);

                        this.Load(fromd, td.AddDays(-1));
                        // Walker moves to the start of the next quarter, so only the first chunk
                        // can start mid-quarter. Starting on May 15, the next chunk runs from Jul 1
                        // to Sep 30.
                        walker = td;
                    }
                    // The chunk's records are folded in with Record's + operator; with
                    // AccumulateValues the total is instead taken from the chunk's last record.
                    foreach (Record tr in m_RecList)
                    {
                        temp_r += tr;
                        if (AccumulateValues)
                            temp_r.m_Total = this.m_RecList.Last().m_Total;
                    }
                    
                    if (temp_r.m_Date.Year > 1) // Protect from loading something that doesnt exists in database
                    {
                        // Rebuild record date based on requested step
                        if (realStep == STEP.WEEK)
                        {
                            // Week sums are dated back to Monday: a Thursday (4) gives offset -3,
                            // and a Sunday counts as 7 and gives -6.
                            double d = (int)temp_r.m_Date.DayOfWeek;
                            if (temp_r.m_Date.DayOfWeek == DayOfWeek.Sunday) d = 7;
                            if (d > 0)
                                offset = -1 * (d - 1);
                            else
                                offset = 0;
                        }
                        else if (realStep == STEP.MONTH)
                        {
                            // Month sums are dated to day 1 of their month.
                            offset = -1 * (temp_r.m_Date.Day - 1);

                        }
                        else if (realStep == STEP.YEAR)
                        {
                            // Year sums are dated to January 1 of the year the chunk started in.
                            offset = -1 * (int)(temp_r.m_Date - startOfYear).TotalDays;
                        }
                        else
                            offset = 0;

                        // If offset is greater 1 day, it's because of daylight savings
                        if (offset > 1)
                            offset *= -1;
                        // The same offset moves the first and last entry, so they stay in step
                        // with the date.
                        temp_r.m_Date = temp_r.m_Date.AddDays(offset);
                        temp_r.m_FirstEntry = temp_r.m_FirstEntry.AddDays(offset);
                        temp_r.m_LastEntry = temp_r.m_LastEntry.AddDays(offset);
                        tempRecList.Add(temp_r);
                    }
                }
                // The roll-up list replaces the day list, one record per chunk whose sum got a
                // date.
                m_RecList = tempRecList;

            }


            if (AccumulateValues)
            {
                
                // Running total across the final list: totals 5, 3 and 4 become 5, 8 and 12.
                int count = 0;
                foreach (Record r in m_RecList)
                {
                     r.m_Total += count;
                     count = r.m_Total;

                }
       
            }

            // The main file is released before LoadExtendedData opens its own connection; since a
            // roll-up calls Load per chunk, the extended data is also reloaded once per chunk.
            Disconnect();
            db_Cmd = null;

            LoadExtendedData();
        }

        /// <summary>
        /// Day-step load of the range.
        /// </summary>
        public void Load(DateTime from, DateTime to)
        {
            Load(from, to,STEP.DAY);
        }

       

        /// <summary>
        /// Leaves a parameterised INSERT OR REPLACE in db_Cmd for the caller to execute; since date
        /// is the table's key, an existing row for that date is overwritten.
        /// </summary>
        private void PrepareInsert(Record r, string table)
        {
            SQLiteParameter[] p = new SQLiteParameter[6];
            db_Cmd = new SQLiteCommand("INSERT OR REPLACE INTO " + table + " (date, first_entry, last_entry, visits, total, battery)" +
                                    "VALUES ( @var1, @var2, @var3, @var4, @var5, @var6 )", db_Conn);
            p[0] = new SQLiteParameter("@var1", r.m_Date);
            p[1] = new SQLiteParameter("@var2", r.m_FirstEntry);
            p[2] = new SQLiteParameter("@var3", r.m_LastEntry);
            p[3] = new SQLiteParameter("@var4", r.m_VisitsStr);
            p[4] = new SQLiteParameter("@var5", r.m_Total);
            p[5] = new SQLiteParameter("@var6", r.batteryOk ? 1 : 0);  //  battery OK = 1,  battery DISCHARGED = 0

            db_Cmd.Parameters.Add(p[0]);
            db_Cmd.Parameters.Add(p[1]);
            db_Cmd.Parameters.Add(p[2]);
            db_Cmd.Parameters.Add(p[3]);
            db_Cmd.Parameters.Add(p[4]);
            db_Cmd.Parameters.Add(p[5]);
        }

        /// <summary>
        /// Same as PrepareInsert for the extended tables, with the visits passed as a binary
        /// parameter taken from m_VisitsByte.
        /// </summary>
        private void PrepareInsertExtended(Record r, string table)
        {
            SQLiteParameter[] p = new SQLiteParameter[3];
            db_Cmd = new SQLiteCommand("INSERT OR REPLACE INTO " + table + " (date, visits, battery)" +
                                    "VALUES ( @var1, @var2, @var3 )", db_Conn);
            p[0] = new SQLiteParameter("@var1", r.m_Date);
            p[1] = new SQLiteParameter("@var2", DbType.Binary); // It's blob!!!
            p[2] = new SQLiteParameter("@var3", r.batteryOk ? 1 : 0);  //  battery OK = 1,  battery DISCHARGED = 0

            p[1].Value = r.m_VisitsByte;

            db_Cmd.Parameters.Add(p[0]);
            db_Cmd.Parameters.Add(p[1]);
            db_Cmd.Parameters.Add(p[2]);
           
        }

        /// <summary>
        /// Needs db_Conn already open; it clears records and errors but not the extended tables.
        /// </summary>
        public void DeleteAll()
        {
            db_Cmd = new SQLiteCommand("DELETE FROM records", db_Conn);
            db_Cmd.ExecuteNonQuery();
            db_Cmd = new SQLiteCommand("DELETE FROM errors", db_Conn);
            db_Cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the four lists into the main file. Nothing is written unless both the record list
        /// and the extended record list exist.
        /// </summary>
        public void Save()
        {

            if (m_RecList == null || m_ExtendedRecList ==null)
                return;
            SQLiteParameter[] p = new SQLiteParameter[5];
            if ((this.db_Conn == null) || db_Conn.State == ConnectionState.Closed)
            {
                try { this.Connect(""); }
                catch (Exception e1) { }
            }

            System.Console.WriteLine("Saving sensor {0} data.", m_Name);
            // All four table updates share one transaction, which is committed only after every
            // update has run.
            SQLiteTransaction lite_ta = db_Conn.BeginTransaction();
            // Sorting is in place by last entry, so callers see both lists in that order
            // afterwards.
            m_RecList.Sort(new Comparison<Record>((x, y) => x.m_LastEntry.CompareTo(y.m_LastEntry)));
            m_ExtendedRecList.Sort(new Comparison<Record>((x, y) => x.m_LastEntry.CompareTo(y.m_LastEntry)));


            UpdateSensorFile(m_RecList, "records");
            UpdateSensorFile(m_ErrList, "errors");
            UpdateSensorFileExt(m_ExtendedRecList, "records_extended");
            UpdateSensorFileExt(m_ExtendedErrList, "errors_extended");

            lite_ta.Commit();
            // The connection is closed and nulled, so the next access reconnects to the main file.
            db_Conn.Close();
            db_Cmd = null;
            db_Reader = null;
            db_Conn = null;
        }

        /// <summary>
        /// Writes each valid record of the list into the given table; placeholder days from Load
        /// are invalid and are skipped.
        /// </summary>
        private void UpdateSensorFile(List<Record> records, string field)
        {
            string cmd;
            foreach(Record r in records)
            {
                 if (r.isValid == false)
                        continue;
                    // A row counts as unchanged when date, last entry and total all match, and
                    // only then is the write skipped; otherwise the insert replaces the row with
                    // the same date, for example a day whose total went from 10 to 12.
                    cmd = String.Format("SELECT count(1) FROM " + field + " WHERE date='{0}'and last_entry = '{1}'and total = {2}",
                        r.m_Date.ToString("yyyy-MM-dd HH:mm:ss"), r.m_LastEntry.ToString("yyyy-MM-dd HH:mm:ss"), r.m_Total
                        );
                    db_Cmd = new SQLiteCommand(cmd, db_Conn);
                    int qrr = int.Parse(db_Cmd.ExecuteScalar().ToString());
                    if (qrr == 0)
                    {
                        PrepareInsert(r, field);
                        db_Cmd.ExecuteNonQuery();
                    }
            }
        }


     


        /// <summary>
        /// Writes every valid record into the given extended table, with no check for an unchanged
        /// row.
        /// </summary>
        private void UpdateSensorFileExt(List<Record> records, string field)
        {
            foreach (Record r in records)
            {
                if (r.isValid == false)
                    continue;

                // The blob is built only when the record has none yet: two bytes per slot, low
                // byte first, so 300 gives 0x2C, 0x01; bits above the sixteenth are dropped.
                if (r.m_VisitsByte == null)
                {
                    r.m_VisitsByte = new byte[r.m_Visits.Count() * 2];
                    for (int i = 0; i < r.m_Visits.Count(); i++)
                    {
                        r.m_VisitsByte[i * 2] = (byte)(r.m_Visits[i] & 0xFF);
                        r.m_VisitsByte[i * 2 + 1] = (byte)((r.m_Visits[i] & 0xFF00) >> 8);

                    }
                }

                PrepareInsertExtended(r, field);
                db_Cmd.ExecuteNonQuery();

            }
        }

        /// <summary>
        /// Strips a trailing _copy and parses the rest as an int; a serial that does not parse is
        /// invalid.
        /// </summary>
        public static bool isSerialValid(string tmps)
        {
            int tempo = 0;
            string seriale = tmps;
            if (seriale.EndsWith("_copy")) seriale = tmps.Remove(seriale.Length - 5, 5);
            if (int.TryParse(seriale, out tempo))
                return isSerialValid(tempo);
            return false;
        }
        /// <summary>
        /// Rejects a serial whose quotient by SERIAL_VERIFY_VALUE is between 1 and 1.5 inclusive,
        /// that is from 20000000 to 30000000: 25000000 gives 1.25 and is invalid, while 19999999 is
        /// valid.
        /// </summary>
        public static bool isSerialValid(int serial)
        {
            double div = (double)serial / Sensor.SERIAL_VERIFY_VALUE;
            if (div >= 1 && div <= 1.5)
                return false;
            return true;
        }
        /// <summary>
        /// Checks this sensor's own serial, _copy suffix included.
        /// </summary>
        public bool isSerialValid()
        {
            return isSerialValid(this.m_Serial);
        }

        /// <summary>
        /// Returns the first record of m_RecList on the same calendar day, ignoring time, or null
        /// when there is none.
        /// </summary>
        public Record GetRecordByDate(DateTime date)
        {
            foreach(Record r in this.m_RecList)
            {
                if (r.m_Date.Year == date.Year && r.m_Date.Month == date.Month && r.m_Date.Day == date.Day)
                    return r;
            }
            return null;
        }
        /// <summary>
        /// Returns the first element of m_RecList, so which record that is depends on how the list
        /// was last filled; after GetLatestRecord it is the newest row.
        /// </summary>
        public Record GetLastRecord()
        {
            if (this.m_RecList != null  && m_RecList.Count > 0)
            return this.m_RecList[0];
            return null;
        }

        /// <summary>
        /// Clears every pooled SQLite connection, forces a garbage collection and waits 25 ms; it
        /// runs after the path-based helpers have closed their local connection.
        /// </summary>
        protected void ClearAllConnections()
        {
            SQLiteConnection.ClearAllPools();
            System.GC.Collect();
            System.Threading.Thread.Sleep(25);
        }

    }
}
