/*
 * Keeps an SQLite table of update history records keyed by id, stored in one database file. The
 * constructor runs Initialize, which creates the file and table when they are absent, or adds the
 * installdate and hardwareid columns to an existing table. Insert and Update each open a fresh
 * connection through ExecuteQuery and report success only when exactly one row changed, so a
 * caller can fall back from one to the other. LoadHistoryTable reads rows back into a DataTable
 * and also serves as the existence check for the table. The sql_con and sql_cmd fields are
 * replaced on every call, so every method of an instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Telrevex.Util.Log;
using Tvsu.Util.Log;

namespace Tvsu.UpdateHistory
{
    class UpdateDatabase
    {
        // connect data base
        const string connectDataBase = "Data Source={0};Version=3;New=False;Compress=True;";

        // tableCreate will try to insert primary key, must before you call Insert method
        const string tableCreate = "create table updatehistory (id text PRIMARY KEY, title text, status text, version text, additionalinfo text, severity text, installdate text, hardwareid text)";
        /// <summary>
        /// Runs on every start against an existing table; once the column exists the statement
        /// throws, and UpdateDataTableStruct swallows that error, so repeating it has no effect.
        /// </summary>
        const string tableUpdate = "alter table updatehistory add installdate text";
        const string tableUpdateAddHardwareId = "alter table updatehistory add hardwareid text";

        // execute non query, insert will fail while the same update history exists
        const string insertHistory = "insert into updatehistory (id, title, status, version, additionalinfo, severity, installdate, hardwareid) values (@Id, @Title, @Status, @Version, @AdditionalInfo, @Severity, @InstallDate, @HardwareId)";
        const string deleteFromHistory = "delete from updatehistory where id = '{0}'";
        const string updateHistory = "update updatehistory set title = @Title, status = @Status, version = @Version, additionalinfo = @AdditionalInfo, severity = @Severity, installdate = @InstallDate, hardwareId = @HardwareId WHERE id = @Id";

        // execute query
        const string selectAll = "select * from updatehistory";
        const string selectById = "select * from updatehistory where id = '{0}'";

        // data base table name
        const string dataTableName = "updatehistory";

        // for select command
        SQLiteConnection sql_con = null;
        /// <summary>
        /// Overwritten by each ExecuteQuery or schema step, and closed or disposed before that
        /// method returns.
        /// </summary>
        SQLiteCommand sql_cmd = null;
        SQLiteDataAdapter DB = null;

        string dataBaseFile = "";

        /// <summary>
        /// Schema setup runs at once, so any failure creating or opening the file surfaces as an
        /// exception from the constructor.
        /// </summary>
        public UpdateDatabase(string dbFilePath)
        {
            dataBaseFile = dbFilePath;
            Initialize();
        }

        /// <summary>
        /// Insert a record
        /// </summary>
        /// <param name="upd">Update info</param>
        /// <returns>if false, maybe try to update this record</returns>
        public bool Insert(UpdateHistory upd)
        {
            List<SQLiteParameter> parameters = new List<SQLiteParameter>()
            {
                new SQLiteParameter("@Id", upd.Id),
                new SQLiteParameter("@Title", upd.Title),
                new SQLiteParameter("@Status", upd.Status),
                new SQLiteParameter("@Version", upd.Version),
                new SQLiteParameter("@AdditionalInfo", upd.AddtionalInfo),
                new SQLiteParameter("@Severity", upd.Severity),
                new SQLiteParameter("@InstallDate", upd.InstallDate),
                new SQLiteParameter("@HardwareId", upd.HardwareId),
            };

            bool rslt = true;
            try
            {
                // ExecuteNonQuery returns the affected row count, so 1 means the row was added; a
                // duplicate id violates the primary key and throws, which is logged and reported
                // as false.
                rslt = ExecuteQuery(insertHistory, parameters) == 1;
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Logger.Log(Level.Warning, "Insert to database got exception, message:" + e.Message + "SqlQuery:" + insertHistory);
                rslt = false;
            }
            return rslt;
        }
        
        /// <summary>
        /// Update history by id
        /// </summary>
        /// <param name="upd">Update info</param>
        /// <returns>if false, maybe try to insert this record</returns>
        public bool Update(UpdateHistory upd)
        {
            string InstallDate = upd.InstallDate;
            // For an AlreadyInstalled status, the InstallDate returned by
            // UpdateHistoryRecorder.Instance.SelectById for this id replaces upd.InstallDate; when
            // no record or date comes back, upd.InstallDate is written unchanged.
            if (upd.Status.Equals("AlreadyInstalled"))
            {
                long? date = UpdateHistoryRecorder.Instance.SelectById(upd.Id)?.InstallDate;
                if (date != null)
                {
                    try
                    {
                        InstallDate = date.ToString();
                    }
                    catch { }
                }
            }

            List<SQLiteParameter> parameters = new List<SQLiteParameter>()
            {
                new SQLiteParameter("@Title", upd.Title),
                new SQLiteParameter("@Status", upd.Status),
                new SQLiteParameter("@Version", upd.Version),
                new SQLiteParameter("@AdditionalInfo", upd.AddtionalInfo),
                new SQLiteParameter("@Severity", upd.Severity),
                new SQLiteParameter("@InstallDate", InstallDate),
                new SQLiteParameter("@HardwareId", upd.HardwareId),
                new SQLiteParameter("@Id", upd.Id)
            };

            bool rslt = true;
            try
            {
                // An id with no matching row updates 0 rows and returns false, which tells the
                // caller the record must be inserted instead.
                rslt = ExecuteQuery(updateHistory, parameters) == 1;
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Logger.Log(Level.Warning, "Update database got exception, message:" + e.Message + "SqlQuery:" + updateHistory);
                rslt = false;
            }
            return rslt;
        }

        /// <summary>
        /// Returns an empty DataTable when the file does not exist, otherwise the first result
        /// table of selectCommand. A missing table makes Fill throw, and that exception is left to
        /// the caller, which CheckIfDataTableExist relies on.
        /// </summary>
        public DataTable LoadHistoryTable(string selectCommand = selectAll)
        {
            DataTable dataTable = new DataTable();
            if (File.Exists(dataBaseFile))
            {
                SQLiteConnection sqlite_conn = new SQLiteConnection(String.Format(connectDataBase, this.dataBaseFile));
                sqlite_conn.Open();
                DataSet dataSet = new DataSet();
                SQLiteDataAdapter adapter = new SQLiteDataAdapter(selectCommand, sqlite_conn);
                adapter.Fill(dataSet);
                dataTable = dataSet.Tables[0];
                sqlite_conn.Close();
            }
            return dataTable;
        }

        /// <summary>
        /// Exactly one branch runs: a new file gets the file and the table, an existing file
        /// without the table gets the table, and an existing table gets the column additions, which
        /// brings older files in line with tableCreate.
        /// </summary>
        private void Initialize()
        {
            //If Database does not exists, create database and table
            if (!File.Exists(dataBaseFile))
            {
                SQLiteConnection.CreateFile(dataBaseFile);
                CreateDataTable(dataBaseFile);
            }
            // update table structure
            //1.Check if data table exists
            else if (!CheckIfDataTableExist(dataTableName))
            {
                CreateDataTable(dataBaseFile);
            }
            else
            {
                UpdateDataTableStruct(tableUpdate);
                UpdateDataTableStruct(tableUpdateAddHardwareId);
            }
        }

        private void CreateDataTable(String dataBaseFilePath)
        {
            sql_con = new SQLiteConnection(String.Format(connectDataBase, dataBaseFilePath));
            sql_con.Open();
            SQLiteCommand createTable = new SQLiteCommand(tableCreate, sql_con);
            createTable.ExecuteNonQuery();
            createTable.Dispose();
            sql_con.Close();
        }

        private void UpdateDataTableStruct(string sqlCommand)
        {
            sql_con = new SQLiteConnection(String.Format(connectDataBase, this.dataBaseFile));
            sql_con.Open();
            SQLiteCommand createTable = new SQLiteCommand(sqlCommand, sql_con);
            try
            {
                createTable.ExecuteNonQuery();
            }
            catch {}
            finally
            {
                createTable.Dispose();
                sql_con.Close();
            }
        }

        /// <summary>
        /// Treats any exception from selecting all rows as a missing table, so other read errors
        /// also lead Initialize to run CreateDataTable.
        /// </summary>
        private bool CheckIfDataTableExist(string dataTableName)
        {
            bool ifExist = true;
            try
            {
                LoadHistoryTable(selectAll);
            }
            catch (Exception)
            {
                ifExist = false;
            }
            return ifExist;
        }

        /// <summary>
        /// Opens a new connection per call and closes it in finally, so exceptions reach Insert or
        /// Update only after cleanup; returns the affected row count.
        /// </summary>
        private int ExecuteQuery(string txtQuery, List<SQLiteParameter> parameters)
        {
            SetConnection();
            sql_con.Open();
            sql_cmd = sql_con.CreateCommand();
            int executeResult;
            try
            {
                sql_cmd.CommandText = txtQuery;

                sql_cmd.Parameters.AddRange(parameters.ToArray());     // params prevent sql injection

                executeResult = sql_cmd.ExecuteNonQuery();
            }
            finally
            {
                sql_cmd.Dispose();
                sql_con.Close();
            }
            return executeResult;
        }

        void SetConnection()
        {
            sql_con = new SQLiteConnection(String.Format(connectDataBase, dataBaseFile));
        }
    }
}
