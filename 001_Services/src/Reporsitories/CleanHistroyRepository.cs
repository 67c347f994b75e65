/*
 * SQLite store of the items removed by each clean, kept in the product's data folder. ClearOldData
 * keeps the items of the newest clean only, as the scan history does.
 */
using Services.Interfaces;
using Services.Reporsitories.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Services.Reporsitories
{
    public class CleanHistroyRepository : RepositoryBase, ICleanHistroyRepository
    {
        const string TimeFormat = "dd-MM-yyyy HH:mm:ss";

        string CREATE_CLEANHISTORY_TABLE =
               @"CREATE TABLE IF NOT EXISTS [CleanHistory] 
                ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, 
                 [ScanId] TEXT NOT NULL, 
                 [Type] INTEGER NOT NULL, 
                 [TimeStamp] TEXT NOT NULL, 
                 [Name] TEXT NOT NULL, 
                 [Category] TEXT, 
                 [RootCategory] TEXT);";

        string INSERT_CLEANHISTORY_ITEM =
            @"INSERT INTO [CleanHistory] 
                ([ScanId], [Type], [TimeStamp], [Name], [Category], [RootCategory]) 
                VALUES (@ScanId, @Type, @TimeStamp, @Name, @Category, @RootCategory);";

        string SELECT_ALL_CLEANHISTORY = @"SELECT * FROM [CleanHistory]";

        string DELETE_FROM_CLEANHISTORY = @"DELETE FROM [CleanHistory] WHERE [ScanId] = @ScanId";

        public CleanHistroyRepository(ILog logger) : base(logger)
        {
        }

        public string ScanId { get; set; }

        public override string GetDatabaseFileName()
        {
            return "FennoLin.CLH.db";
        }

        protected override string GetDbPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");
            Directory.CreateDirectory(dir);
            var dbFile = Path.Combine(dir, GetDatabaseFileName());
            if (!File.Exists(dbFile))
            {
                SQLiteConnection.CreateFile(dbFile);
            }
            using (var conn = new SQLiteConnection("Data Source=" + dbFile + "; Version=3;"))
            using (var cmd = new SQLiteCommand(CREATE_CLEANHISTORY_TABLE, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            return dbFile;
        }

        public int InsertCleanItem(ScanCleanHistoryItem cleanItem)
        {
            return InsertCleanItems(new List<ScanCleanHistoryItem> { cleanItem });
        }

        public int InsertCleanItems(List<ScanCleanHistoryItem> cleanItems)
        {
            int inserts = 0;
            ExecuteTransactionQuery(cmd =>
            {
                cmd.CommandText = INSERT_CLEANHISTORY_ITEM;
                foreach (var item in cleanItems)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@ScanId", string.IsNullOrEmpty(ScanId) ? (item.ScanId ?? "UNKNOWN") : ScanId);
                    cmd.Parameters.AddWithValue("@Type", (int)item.Type);
                    cmd.Parameters.AddWithValue("@TimeStamp", item.TimeStamp.ToString(TimeFormat, CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@Name", item.Name ?? "");
                    cmd.Parameters.AddWithValue("@Category", item.Category);
                    cmd.Parameters.AddWithValue("@RootCategory", item.RootCategory);
                    inserts += cmd.ExecuteNonQuery();
                }
            });
            return inserts;
        }

        public List<ScanCleanHistoryItem> GetCleanHistory()
        {
            var items = new List<ScanCleanHistoryItem>();
            ExecuteReaderQuery(SELECT_ALL_CLEANHISTORY, reader =>
            {
                while (reader?.Read() == true)
                {
                    items.Add(new ScanCleanHistoryItem
                    {
                        ID = int.Parse(reader["ID"].ToString()),
                        ScanId = reader["ScanId"].ToString(),
                        Type = (ScanCleanHistoryItemType)int.Parse(reader["Type"].ToString()),
                        TimeStamp = DateTime.ParseExact(reader["TimeStamp"].ToString(), TimeFormat, CultureInfo.InvariantCulture),
                        Name = reader["Name"].ToString(),
                        Category = reader["Category"].ToString(),
                        RootCategory = reader["RootCategory"].ToString()
                    });
                }
            });
            return items;
        }

        public int ClearOldData()
        {
            var history = GetCleanHistory();
            if (history.Count == 0) return 0;
            var keep = history.OrderBy(i => i.TimeStamp).Last().ScanId;
            int deleted = 0;
            foreach (var scanId in history.Select(i => i.ScanId).Distinct().Where(s => s != keep))
            {
                deleted += ExecuteNonQueryQuery(DELETE_FROM_CLEANHISTORY, new Dictionary<string, object> { { "ScanId", scanId } });
            }
            return deleted;
        }
    }
}
