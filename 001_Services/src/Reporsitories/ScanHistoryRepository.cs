/*
 * Keeps a local SQLite history of scans in three tables keyed by a text scan id: one row per scan
 * with its times, completion flag and object count, group rows with type, duration and settings,
 * and detail rows naming items. GetDbPath builds the database path and creates the folder, file
 * and tables if they are absent. The public ScanId property is the state every write shares:
 * callers set it, add the scan row, update its object count, then mark it complete. Inserts fall
 * back to the id "UNKNOWN" when it is empty, while the two updates then do nothing and return 0.
 * Times are written as local "dd-MM-yyyy HH:mm:ss" text and parsed back with the same pattern, and
 * ClearOldData deletes every scan but the newest.
 */
using Services.Interfaces;
using Services.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Services.Reporsitories
{
    public class ScanHistoryRepository : RepositoryBase, Interfaces.IScanHistoryRepository
    {
        #region Queries
        /// <summary>
        /// Times and the object count are stored as TEXT, so readers must parse them back with the
        /// same pattern or number format used when writing.
        /// </summary>
        string CREATE_SCANHISTORY_TABLE =
               @"CREATE TABLE IF NOT EXISTS [ScanHistory] 
                ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, 
                 [ScanId] TEXT NOT NULL, 
                 [StartTime] TEXT NOT NULL, 
                 [EndTime] TEXT, 
                 [IsComplete] INTEGER NOT NULL, 
                 [ScannedObjectCount] TEXT NOT NULL);";

        /// <summary>
        /// EndTime is left out, so it stays NULL until COMPLETE_SCANHISTORY_ITEM fills it.
        /// </summary>
        string INSERT_SCANHISTORY_ITEM =
            @"INSERT INTO [ScanHistory] 
                ([ScanId], [StartTime], [IsComplete], [ScannedObjectCount]) 
                VALUES (@ScanId, @StartTime, @IsComplete, @ScannedObjectCount);";

        /// <summary>
        /// Matches on ScanId rather than ID, so if several rows share one scan id, all of them are
        /// marked complete.
        /// </summary>
        string COMPLETE_SCANHISTORY_ITEM =
           @"UPDATE [ScanHistory] 
                Set 
                    [EndTime] = @EndTime,
                    [IsComplete] = @IsComplete
                WHERE [ScanId] = @ScanId;";

        string UPDATE_OBJECTS_SCANHISTORY_ITEM =
          @"UPDATE [ScanHistory] 
                Set 
                    [ScannedObjectCount] = @ScannedObjectCount
                WHERE [ScanId] = @ScanId;";

        private string SELECT_OBJECTS_SCANHISTORY_ITEM =
           @"SELECT [ScannedObjectCount] FROM [ScanHistory] WHERE [ScanId] = @ScanId";

        /// <summary>
        /// Only the columns that ClearOldData needs to choose which scan to keep.
        /// </summary>
        private string SELECT_IDS_SCANHISTORY_ITEM =
           @"SELECT [ID], [ScanId], [StartTime] FROM [ScanHistory]";

        private string DELETE_FROM_SCANHISTORY =
            @"DELETE FROM [ScanHistory] WHERE [ScanId] = @ScanId";

        private string SELECT_ALL_SCANHISTORY =
            @"SELECT * FROM [ScanHistory]";


        /// <summary>
        /// ScanTime holds TimeSpan text and ScanObjects holds a number as text;
        /// GetScanHistoryGroupDetailItems parses both.
        /// </summary>
        string CREATE_SCANHISTORYGROUPDETAILS_TABLE =
           @"CREATE TABLE IF NOT EXISTS [ScanHistoryGroupDetails] 
                ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, 
                 [ScanId] TEXT NOT NULL, 
                 [Type] TEXT NOT NULL, 
                 [ScanTime] TEXT NOT NULL, 
                 [ScanObjects] TEXT NOT NULL,
                 [ScanSettings] TEXT NOT NULL);";

        string INSERT_SCANHISTORYGROUPDETAILS_ITEM =
            @"INSERT INTO [ScanHistoryGroupDetails] 
                ([ScanId], [Type], [ScanTime], [ScanObjects], [ScanSettings]) 
                VALUES (@ScanId, @Type, @ScanTime, @ScanObjects, @ScanSettings);";

        private string DELETE_FROM_SCANHISTORYGROUPDETAILS =
           @"DELETE FROM [ScanHistoryGroupDetails] WHERE [ScanId] = @ScanId";

        private string SELECT_ALL_SCANHISTORYGROUPDETAILS =
            @"SELECT * FROM [ScanHistoryGroupDetails]";


        string CREATE_SCANHISTORYDETAILS_TABLE =
               @"CREATE TABLE IF NOT EXISTS [ScanHistoryDetails] 
                ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, 
                 [ScanId] TEXT NOT NULL, 
                 [Name] TEXT NOT NULL, 
                 [Category] TEXT NOT NULL, 
                 [RootCategory] TEXT NOT NULL);";

        string INSERT_SCANHISTORYDETAILS_ITEM =
            @"INSERT INTO [ScanHistoryDetails] 
                ([ScanId], [Name], [Category], [RootCategory]) 
                VALUES (@ScanId, @Name, @Category, @RootCategory);";

        private string DELETE_FROM_SCANHISTORYDETAILS =
           @"DELETE FROM [ScanHistoryDetails] WHERE [ScanId] = @ScanId";

        private string SELECT_ALL_SCANHISTORYDETAILS =
            @"SELECT * FROM [ScanHistoryDetails]";
        #endregion

        public ScanHistoryRepository(ILog logger) : base(logger)
        {
        }

        /// <summary>
        /// Only the file name; GetDbPath joins it to the data folder.
        /// </summary>
        public override string GetDatabaseFileName()
        {
            return "FennoLin.CH.db";
        }

        /// <summary>
        /// Builds the path under the per-user local application data folder, creating the subfolder
        /// and an empty SQLite file when missing, and then runs the three CREATE TABLE IF NOT
        /// EXISTS statements, so calling it again on an existing database changes nothing and
        /// returns the same path.
        /// </summary>
        protected override string GetDbPath()
        {
            var executableDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var virusEnvironmentDir = System.IO.Path.Combine(executableDirectory, "DraleRel");
            
            if (!Directory.Exists(virusEnvironmentDir))
            {
                Directory.CreateDirectory(virusEnvironmentDir);
            }
            var dbFile = System.IO.Path.Combine(virusEnvironmentDir, GetDatabaseFileName());

            if (!File.Exists(dbFile))
            {
                SQLiteConnection.CreateFile(dbFile);
            }

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbFile + "; Version=3;"))
            {
                // Waits up to 2000 ms for a lock held by another connection instead of failing at
                // once.
                conn.BusyTimeout = 2000;
                conn.Open();

                // creating Tabel ScanHistory
                using (SQLiteCommand cmd = new SQLiteCommand(CREATE_SCANHISTORY_TABLE, conn))
                {
                    cmd.ExecuteNonQuery();
                }

                // Creating Table ScanHistoryDetails (This table will save all the removed item from the previous clean scan)
                using (SQLiteCommand cmd = new SQLiteCommand(CREATE_SCANHISTORYDETAILS_TABLE, conn))
                {
                    cmd.ExecuteNonQuery();
                }

                // creating Table ScanHistoryGroupDetails (This will save the ScanSet details)
                using (SQLiteCommand cmd = new SQLiteCommand(CREATE_SCANHISTORYGROUPDETAILS_TABLE, conn))
                {
                    cmd.ExecuteNonQuery();

                    return dbFile;
                }

            }
        }

        /// <summary>
        /// Key that every insert and update uses; set it before AddScanHistoryItem and keep it
        /// until the scan is complete.
        /// </summary>
        public string ScanId { get; set; }

        /// <summary>
        /// Keeps only the scan whose start time is latest and deletes the rows of every other scan
        /// id from all three tables, so the details and groups of older scans go with them. Returns
        /// 0 whether or not anything was deleted.
        /// </summary>
        public int ClearOldData()
        {
            List<ScanHistoryItem> scans = new List<ScanHistoryItem>();

            this.ExecuteReaderQuery(this.SELECT_IDS_SCANHISTORY_ITEM, reader =>
            {
                // A null reader yields no rows, so nothing is deleted.
                while (reader?.Read() == true)
                {
                    scans.Add(new ScanHistoryItem
                    {
                        ID = int.Parse(reader["ID"].ToString()),
                        ScanID = reader["ScanId"].ToString(),
                        StartTime = DateTime.ParseExact(reader["StartTime"].ToString(), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                    });
                }
            });

            // With zero or one scan row there is nothing older to remove.
            if (scans.Count > 1)
            {
                // Ordering is done on parsed DateTime values because day-first text does not sort
                // in time order. If several rows share the newest scan id, all of them survive the
                // filter below.
                string saveScanId = scans.OrderBy(s => s.StartTime).Last().ScanID;
                foreach (ScanHistoryItem oldScan in scans.Where(s => s.ScanID != saveScanId))
                {
                    // One entry keyed "ScanId" feeds the @ScanId parameter of all three deletes.
                    Dictionary<string, object> scanIdDic = new Dictionary<string, object>() { { "ScanId", oldScan.ScanID } };
                    this.ExecuteNonQueryQuery(this.DELETE_FROM_SCANHISTORY, scanIdDic);
                    this.ExecuteNonQueryQuery(this.DELETE_FROM_SCANHISTORYGROUPDETAILS, scanIdDic);
                    this.ExecuteNonQueryQuery(this.DELETE_FROM_SCANHISTORYDETAILS, scanIdDic);
                }
            }

            return 0;
        }

        /// <summary>
        /// Inserts one scan row with IsComplete 0, object count "0" and the current local time, and
        /// returns the number of rows inserted (1 on success).
        /// </summary>
        public int AddScanHistoryItem()
        {

            int inserts = 0;

            this.ExecuteTransactionQuery(cmd =>
            {
                cmd.CommandText = this.INSERT_SCANHISTORY_ITEM;
                // The values given to AddWithValue are placeholders; each parameter's real value
                // is assigned below, before the command runs.
                cmd.Parameters.AddWithValue("@StartTime", "StartTime");
                cmd.Parameters.AddWithValue("@ScanId", "ScanId");
                cmd.Parameters.AddWithValue("@IsComplete", 0);
                cmd.Parameters.AddWithValue("@ScannedObjectCount", "0");
                // An empty or null ScanId is stored as "UNKNOWN", which the update methods below
                // treat as no scan.
                string scanId = "UNKNOWN";

                if (!string.IsNullOrEmpty(this.ScanId))
                {
                    scanId = this.ScanId;
                }
                cmd.Parameters["@ScanId"].Value = scanId;
                cmd.Parameters["@StartTime"].Value = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                inserts += cmd.ExecuteNonQuery();
            });
            return inserts;
        }

        /// <summary>
        /// Sets EndTime to now and IsComplete to 1 on every row with the current ScanId. Returns 0
        /// without touching the database when ScanId is empty or "UNKNOWN", otherwise the count of
        /// rows changed.
        /// </summary>
        public int CurrentScanSetComplete()
        {
            if (string.IsNullOrEmpty(this.ScanId) || this.ScanId == "UNKNOWN")
            {
                return 0;
            }

            int updates = 0;

            this.ExecuteTransactionQuery(cmd =>
            {
                cmd.CommandText = this.COMPLETE_SCANHISTORY_ITEM;
                cmd.Parameters.AddWithValue("@EndTime", "EndTime");
                cmd.Parameters.AddWithValue("@IsComplete", "IsComplete");
                cmd.Parameters.AddWithValue("@ScanId", "ScanId");
                cmd.Parameters["@EndTime"].Value = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                cmd.Parameters["@IsComplete"].Value = 1;
                cmd.Parameters["@ScanId"].Value = this.ScanId;

                updates += cmd.ExecuteNonQuery();
            });
            return updates;
        }

        /// <summary>
        /// Overwrites the stored object count of the current scan; the count is written as decimal
        /// text, for example 1500 becomes "1500". Returns 0 when ScanId is empty or "UNKNOWN".
        /// </summary>
        public int UpdateCurrentScannedObjects(uint objectCount)
        {
            if (string.IsNullOrEmpty(this.ScanId) || this.ScanId == "UNKNOWN")
            {
                return 0;
            }

            int updates = 0;

            this.ExecuteTransactionQuery(cmd =>
            {
                cmd.CommandText = this.UPDATE_OBJECTS_SCANHISTORY_ITEM;

                cmd.Parameters.AddWithValue("@ScannedObjectCount", "ScannedObjectCount");
                cmd.Parameters.AddWithValue("@ScanId", "ScanId");

                cmd.Parameters["@ScannedObjectCount"].Value = objectCount.ToString();
                cmd.Parameters["@ScanId"].Value = this.ScanId;

                updates += cmd.ExecuteNonQuery();
            });
            return updates;
        }

        /// <summary>
        /// Returns null if the reader is null, otherwise a list that is empty when the table has no
        /// rows. EndTime becomes null when the column is empty, and IsComplete is true only when
        /// the stored value reads "1".
        /// </summary>
        public List<ScanHistoryItem> GetScanHistoryItems()
        {
            List<ScanHistoryItem> scanHistoryItems = null;
            this.ExecuteReaderQuery(this.SELECT_ALL_SCANHISTORY, reader =>
            {
                if (reader == null)
                {
                    return;
                }

                scanHistoryItems = new List<ScanHistoryItem>();
                while (reader.Read())
                {
                    ScanHistoryItem item = new ScanHistoryItem
                    {
                        ID = int.Parse(reader["ID"].ToString()),
                        ScanID = reader["ScanId"].ToString(),
                        StartTime = DateTime.ParseExact(reader["StartTime"].ToString(), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                        EndTime = !string.IsNullOrEmpty(reader["EndTime"].ToString()) ? DateTime.ParseExact(reader["EndTime"].ToString(), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) : (DateTime?)null,
                        IsComplete = reader["IsComplete"].ToString() == "1",
                        ScannedObjectCount = uint.Parse(reader["ScannedObjectCount"].ToString())
                    };

                    scanHistoryItems.Add(item);
                }
            });

            return scanHistoryItems;
        }

        /// <summary>
        /// Adds one group row for the current ScanId, falling back to "UNKNOWN". TimeSpan.ToString
        /// gives the constant format, so 1 h 2 min 3 s is stored as "01:02:03" and TimeSpan.Parse
        /// reads it back in GetScanHistoryGroupDetailItems.
        /// </summary>
        public int InsertScanHistoryGroupItem(string type, uint scannedObjects, TimeSpan scanTime, string settings)
        {
            int inserts = 0;

            this.ExecuteTransactionQuery(cmd =>
            {
                cmd.CommandText = this.INSERT_SCANHISTORYGROUPDETAILS_ITEM;
                cmd.Parameters.AddWithValue("@ScanId", "ScanId");
                cmd.Parameters.AddWithValue("@Type", "Type");
                cmd.Parameters.AddWithValue("@ScanTime", "ScanTime");
                cmd.Parameters.AddWithValue("@ScanObjects", "ScanObjects");
                cmd.Parameters.AddWithValue("@ScanSettings", "ScanSettings");
                string scanId = "UNKNOWN";

                if (!string.IsNullOrEmpty(this.ScanId))
                {
                    scanId = this.ScanId;
                }
                cmd.Parameters["@ScanId"].Value = scanId;
                cmd.Parameters["@Type"].Value = type;
                cmd.Parameters["@ScanTime"].Value = scanTime.ToString();
                cmd.Parameters["@ScanObjects"].Value = scannedObjects.ToString();
                cmd.Parameters["@ScanSettings"].Value = settings;
                inserts += cmd.ExecuteNonQuery();
            });
            return inserts;
        }

        /// <summary>
        /// Returns null if the reader is null, otherwise one object per group row, parsing duration
        /// and object count back from text.
        /// </summary>
        public List<ScanHistoryGroupDetails> GetScanHistoryGroupDetailItems()
        {
            List<ScanHistoryGroupDetails> historyGroupDetailItems = null;
            this.ExecuteReaderQuery(this.SELECT_ALL_SCANHISTORYGROUPDETAILS, reader =>
            {
                if (reader == null)
                {
                    return;
                }

                historyGroupDetailItems = new List<ScanHistoryGroupDetails>();
                while (reader.Read())
                {
                    ScanHistoryGroupDetails item = new ScanHistoryGroupDetails
                    {
                        ID = int.Parse(reader["ID"].ToString()),
                        ScanID = reader["ScanId"].ToString(),
                        Type = reader["Type"].ToString(),
                        ScanTime = TimeSpan.Parse(reader["ScanTime"].ToString()),
                        ScanSettings = reader["ScanSettings"].ToString(),
                        ScanObjects = uint.Parse(reader["ScanObjects"].ToString())
                    };

                    historyGroupDetailItems.Add(item);
                }
            });

            return historyGroupDetailItems;
        }

        /// <summary>
        /// Inserts every item in one transaction callback, reusing a single command whose parameter
        /// values are reassigned for each item. The result is the number of rows inserted, 0 for an
        /// empty list.
        /// </summary>
        public int InsertScanHistoryItems(List<ScanCleanHistoryItem> scanHistoryItems)
        {
            int inserts = 0;

            this.ExecuteTransactionQuery(cmd =>
            {
                cmd.CommandText = this.INSERT_SCANHISTORYDETAILS_ITEM;
                cmd.Parameters.AddWithValue("@ScanId", "ScanId");
                cmd.Parameters.AddWithValue("@Name", "Name");
                cmd.Parameters.AddWithValue("@Category", "Category");
                cmd.Parameters.AddWithValue("@RootCategory", "RootCategory");

                foreach (ScanCleanHistoryItem item in scanHistoryItems)
                {
                    // Every item in the batch gets the same scan id, the current ScanId or
                    // "UNKNOWN".
                    string scanId = "UNKNOWN";

                    if (!string.IsNullOrEmpty(this.ScanId))
                    {
                        scanId = this.ScanId;
                    }
                    cmd.Parameters["@ScanId"].Value = scanId;
                    cmd.Parameters["@Name"].Value = item.Name;
                    cmd.Parameters["@Category"].Value = item.Category;
                    cmd.Parameters["@RootCategory"].Value = item.RootCategory;
                    inserts += cmd.ExecuteNonQuery();
                }
            });
            return inserts;
        }

        /// <summary>
        /// Returns null if the reader is null; otherwise each row is mapped to an item with its ID,
        /// Name and ScanId.
        /// </summary>
        public List<ScanCleanHistoryItem> GetScanHistoryDetailItems()
        {
            List<ScanCleanHistoryItem> scanHistoryItems = null;
            this.ExecuteReaderQuery(this.SELECT_ALL_SCANHISTORYDETAILS, reader =>
            {
                if (reader == null)
                {
                    return;
                }

                scanHistoryItems = new List<ScanCleanHistoryItem>();
                while (reader.Read())
                {
                    ScanCleanHistoryItem item = new ScanCleanHistoryItem
                    {
                        ID = int.Parse(reader["ID"].ToString()),
                        Name = reader["Name"].ToString(),
                        ScanId = reader["ScanId"].ToString()
                    };
                    scanHistoryItems.Add(item);
                }
            });
            return scanHistoryItems;
        }
    }
}
