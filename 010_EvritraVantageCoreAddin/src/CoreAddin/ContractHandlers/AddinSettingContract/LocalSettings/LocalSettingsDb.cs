/*
 * Stores per-user key/value settings in one local SQLite file, with one table per component. A
 * `TableInfo` table maps each component name to an integer id, and that component's rows live in a
 * table named `Table_{id}`. Because only that integer is placed in SQL text, component names,
 * keys, user names and values always travel as parameters. `Setup` opens the shared connection
 * once and loads `TableIdMap` from `TableInfo`. After that, reads take the shared side of `RwLock`
 * and writes or deletes take the exclusive side. Every public method returns null or false on
 * error and logs the exception rather than throwing it.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Threading;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings
{

    public static class LocalSettingsDb
    {

        /// <summary>
        /// The one connection that all operations share. It is null before the first `Setup` call,
        /// after `Dispose`, and after a failed `Init`, so the next `Setup` call opens it again.
        /// </summary>
        private static SQLiteConnection? _dbConnection;

        /// <summary>
        /// In-memory cache of component name to `TableInfo` id. It is filled by `LoadTableInfo`,
        /// added to by `GetTableId`, and an entry is removed by `DeleteTable`.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> TableIdMap = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Lets many reads run together while writes run alone. It uses the default no-recursion
        /// policy, so a thread must not re-enter it while already holding it.
        /// </summary>
        private static readonly ReaderWriterLockSlim RwLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Serializes opening and closing so that `Setup` and `Dispose` never race on
        /// `_dbConnection`.
        /// </summary>
        private static readonly object SetupLocker = new();


        /// <summary>
        /// `dbPath` only has an effect on the call that actually opens the connection. Later calls
        /// do nothing while the connection exists.
        /// </summary>
        public static void Setup(string? dbPath = null)
        {
            lock (SetupLocker)
            {

                if (_dbConnection == null)
                {
                    Init(dbPath);
                }
            }
        }

        /// <summary>
        /// After this call, the next read or write reopens the database through `Setup`.
        /// </summary>
        public static void Dispose()
        {
            lock (SetupLocker)
            {
                if (_dbConnection != null)
                {
                    _dbConnection.Close();
                    _dbConnection.Dispose();
                    _dbConnection = null;
                }
            }
        }


        public static Dictionary<string, string>? ReadAllSettings(LocalSetting localSetting)
        {
            var d = new Dictionary<string, string>();
            try
            {
                // `Setup` runs before the read lock is taken because `Init` takes the write lock
                // in `LoadTableInfo`. Entering the write lock while holding the read lock would
                // throw under the no-recursion policy.
                Setup();
                RwLock.EnterReadLock();

                // Releases the read lock at the end of the scope on every return path, including
                // the early `return null` and exceptions.
                using var _ = new DisposeAction(() =>
                {
                    RwLock.ExitReadLock();
                });

                using var command = _dbConnection.CreateCommand();
                // An unknown component returns null, while a known component with no rows for this
                // user returns an empty dictionary.
                if (!TableIdMap.TryGetValue(localSetting.Component, out var tableId))
                {
                    return null;
                }

                command.CommandText = $"select * from 'Table_{tableId}' where UserName=@username";

                command.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;

                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    if (!reader.HasRows)
                    {
                        continue;
                    }

                    // If the same key appears in more than one row for this user, the last row
                    // read overwrites the earlier ones in the dictionary.
                    d[reader["Key"].ToString()!] = reader["Value"].ToString()!;
                }
                return d;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns null alike for an unknown component, a missing key, or an error.
        /// </summary>
        public static string? ReadSetting(LocalSetting localSetting)
        {
            string? value = null;
            try
            {
                Setup();
                RwLock.EnterReadLock();

                using var _ = new DisposeAction(() =>
                {
                    RwLock.ExitReadLock();
                });

                using var command = _dbConnection.CreateCommand();

                if (!TableIdMap.TryGetValue(localSetting.Component, out var tableId))
                {
                    return null;
                }

                command.CommandText = $"select Value from 'Table_{tableId}' where Key=@key and UserName=@username";

                command.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                command.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;

                using var reader = command.ExecuteReader();
                // Only the first matching row is read; any other rows with the same key and user
                // are ignored.
                reader.Read();

                if (reader.HasRows)
                {
                    value = reader["Value"].ToString();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return value;
        }


        public static bool WriteSetting(LocalSetting localSetting)
        {
            try
            {
                Setup();
                RwLock.EnterWriteLock();

                using var _ = new DisposeAction(() =>
                {
                    RwLock.ExitWriteLock();
                });

                // The transaction covers both creating a component table on first use and the
                // upsert itself.
                using var transaction = _dbConnection.BeginTransaction();
                try
                {
                    // On the first write for a component, this creates its `TableInfo` row and its
                    // `Table_{id}` table.
                    var tableId = GetTableId(localSetting.Component);

                    using var command = _dbConnection.CreateCommand();
                    command.Transaction = transaction;

                    command.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                    command.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                    command.Parameters.Add("@value", DbType.String).Value = localSetting.Value;

                    // Works as an upsert. On the first write of key "k" for user "u", the update
                    // matches 0 rows, `changes()` is 0, and the insert runs. On a later write, the
                    // update changes 1 row, so the insert's `where` is false and no duplicate row
                    // is added.
                    command.CommandText = $"update 'Table_{tableId}' Set Value =@value where Key =@key and UserName=@username;insert into 'Table_{tableId}' (Key,Value,UserName) select @key, @value, @username where (select changes() = 0);";


                    command.ExecuteNonQuery();
                    transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    LogUtil.Logger.Warn($"Transaction failed: {e.Message}");

                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return false;
        }

        public static bool DeleteSetting(LocalSetting localSetting)
        {
            try
            {
                Setup();
                RwLock.EnterWriteLock();

                using var _ = new DisposeAction(() =>
                {
                    RwLock.ExitWriteLock();
                });

                // Try to get table ID; if not, nothing to delete
                if (!TableIdMap.TryGetValue(localSetting.Component, out var tableId))
                {
                    // Returns true here even though nothing was deleted, so deleting from an
                    // unknown component counts as success.
                    return true;
                }

                using var command = _dbConnection.CreateCommand();

                command.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                command.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;

                command.CommandText = $"delete from 'Table_{tableId}' where Key=@key and UserName=@username";

                command.ExecuteNonQuery();


                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        public static bool DeleteTable(LocalSetting localSetting)
        {
            try
            {
                Setup();
                RwLock.EnterWriteLock();

                using var _ = new DisposeAction(() =>
                {
                    RwLock.ExitWriteLock();
                });

                // Unlike `DeleteSetting`, an unknown component makes this return false.
                if (!TableIdMap.TryGetValue(localSetting.Component, out var tableId))
                {
                    return false;
                }

                using var transaction = _dbConnection.BeginTransaction();

                try
                {
                    using var command = _dbConnection.CreateCommand();

                    command.Transaction = transaction;

                    command.CommandText = $"DROP TABLE 'Table_{tableId}'";
                    command.ExecuteNonQuery();

                    // The id is an integer from the map, so interpolating it adds no text taken
                    // from the caller.
                    command.CommandText = $"DELETE FROM TableInfo WHERE id = {tableId}";
                    command.ExecuteNonQuery();

                    transaction.Commit();

                    // The map entry is removed only after the commit succeeds, so a drop that is
                    // rolled back leaves the mapping in place.
                    TableIdMap.TryRemove(localSetting.Component, out var _);

                    return true;
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    LogUtil.Logger.Warn($"Transaction failed: {e.Message}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }


        private static void Init(string? dbPth = null)
        {
            try
            {
                // The `Settings` folder is created at the default location even when a custom
                // `dbPth` is given.
                FileSystemUtil.SystemSecureFolder.CreateFolderSystemAccessOnly(VantageConfigUtil.ServiceConfigRoot + @"\Settings");

                var dbPath = dbPth ?? (VantageConfigUtil.ServiceConfigRoot + @"\Settings\OptimizedLocalSettings.db");
                // With exclusive locking mode, SQLite keeps the file lock once it has been
                // acquired, so other connections cannot use the file while this one stays open.
                _dbConnection = new SQLiteConnection($"Data Source={dbPath};Version=3;Locking Mode=EXCLUSIVE;");
                _dbConnection.Open();

                LoadTableInfo();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                // Leaves `_dbConnection` null so that a later `Setup` call retries from scratch.
                _dbConnection?.Dispose();
                _dbConnection = null;
            }

        }


        private static void LoadTableInfo()
        {
            RwLock.EnterWriteLock();

            using var _ = new DisposeAction(() =>
            {
                RwLock.ExitWriteLock();
            });

            try
            {
                // `TableInfo` must exist before it is read; on a fresh file, creating it here
                // gives an empty table.
                CreateTableInfoIfNotExists();

                HashSet<string>? tablesNameSet = GetAllTablesName();

                // The reader belongs to this method and is disposed here, even though
                // `GetAllTableInfo` created it.
                using var reader = GetAllTableInfo();

                UpdateTableInfoTable(reader, tablesNameSet);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Transaction failed: {e.Message}");
            }
        }


        private static SQLiteDataReader GetAllTableInfo()
        {
            // The column order here (name at index 0, id at index 1) is what
            // `UpdateTableInfoTable` reads by position.
            using var cmd = new SQLiteCommand("SELECT tableName, id FROM TableInfo;", _dbConnection);

            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Prunes and caches at the same time. For example, if `TableInfo` holds ("A", 3) but no
        /// `Table_3` exists, the row is deleted and "A" stays unmapped. The next write for "A" then
        /// gets a new id, because AUTOINCREMENT does not reuse 3.
        /// </summary>
        private static void UpdateTableInfoTable(SQLiteDataReader reader, HashSet<string> tableNameSet)
        {
            while (reader.Read())
            {
                var id = reader.GetInt32(1);
                if (!tableNameSet.Contains($"Table_{id}"))
                {
                    // ⚠️ Table does not exist → delete from TableInfo and log
                    using var deleteCmd = new SQLiteCommand($"DELETE FROM TableInfo WHERE id = {id};", _dbConnection);
                    deleteCmd.ExecuteNonQuery();
                    LogUtil.Logger.Warn($"Table_{id} does not exist. Removed record from TableInfo.");
                    continue;
                }

                var name = reader.GetString(0);
                TableIdMap[name] = id;
            }
        }

        /// <summary>
        /// The result also contains `TableInfo` and `sqlite_sequence`; it is used only to check
        /// whether a `Table_{id}` exists.
        /// </summary>
        private static HashSet<string> GetAllTablesName()
        {
            using var cmd = new SQLiteCommand(
                "SELECT name FROM sqlite_master WHERE type='table';",
                _dbConnection);

            using var reader = cmd.ExecuteReader();

            var tables = new HashSet<string>();
            while (reader.Read())
            {
                var tableName = reader.GetString(0);
                tables.Add(tableName);
            }

            return tables;
        }



        private static void CreateTableInfoIfNotExists()
        {
            // `UNIQUE` on `tableName` means each component has at most one id, and AUTOINCREMENT
            // means an id freed by `DeleteTable` is never handed out again.
            string createTableInfoSql = @"
            CREATE TABLE IF NOT EXISTS TableInfo (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                tableName TEXT NOT NULL UNIQUE
            );";

            try
            {
                using (var command = new SQLiteCommand(createTableInfoSql, _dbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }


        /// <summary>
        /// Returns either the new id or the existing one. If the name is already in `TableInfo`
        /// with id 5, the insert fails on the UNIQUE constraint and is only logged, and the select
        /// then returns 5. It returns null only when the select finds no row or fails.
        /// </summary>
        private static int? AddTable(string tableName)
        {
            using var command = new SQLiteCommand(
                "INSERT INTO TableInfo (tableName) VALUES (@tableName);",
                _dbConnection);
            try
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@tableName", tableName);
                command.ExecuteNonQuery();
            }
            catch (SQLiteException e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            // Get the auto-generated ID
            using var selectCommand = new SQLiteCommand(
                "SELECT id FROM TableInfo WHERE tableName = @tableName;",
                _dbConnection);

            try
            {
                selectCommand.Parameters.AddWithValue("@tableName", tableName);
                var result = selectCommand.ExecuteScalar();
                if (result != null)
                {
                    return Convert.ToInt32(result);
                }
            }
            catch (SQLiteException e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return null;
        }



        /// <summary>
        /// Callers hold the write lock and an open transaction, so the lookup, insert and table
        /// creation cannot interleave with another writer.
        /// </summary>
        private static int GetTableId(string tableName)
        {
            // First attempt
            if (TableIdMap.TryGetValue(tableName, out int id))
            {
                return id;
            }

            // If not found, try to add
            var addedId = AddTable(tableName);

            if (addedId != null)
            {
                id = addedId.Value;

                using var command = _dbConnection.CreateCommand();
                // `IF NOT EXISTS` makes this harmless when the component's id already had a table.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS  'Table_{id}' ('Id' INTEGER NOT NULL CONSTRAINT 'PK_{id}' PRIMARY KEY AUTOINCREMENT,'Key' TEXT NULL,'Value' TEXT NULL,'UserName' TEXT NULL);";
                command.ExecuteNonQuery();

                // The id is cached only after its table has been created.
                TableIdMap[tableName] = id;
            }

            return id;
        }
    }
}
