/*
 * Keeps a cash register's sales records in a per-register SQLite file, named from SerialOriginal
 * plus the ".cdb" extension in workingDir, and reads them back as raw rows or as totals per day,
 * week, month, quarter, year or hour. The file and its records table are created on first use, and
 * a file lacking the checks column gets it added before reading or writing. Save and the private
 * Connect, PrepareInsert and DeleteRecord paths share the inherited db_Conn and db_Cmd. SaveOnce,
 * UpdateOnce and LoadData each open and close their own connection. A static parser builds one
 * record at a time from a sequence of POS packets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data.SQLite;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace Desktop.Classes
{
    /// <summary>
    /// Records read from the file or waiting to be written are held in m_RecList. Load and LoadAll
    /// replace that list with new content, so whatever it held before is lost.
    /// </summary>
    public class CashRegister : Sensor
    {

        /// <summary>
        /// The three fields below carry XmlIgnore, so XmlSerializer skips them when the register is
        /// serialized.
        /// </summary>
        [XmlIgnore]
        public Sensor statRef;
        /// <summary>
        /// Appended to SerialOriginal to name the database file, and to SerialOriginal plus "_copy"
        /// to name the copy that dbDelete removes.
        /// </summary>
        [XmlIgnore]
        public string SETTINGS_FILE_EXT = ".cdb";
        /// <summary>
        /// The constructor taking a serial does not create this list, so it can be null; AddRec,
        /// Save and SaveOnce check for that.
        /// </summary>
        [XmlIgnore]
        public List<CashRegisterRecord> m_RecList;

        /// <summary>
        /// A parameterless constructor is what XmlSerializer needs to build the object; this one
        /// also starts the record list empty.
        /// </summary>
        public CashRegister() : base()
        {
            m_RecList = new List<CashRegisterRecord>();
        }

        /// <summary>
        /// m_RecList stays null here until AddRec or one of the load methods sets it.
        /// </summary>
        public CashRegister(String serial, String name, String comments, Group group) : base(serial, name, comments, group)
        {
        }

        /// <summary>
        /// Add rec
        /// </summary>
        /// <param name="crr"></param>
        public void AddRec(CashRegisterRecord crr)
        {
            // Creates the list on the first add for registers built with the serial constructor.
            if (m_RecList == null)
            {
                m_RecList = new List<CashRegisterRecord>();
            }
            m_RecList.Add(crr);
        }

        private bool CheckIfColumnExists(string tableName, string columnName, SQLiteConnection conn)
        {
            SQLiteCommand existsCommand = conn.CreateCommand();
            existsCommand.CommandText = string.Format("PRAGMA table_info({0})", tableName);

            SQLiteDataReader dataReader = existsCommand.ExecuteReader();
            int nameColumn = dataReader.GetOrdinal("Name");

            while (dataReader.Read())
            {
                if (dataReader.GetString(nameColumn).Equals(columnName))
                {
                    dataReader.Close();
                    existsCommand = null;
                    return true;
                }
            }
            dataReader.Close();
            existsCommand = null;
            return false;
        }

        /// <summary>
        /// Opens the shared connection on any given database path. If db_Conn is already set, the
        /// existing object is reused and dbpath is ignored. The schema step that follows matches
        /// Connect's.
        /// </summary>
        public void ConnectForeign(String dbpath)
        {
            if (db_Conn == null)
            {
                db_Conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=False;Compress=False;journal mode=MEMORY");
                db_Conn.ParseViaFramework = true;
            }
            if (db_Conn.State != ConnectionState.Open)
            {
                db_Conn.Open();
            }

            //sqlite checking table columns
            bool isChecksExists = CheckIfColumnExists("records", "checks", db_Conn);

            if (!isChecksExists)
            {
                // The column is appended last and defaults to 0, so older rows read as zero
                // checks. It lands at ordinal 5, the same place a freshly created table puts it,
                // and the readers rely on that position.
                db_Cmd = new SQLiteCommand("ALTER TABLE [records] ADD COLUMN [checks] INTEGER default 0 NULL", db_Conn);
                try
                {
                    db_Cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    e.ToString();
                }
            }

        }


        /// <summary>
        /// Opens db_Conn on the register's own file. For serial S in working directory W the file
        /// is W\S.cdb. A missing file is created together with an empty records table. Callers only
        /// invoke this when db_Conn is null or not open, because Open is called on the connection
        /// without a state check.
        /// </summary>
        private void Connect()
        {
            String dbpath = workingDir + @"\" + this.SerialOriginal + this.SETTINGS_FILE_EXT;
            if (!File.Exists(dbpath))
            {
                if (db_Conn == null)
                {
                    db_Conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=True;Compress=False;journal mode=MEMORY");
                    db_Conn.ParseViaFramework = true;
                }
                // Because date is the primary key and unique, the INSERT OR REPLACE statements
                // later overwrite any row that has the same date instead of adding a second one.
                db_Conn.Open();
                db_Cmd = new SQLiteCommand("CREATE TABLE [records] ([date] DATE  UNIQUE NULL PRIMARY KEY,[time] TIMESTAMP  NULL,[hours] INTEGER  NULL,[items] INTEGER  NULL,[sum] REAL  NULL,[checks] INTEGER default 0 NULL)", db_Conn);
                db_Cmd.ExecuteNonQuery();
            }
            else
            {
                if (db_Conn == null)
                {
                    db_Conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=False;Compress=False;journal mode=MEMORY");
                    db_Conn.ParseViaFramework = true;
                }
                // An existing file is opened with New=False and then brought up to the current
                // schema, just as ConnectForeign does.
                db_Conn.Open();
                //sqlite checking table columns
                bool isChecksExists = CheckIfColumnExists("records", "checks", db_Conn);

                if (!isChecksExists)
                {
                    db_Cmd = new SQLiteCommand("ALTER TABLE [records] ADD COLUMN [checks] INTEGER default 0 NULL", db_Conn);
                    try
                    {
                        db_Cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        e.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Delete database file
        /// </summary>
        public Boolean dbDelete()
        {
            // Removes the "_copy" file first and ignores how that turns out. It then removes the
            // main file and returns true only when the file existed and deletion succeeded. A
            // missing file, or one that cannot be deleted, gives false.
            String dbpath = workingDir + @"\" + this.SerialOriginal + this.SETTINGS_FILE_EXT;
            dbDeleteCopy(workingDir + @"\" + this.SerialOriginal + "_copy" + this.SETTINGS_FILE_EXT);
            if (File.Exists(dbpath))
            {
                try
                {
                    File.Delete(dbpath);
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Any exception from File.Delete, such as a file still held open, is swallowed, so a
        /// failed delete looks the same as a successful one to the caller.
        /// </summary>
        public void dbDeleteCopy(String path)
        {
            if (File.Exists(path))
            {
                try
                {
                    // The delete matches on date and on the sum as text with two decimals and a
                    // dot separator, so a record whose stored sum differs in formatting or
                    // rounding is not removed; a sum of zero is sent as "0".
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes every record in m_RecList through the shared connection inside one transaction.
        /// Each record gets a fresh command from PrepareInsert, which is executed right away. The
        /// connection is closed at the end, so the next shared-connection call must reconnect.
        /// </summary>
        public void Save()
        {
            if (m_RecList == null)
            {
                return;
            }
            SQLiteParameter[] parameters = new SQLiteParameter[5];
            

            if (db_Conn == null || db_Conn.State == ConnectionState.Closed)
            {
                // Connect creates the file and table if needed, so a first save on a new register
                // still has a table to insert into.
                this.Connect();
            }
            Console.WriteLine("Saving Cash Register {0} data.", this.m_Name);
            SQLiteTransaction trans = db_Conn.BeginTransaction();
            foreach (CashRegisterRecord rec in this.m_RecList)
            {
                this.PrepareInsert(rec);
                try
                {
                    // A record that fails to insert is skipped silently and the rest are still
                    // written and committed.
                    db_Cmd.ExecuteNonQuery();
                }
                catch
                {
                    
                }
            }
            trans.Commit();
            db_Conn.Close();
        }

        /// <summary>
        /// Writes m_RecList through a local connection opened and closed here. For every format
        /// except "DGL format", records with the same When are merged first. Sum, Articles and
        /// Checks are added up, Hours is taken from the first record of the group, and the results
        /// are sorted by When. For example, two records at the same moment with sums 10 and 5.5 and
        /// checks 1 and 2 become one record with sum 15.5 and 3 checks.
        /// </summary>
        public void SaveOnce(Shared.CashRegisterImportFormat currentFormat)
        {
            

            if (m_RecList == null)
            {
                return;
            }

            List<CashRegisterRecord> records =
            new List<CashRegisterRecord>();

            if (currentFormat.FormatName != "DGL format")
            {
                records.AddRange(
                m_RecList.GroupBy(r => r.When)
                   .Select(r => new CashRegisterRecord
                   { When = r.Key, Sum = r.Sum(x => x.Sum), Hours = r.Select(x => x.Hours).First(), Articles = r.Sum(x => x.Articles), Checks = r.Sum(x => x.Checks) })
                   .OrderBy(x => x.When)
                   .ToList()
                );
                // m_Records becomes the number of merged records in this batch, not the row count
                // of the file. In DGL format it is left unchanged.
                this.m_Records = (uint)records.Count;
            }

            String dbpath = workingDir + @"\" + this.SerialOriginal + this.SETTINGS_FILE_EXT;
            SQLiteCommand cmd = null;
            SQLiteConnection conn = null;

            // The table creation below is not inside the try, so a failure there propagates; only
            // a failure to open returns without saving.
            if (!File.Exists(dbpath))
            {
                try
                {
                    conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=True;Compress=False;journal mode=MEMORY");
                    conn.ParseViaFramework = true;
                    conn.Open();
                }
                catch
                {
                    return;
                }
                
                cmd = new SQLiteCommand("CREATE TABLE [records] ([date] DATE  UNIQUE NULL PRIMARY KEY,[time] TIMESTAMP  NULL,[hours] INTEGER  NULL,[items] INTEGER  NULL,[sum] REAL  NULL,[checks] INTEGER default 0 NULL)", conn);
                cmd.ExecuteNonQuery();
            }
            else
            {
                conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=False;Compress=False;journal mode=MEMORY");
                conn.ParseViaFramework = true;
                conn.Open();

                //Adding checks column in existing records db
                bool isChecksExists = CheckIfColumnExists("records", "checks", conn);

                if (!isChecksExists)
                {
                    // The ALTER runs in its own transaction, which is committed only if it
                    // succeeds and rolled back otherwise, so the save below is not nested in it.
                    SQLiteTransaction alter = conn.BeginTransaction();
                    cmd = new SQLiteCommand("ALTER TABLE [records] ADD COLUMN [checks] INTEGER  default 0 NULL", conn);
                    try
                    {
                        cmd.ExecuteNonQuery();
                        alter.Commit();
                    }
                    catch (Exception e)
                    {
                        e.ToString();
                        alter.Rollback();
                    }
                }
            }

            // The finally closes the local connection even when saving throws. Errors on single
            // records are already swallowed inside ProceedCashRegisterRecords.
            try
            {
                
                Console.WriteLine("Saving Cash Register {0} data.", this.m_Name);
                // All inserts share one transaction and become visible together at the commit.
                SQLiteTransaction trans = conn.BeginTransaction();
                if (currentFormat.FormatName != "DGL format")
                    this.ProceedCashRegisterRecords(records, cmd, conn);
                else
                    this.ProceedCashRegisterRecords(m_RecList, cmd, conn);
                trans.Commit();
            }
            finally
            {
                if (conn != null) conn.Close();
            }
            this.ClearAllConnections();
        }

        /// <summary>
        /// Inserts or replaces one row per record on the given connection. The incoming cmd is
        /// overwritten with a new command for each record. An insert that throws is skipped, and
        /// the loop carries on.
        /// </summary>
        private void ProceedCashRegisterRecords(List<CashRegisterRecord> records, SQLiteCommand cmd, SQLiteConnection conn)
        {
            SQLiteParameter[] parameters = new SQLiteParameter[6];

            foreach (CashRegisterRecord rec in records)
            {
                cmd = new SQLiteCommand("INSERT OR REPLACE INTO records (date, time, hours, items, sum, checks)"+
                                                "VALUES ( @var1, @var2, @var3, @var4, @var5, @var6 )", conn);
                // The date and time columns are both bound to When, so they always hold the same
                // value for rows written here.
                parameters[0] = new SQLiteParameter("@var1", rec.When);
                parameters[1] = new SQLiteParameter("@var2", rec.When);
                parameters[2] = new SQLiteParameter("@var3", rec.Hours);
                parameters[3] = new SQLiteParameter("@var4", rec.Articles);
                parameters[4] = new SQLiteParameter("@var5", rec.Sum);
                parameters[5] = new SQLiteParameter("@var6", rec.Checks);
                cmd.Parameters.Add(parameters[0]);
                cmd.Parameters.Add(parameters[1]);
                cmd.Parameters.Add(parameters[2]);
                cmd.Parameters.Add(parameters[3]);
                cmd.Parameters.Add(parameters[4]);
                cmd.Parameters.Add(parameters[5]);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch(Exception e)
                {
                    e.ToString();
                }
            }
        }

        /// <summary>
        /// Prepare insert
        /// </summary>
        /// <param name="crr"></param>
        private void PrepareInsert(CashRegisterRecord crr)
        {
            // Builds db_Cmd on the shared db_Conn; Save executes it right after. It therefore
            // needs Connect to have run first.
            SQLiteParameter[] parameters = new SQLiteParameter[6];
            //query
            this.db_Cmd = new SQLiteCommand("INSERT OR REPLACE INTO records (date, time, hours, items, sum, checks) "+
                                                       "VALUES ( @var1, @var2, @var3, @var4, @var5, @var6 )", db_Conn);
            //params
            parameters[0] = new SQLiteParameter("@var1", crr.When);
            parameters[1] = new SQLiteParameter("@var2", crr.When);
            parameters[2] = new SQLiteParameter("@var3", crr.Hours);
            parameters[3] = new SQLiteParameter("@var4", crr.Articles);
            parameters[4] = new SQLiteParameter("@var5", crr.Sum);
            parameters[5] = new SQLiteParameter("@var6", crr.Checks);
            //assign params
            this.db_Cmd.Parameters.Add(parameters[0]);
            this.db_Cmd.Parameters.Add(parameters[1]);
            this.db_Cmd.Parameters.Add(parameters[2]);
            this.db_Cmd.Parameters.Add(parameters[3]);
            this.db_Cmd.Parameters.Add(parameters[4]);
            this.db_Cmd.Parameters.Add(parameters[5]);
        }

        /// <summary>
        /// Refreshes m_LastRec and m_Records through the shared connection, reconnecting after
        /// Disconnect. Connect creates an empty file for a register that has none yet.
        /// </summary>
        public void Update()
        {
            Disconnect();

            if (db_Conn == null || db_Conn.State == ConnectionState.Closed)
            {
                this.Connect();
            }
            if (db_Conn.State == ConnectionState.Open)
            {
                //последняя запись
                db_Cmd = new SQLiteCommand("SELECT date FROM records ORDER BY date DESC LIMIT 0,1", db_Conn);
                try
                {
                    db_Reader = db_Cmd.ExecuteReader();
                    recTab.Clear();
                    recTab.Load(db_Reader);
                    // On an empty table the query returns no rows, so Rows[0] throws. The empty
                    // catch then leaves m_LastRec unchanged.
                    m_LastRec = DateTime.Parse(recTab.Rows[0]["date"].ToString());
                }
                catch
                {
                }
                finally
                {
                }


                //количество записей об изменениях
                db_Cmd = new SQLiteCommand("SELECT count(time) as cnt FROM records", db_Conn);
                try
                {
                    db_Reader = db_Cmd.ExecuteReader();
                    recTab.Clear();
                    recTab.Load(db_Reader);
                    m_Records = uint.Parse(recTab.Rows[0]["cnt"].ToString());
                    
                }
                catch
                {
                }
                finally
                {
                    // recTab is disposed after the second query, while db_Conn stays open when
                    // Update returns.
                    recTab.Dispose();
                }
            }

        }

        /// <summary>
        /// UpdateOnce
        /// </summary>
        public void UpdateOnce()
        {
            // Refreshes m_LastRec and m_Records the same way Update does, but on a local
            // connection that is always closed at the end. A missing file is created with an empty
            // table first, which then gives a count of 0.
            String dbpath = workingDir + @"\" + this.SerialOriginal + this.SETTINGS_FILE_EXT;
            SQLiteCommand cmd = null;
            SQLiteConnection conn = null;
            if (!File.Exists(dbpath))
            {
                try
                {
                    conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=True;Compress=False;journal mode=MEMORY");
                    conn.ParseViaFramework = true;
                    conn.Open();
                }
                catch
                {
                    return;
                }
                cmd = new SQLiteCommand("CREATE TABLE [records] ([date] DATE  UNIQUE NULL PRIMARY KEY,[time] TIMESTAMP  NULL,[hours] INTEGER  NULL,[items] INTEGER  NULL,[sum] REAL  NULL,[checks] INTEGER default 0 NULL)", conn);
                cmd.ExecuteNonQuery();

            }
            else
            {
                conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=False;Compress=False;journal mode=MEMORY");
                conn.ParseViaFramework = true;
                conn.Open();

                //sqlite checking table columns
                bool isChecksExists = CheckIfColumnExists("records", "checks", conn);

                if (!isChecksExists)
                {
                    cmd = new SQLiteCommand("ALTER TABLE [records] ADD COLUMN [checks] INTEGER default 0 NULL ", conn);
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        e.ToString();
                    }
                }
            }
            try
            {
                //последняя запись
                cmd = new SQLiteCommand("SELECT DATETIME(date) FROM records WHERE  DATETIME(date) notnull  ORDER BY date DESC LIMIT 0,1", conn);
                object val = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, and m_LastRec is then left as it
                // was.
                if (val != null)
                {
                    string str = val.ToString();
                    m_LastRec = DateTime.Parse(str);
                }
                cmd = new SQLiteCommand("SELECT count(time) as cnt FROM records", conn);
                object maxcnt = cmd.ExecuteScalar();
                if (maxcnt != null)
                {
                    string str = maxcnt.ToString();
                    this.m_Records = uint.Parse(str);
                }
                else
                    this.m_Records = 0;
            }
            catch
            {
            }
            finally
            {
                if (conn != null) conn.Close();
                cmd = null;
            }
            this.ClearAllConnections();
        }

        /// <summary>
        /// The index refers to m_RecList as currently loaded; an index outside the list throws
        /// ArgumentOutOfRangeException before any database work.
        /// </summary>
        public void DeleteRecord(int index)
        {
            CashRegisterRecord crr = m_RecList[index];
            DeleteRecord(crr);
        }

        /// <summary>
        /// Deletes from the file the row matching the record's date and sum, through the shared
        /// connection, which stays open afterwards. A failure is written to the console and not
        /// rethrown.
        /// </summary>
        private void DeleteRecord(CashRegisterRecord crr)
        {

            if (db_Conn == null || db_Conn.State != ConnectionState.Open)
            {
                this.Connect();
            }
            SQLiteParameter[] parameters = new SQLiteParameter[2];
            // Example: a sum of 12.5 becomes "12.50" regardless of the current culture's decimal
            // comma; a negative sum such as -3 becomes "-3.00", and only a zero sum is sent as "0".
            string sum = crr.Sum != 0 ? string.Format("{0:0.00}", crr.Sum).Replace(',','.') : "0";
            
            // Both conditions must match, so a row with the right date but a different stored sum
            // stays in the table.
            this.db_Cmd = new SQLiteCommand("DELETE FROM records WHERE date=@date AND sum=@sum", db_Conn);
            // WhenFull is sent as "yyyy-MM-dd HH:mm:ss" text, so it matches only rows whose stored
            // date text has exactly that form.
            parameters[0] = new SQLiteParameter("@date", crr.WhenFull.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters[1] = new SQLiteParameter("@sum", sum);
            this.db_Cmd.Parameters.Add(parameters[0]);
            this.db_Cmd.Parameters.Add(parameters[1]);
            try
            {
                this.db_Cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine("Delete record failed: {0}", e.Message);
            }
        }

        /// <summary>
        /// Load data
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        private void LoadData(DateTime from, DateTime to)
        {
            // Replaces m_RecList with the rows of one date range, read through a local connection.
            // An exception from Open is not caught and reaches the caller.
            CashRegisterRecord crr;

            string dbpath = workingDir + @"\" + this.SerialOriginal + this.SETTINGS_FILE_EXT;
            SQLiteConnection conn = new SQLiteConnection(@"Data Source=" + dbpath + ";Version=3;New=False;Compress=False;journal mode=MEMORY");
            conn.ParseViaFramework = true;
            conn.Open();
            if (conn.State == ConnectionState.Open)
            {
                String cmdtext = "SELECT * FROM records WHERE date BETWEEN @from AND @to"
                    + " ORDER BY date ASC";
                SQLiteCommand cmd = new SQLiteCommand(cmdtext, conn);
                cmd.Parameters.Add(new SQLiteParameter("@from", from.ToString("yyyy-MM-dd")));
                // The upper bound is the day after to, written as date-only text. The comparison
                // is on text, so for a one-day range on day D a row stored as "D 14:00:00" falls
                // inside. A row stored as "D+1 00:00:00" sorts after "D+1" and falls outside.
                cmd.Parameters.Add(new SQLiteParameter("@to", to.AddDays(1).ToString("yyyy-MM-dd")));
                try
                {
                    SQLiteDataReader db_Reader = cmd.ExecuteReader();

                    // The list is replaced once the query succeeds; if the query throws, the list is
                    // emptied, so nothing from an earlier period is counted again.
                    m_RecList = new List<CashRegisterRecord>();
                    while (db_Reader.Read())
                    {
                        // Columns are read by position: 1 time, 3 items, 4 sum, 5 checks. The
                        // hours column at position 2 is not read.
                        crr = new CashRegisterRecord(this.m_Serial, db_Reader.GetDateTime(1), db_Reader.GetInt32(3), db_Reader.GetDouble(4), db_Reader.GetInt32(5));
                        m_RecList.Add(crr);
                    }
                    db_Reader.Close();
                    conn.Close();
                }
                catch
                {
                    m_RecList = new List<CashRegisterRecord>();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Загрузить данные за период
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="currentStep"></param>
        public void Load(DateTime from, DateTime to, STEP currentStep)
        {

            // Walks from from to to in spans of the chosen step, with SUMMARY treated as DAY. Each
            // span calls LoadData and then folds that span's records into one CashRegisterRecord
            // with +=. After the loop, m_RecList holds one aggregate per span instead of raw rows.
            // For DAY and HOUR, missing days are then filled with empty placeholders.
            STEP tmpStep;
            // This span in days can be fractional, and is 0 when from equals to.
            double daysCount = (to - from).TotalDays;
            CashRegisterRecord Tmp_rec;

            DateTime d = from;
            DateTime DayNo;
            Double dw = 0;

            List<CashRegisterRecord> r_list = new List<CashRegisterRecord>();

            if (currentStep == STEP.SUMMARY)
            {
                tmpStep = STEP.DAY;
            }
            else
            {
                tmpStep = currentStep;
            }

            while (d <= to)
            {
                DayNo = new DateTime(d.Year, 1, 1);
                Tmp_rec = new CashRegisterRecord();

                //day step
                if (tmpStep == STEP.DAY)
                {
                    // LoadData already reaches to the following day, so passing the same date
                    // twice loads a single day.
                    LoadData(d, d.AddDays(0));
                    d = d.AddDays(1);


                    if (daysCount == 0)
                    {
                        Tmp_rec.Amount = m_RecList.Count;
                    }
                }
                //week step
                else if (tmpStep == STEP.WEEK)
                {
                    // Covers d through d+6, a seven-day span; the next span starts at d+7.
                    LoadData(d, d.AddDays(6));
                    d = d.AddDays(7);
                }
                //month step
                else if (tmpStep == STEP.MONTH)
                {
                    if (OverrideDaysInMonth > 0)
                    {
                        // With an override, the span is d through d plus OverrideDaysInMonth days,
                        // while d still advances by one calendar month.
                        LoadData(d, d.AddDays(OverrideDaysInMonth));
                        d = d.AddMonths(1);

                    }
                    else
                    {
                        LoadData(d, d.AddMonths(1).AddDays(-1d));
                        d = d.AddMonths(1);
                    }
                }
                //year step
                else if (tmpStep == STEP.YEAR)
                {
                    DayNo = new DateTime(d.Year, 1, 1);
                    // The year span ends the day before the same date of the next year, which
                    // the next span starts on.
                    LoadData(d, d.AddYears(1).AddDays(-1));
                    d = d.AddYears(1);
                }
                //quatrer step
                else if (tmpStep == STEP.QUARTER)
                {
                    // A quarter is three calendar months ending the day before the next quarter
                    // starts, and its date is not shifted later on.
                    LoadData(d, d.AddMonths(3).AddDays(-1));
                    d = d.AddMonths(3);
                }
                //hour step
                else if (tmpStep == STEP.HOUR)
                {
                    // Hour mode splits one day's records into per-hour buckets, indexed 0 to 23 by
                    // When.Hour. For example, a record at 14:30 with sum 20 adds 20 to hrsSum[14]
                    // and 1 to hrsAmt[14].
                    LoadData(d, d.AddDays(0));
                    //counting of goods by hours
                    Tmp_rec.Amount = 0;
                    foreach (CashRegisterRecord rec in m_RecList)
                    {
                        Tmp_rec.hrsSum[rec.When.Hour] += rec.Sum;
                        Tmp_rec.hrsArt[rec.When.Hour] += rec.Articles;
                        Tmp_rec.hrsAmt[rec.When.Hour]++;
                        Tmp_rec.hrsChk[rec.When.Hour] += rec.Checks;
                        Tmp_rec.Amount++;
                    }
                    Tmp_rec.When = d;
                    // Amount is set to the day's record count; this gives the same value as the
                    // counting in the loop.
                    Tmp_rec.Amount = m_RecList.Count;
                    //add to full list
                    r_list.Add(Tmp_rec);
                    //increment next day
                    d = d.AddDays(1);

                    // Skipping the code below means every day gets an hour record, even a day with
                    // no data.
                    continue;
                }

                foreach (CashRegisterRecord rec in m_RecList)
                {
                    Tmp_rec += rec;
                }

                // A folded record whose When is still in year 1, such as DateTime.MinValue, is
                // dropped, so spans without data add nothing.
                if (Tmp_rec.When.Year > 1)
                {
                    if (tmpStep == STEP.WEEK)
                    {
                        // Shifts the date back to Monday. Example: a Wednesday gives DayOfWeek 3,
                        // so dw is -2. Sunday counts as 7, so dw is -6.
                        dw = -1.0 * ((int)Tmp_rec.When.DayOfWeek - 1);
                        if (Tmp_rec.When.DayOfWeek == DayOfWeek.Sunday)
                            dw = -6;
                    }
                    else if (tmpStep == STEP.MONTH)
                    {
                        // Moves the date back to the first of its month; a date on day 17 gives dw
                        // = -16.
                        dw = -1.0 * (Tmp_rec.When.Day - 1);
                    }
                    else if (tmpStep == STEP.YEAR)
                    {
                        // Moves the date back to the first of January of the year in which the
                        // span started. DayNo is taken from d before d advances. For example, a
                        // date 40 days past that first of January gives dw = -40.
                        dw = -1.0 * (int)(Tmp_rec.When - DayNo).TotalDays;
                    }
                    else
                    {
                        dw = 0;
                    }
                    // A date before DayNo would give a positive shift; flipping its sign keeps
                    // every shift pointing backwards or at zero.
                    if (dw > 0)
                    {
                        dw *= -1;
                    }
                    //записываем полученные данные
                    Tmp_rec.When = Tmp_rec.When.AddDays(dw);
                    // Amount holds how many raw rows went into this aggregate.
                    Tmp_rec.Amount = m_RecList.Count;
                    r_list.Add(Tmp_rec);
                }
            }
            m_RecList = r_list;

            // The fill only runs when there are no more results than daysCount. For example, with
            // daysCount 3, covering four calendar days, three day records trigger it and four do
            // not.
            if ((tmpStep == STEP.DAY || tmpStep == STEP.HOUR)
                && m_RecList.Count <= daysCount)
            {
                bool found = false;

                CashRegisterRecord newList;
                for (DateTime dtmp = from; dtmp <= to; dtmp = dtmp.AddDays(1))
                {
                    found = false;
                    foreach (CashRegisterRecord tmpC in m_RecList)
                    {
                        // Days are compared on year, month and day only, so a record at any time
                        // of day counts as that day being present.
                        if (tmpC.When.Year == dtmp.Year && tmpC.When.Month == dtmp.Month
                            && tmpC.When.Day == dtmp.Day)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                    {
                        int index = -1;
                        NeedsRecordSort = true;
                        // The placeholder has only When set; NeedsRecordSort tells that the list
                        // now holds such filled-in entries.
                        newList = new CashRegisterRecord();
                        newList.When = dtmp;
                        newList.When = dtmp;
                        newList.When = dtmp;
                        for (int cnt = 0; cnt < m_RecList.Count; cnt++)
                        {
                            // A placeholder goes in front of the first later record; a missing day
                            // after the last record finds no such position and is added at the end.
                            if (newList.When < m_RecList[cnt].When)
                            {
                                index = cnt;
                                break;
                            }
                        }
                        if (index >= 0)
                        {
                            m_RecList.Insert(index, newList);
                        }
                        else
                        {
                            m_RecList.Add(newList);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Loads day by day with the DAY step.
        /// </summary>
        public void Load(DateTime from, DateTime to)
        {
            Load(from, to, STEP.DAY);
        }

        /// <summary>
        /// Загрузить все данные
        /// </summary>
        public void LoadAll()
        {
            // Reads every row in ascending date order into m_RecList through the shared
            // connection, creating an empty file if none exists. A row that cannot be converted,
            // for example one with a NULL value, is reported on the console and skipped, and the
            // rest still load.
            if (db_Conn == null || db_Conn.State != ConnectionState.Open)
                this.Connect();
            if (db_Conn.State == ConnectionState.Open)
            {
                CashRegisterRecord crr;
                String cmdtext =
                      "SELECT * FROM records ORDER BY date ASC";

                db_Cmd = new SQLiteCommand(cmdtext, db_Conn);
                // Unlike the per-row reads, ExecuteReader is outside any try, so a failing query
                // reaches the caller.
                db_Reader = db_Cmd.ExecuteReader();

                m_RecList = new List<CashRegisterRecord>();
                while (db_Reader.Read())
                {
                    try
                    {
                    crr = new CashRegisterRecord(this.m_Serial, db_Reader.GetDateTime(1), db_Reader.GetInt32(3), db_Reader.GetDouble(4), db_Reader.GetInt32(5));
                    m_RecList.Add(crr);
                    }
                    catch
                    {
                        Console.WriteLine("Cashregister data was corrupted "+db_Conn.DataSource.ToString());
                    }

                }

                db_Reader.Close();
            }
            db_Cmd = null;
            db_Reader = null;
            this.ClearAllConnections();
        }

        /// <summary>
        /// 25.01.2009
        /// Parsing POS packages
        /// </summary>
        /// <param name="parts"></param>
        /// <returns></returns>
        static CashRegisterRecord currentParsingRecord;
        /// <summary>
        /// Builds one record from a sequence of POS packets whose type is in parts[0]. A "10"
        /// packet starts a new record from parts[6]. A "21" packet with parts[3] equal to "1" sets
        /// its date from parts[1]. A "22" packet with parts[1] equal to "1" hands the whole array
        /// to SetPOSValues. Packets before the first "10", and unknown types, change nothing, and
        /// the result is always true. The record is static, so all instances share it and two
        /// interleaved packet streams would mix into one record.
        /// </summary>
        public static bool ParsePos(String[] parts)
        {
            

            //additional data packet
            if(parts[0] == "10") {
                currentParsingRecord = new CashRegisterRecord(parts[6]);
            }
            //date packet
            else if (parts[0] == "21")
            {
                if(parts[3] == "1")
                    if (currentParsingRecord != null)
                        currentParsingRecord.SetDate(parts[1]);
            }
            //data packet
            else if (parts[0] == "22")
            {
                if (parts[1] == "1")
                    if (currentParsingRecord != null)
                        currentParsingRecord.SetPOSValues(parts);
            }
            return true;
        }

        /// <summary>
        /// Returns the shared record under construction, or null before any "10" packet. The same
        /// object keeps receiving later "21" and "22" packets until the next "10" replaces it.
        /// </summary>
        public static CashRegisterRecord GetParsedRecord()
        {
            return currentParsingRecord;
        }

        #region CR_model

        /// <summary>
        /// Returns null when the list is null or empty. After Load, the last item is the last span
        /// or a placeholder day, not a raw row.
        /// </summary>
        public CashRegisterRecord GetLastRecord()
        {
            if (m_RecList != null && m_RecList.Count > 0)
            {
                // Returns the last list item, which after LoadAll is the latest date because of
                // the ascending order.
                return m_RecList[m_RecList.Count - 1];
            }
            return null;
        }
        #endregion
    }
}
