/*
 * Base of the SQLite repositories: a subclass names its database file and prepares it in
 * GetDbPath; the helpers here open a connection to it and run reader, non-query and transaction
 * commands. A failed command is logged and leaves the caller's result as it was.
 */
using Services.Interfaces;
using Services.Reporsitories.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Services.Reporsitories
{
    public abstract class RepositoryBase : IRepositoryBase
    {
        protected readonly ILog Logger;

        protected RepositoryBase(ILog logger)
        {
            Logger = logger;
        }

        public abstract string GetDatabaseFileName();

        protected abstract string GetDbPath();

        protected SQLiteConnection OpenConnection()
        {
            var conn = new SQLiteConnection("Data Source=" + GetDbPath() + "; Version=3;");
            conn.BusyTimeout = 2000;
            conn.Open();
            return conn;
        }

        public int GetVersion()
        {
            int version = 0;
            ExecuteReaderQuery("PRAGMA user_version;", reader =>
            {
                if (reader?.Read() == true) version = Convert.ToInt32(reader[0]);
            });
            return version;
        }

        public bool UpdateVersion(int newVersion)
        {
            // PRAGMA takes no parameters; the value is an int, so nothing but digits reaches the text.
            return ExecuteNonQueryQuery("PRAGMA user_version = " + newVersion + ";", null) >= 0;
        }

        protected void ExecuteReaderQuery(string query, Action<SQLiteDataReader> read, Dictionary<string, object> parameters = null)
        {
            try
            {
                using (var conn = OpenConnection())
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    AddParameters(cmd, parameters);
                    using (var reader = cmd.ExecuteReader())
                    {
                        read(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.Error("Repository read failed: " + query, ex);
                read(null);
            }
        }

        protected int ExecuteNonQueryQuery(string query, Dictionary<string, object> parameters)
        {
            try
            {
                using (var conn = OpenConnection())
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    AddParameters(cmd, parameters);
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger?.Error("Repository command failed: " + query, ex);
                return -1;
            }
        }

        protected void ExecuteTransactionQuery(Action<SQLiteCommand> execute)
        {
            try
            {
                using (var conn = OpenConnection())
                using (var transaction = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand(conn) { Transaction = transaction })
                {
                    execute(cmd);
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger?.Error("Repository transaction failed", ex);
            }
        }

        static void AddParameters(SQLiteCommand cmd, Dictionary<string, object> parameters)
        {
            if (parameters == null) return;
            foreach (var p in parameters)
                cmd.Parameters.AddWithValue("@" + p.Key, p.Value);
        }
    }
}
