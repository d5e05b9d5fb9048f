/*
 * Records the outcome of each update in the SQLite history store and exports that store for WMI.
 * SaveUpdateHistory turns an Update into an UpdateHistory row and writes it with an insert, then
 * with an update if the insert fails. ExportUpdateHistoryToWmi dumps all rows to a text file in
 * the session folder and then runs a PowerShell script from the assembly folder, with the session
 * folder as its working directory. The static database object and folder are created lazily by
 * InitializeDataBase, under thisLock in both paths.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Telrevex.Util.Log;
using Tvsu.Util.Log;
using Tvsu.Beans;
using Tvsu.Environment;

namespace Tvsu.UpdateHistory
{
    public class UpdateHistoryManager
    {
        private object thisLock = new object();
        /// <summary>
        /// Set by InitializeDataBase; ExportTxtToWmi uses it as the script's working directory, so
        /// it stays empty until the database has been initialized once.
        /// </summary>
        private static string dataBaseFolder = "";
        private static UpdateDatabase dataBase = null;

        public const string PowerShellPath = @"system32\WindowsPowerShell\v1.0\powershell.exe";
        private const string wmiProviderScript = @"export_update_history_wmi.ps1";
        private const string exportTextFile = @"update_history.txt";
        private const string dataBaseFile = @"update_history.db";


        /// <summary>
        /// Only the InstallSuccess, InstallFailed and Canceled statuses record the update's install
        /// date; any other status stores an empty string. Any exception, such as one from a null
        /// Package, is logged and not rethrown.
        /// </summary>
        public void SaveUpdateHistory(Update update, string statusForWmi, string additionalInfo = "")
        {
            try
            {
                UpdateHistory updHis = new UpdateHistory();
                updHis.Id = update.Id;
                updHis.Title = update.Title;
                updHis.Status = statusForWmi;
                updHis.Version = update.Package.Version;
                updHis.Severity = update.Package.Severity?.Type.ToString();
                updHis.AddtionalInfo = additionalInfo;
                updHis.InstallDate = statusForWmi.Equals("InstallSuccess") || statusForWmi.Equals("InstallFailed") || statusForWmi.Equals("Canceled") ? update.InstallDate.ToString() : string.Empty;
                updHis.HardwareId = update.HardwareId;
                lock (thisLock)
                {
                    bool dataBaseInitSuccess = dataBase != null;
                    if (!dataBaseInitSuccess)
                    {
                        dataBaseInitSuccess = InitializeDataBase();
                    }
                    if (dataBaseInitSuccess)
                    {
                        // first insert, if exist, update it
                        if (dataBase!= null && !dataBase.Insert(updHis))
                        {
                            // Insert fails on a duplicate id, so an existing record is overwritten
                            // with the new values here.
                            dataBase.Update(updHis);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Logger.Log(Level.Warning, "Save to history database got exception. error message : " + e.Message);
            }
        }

        /// <summary>
        /// Appends "session" directly to the app data folder path and creates the database file
        /// there; if construction throws, it returns false and dataBase keeps its previous null
        /// value.
        /// </summary>
        private static bool InitializeDataBase()
        {
            bool ret = false;
            try
            {
                dataBaseFolder = EnvironmentManager.GetAppDataFolder() + "session";
                dataBase = new UpdateDatabase(dataBaseFolder + "\\" + dataBaseFile);
                ret = true;
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Logger.Log(Level.Warning, "Initialize update history database failed. error message : " + e.Message);
            }
            return ret;
        }

        public void ExportUpdateHistoryToWmi()
        {
            try
            {
                ExportUpdateHistoryToTxt();
                ExportTxtToWmi();
                TvsuLogger.Instance.Logger.Log(Level.Info, "Export update history to WMI success.");
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Logger.Log(Level.Warning, "Export update history to WMI failed. error message : " + e.Message);
            }
        }

        /// <summary>
        /// Returns 1 without running anything when the script is not beside the executing assembly;
        /// otherwise it waits for PowerShell and returns its exit code. Bypass lets the script run
        /// whatever the machine's execution policy is.
        /// </summary>
        private int ExportTxtToWmi()
        {
            int exitCode = 1;
            var currentPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location).TrimEnd('\\');
            string scriptPath = currentPath + "\\" + wmiProviderScript;
            if (!string.IsNullOrEmpty(scriptPath) && File.Exists(scriptPath))
            {
                Process ps = new Process();
                ProcessStartInfo si = new ProcessStartInfo();
                string fullPowerShellPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), PowerShellPath);
                si.FileName = fullPowerShellPath;
                si.Arguments = "-ExecutionPolicy Bypass -NoProfile -NonInteractive -File \"" + scriptPath + "\"";
                si.CreateNoWindow = true;
                si.UseShellExecute = false;
                // The working directory is the folder where ExportUpdateHistoryToTxt writes
                // update_history.txt.
                si.WorkingDirectory = dataBaseFolder;
                ps.StartInfo = si;
                ps.Start();
                ps.WaitForExit();
                exitCode = ps.ExitCode;
            }
            return exitCode;
        }

        /// <summary>
        /// Writes one line per row with " %-% " between fields, in the order id, title, status,
        /// additionalinfo, version, severity, installdate; hardwareid is not exported.
        /// File.CreateText replaces any earlier export, and an empty table yields an empty file.
        /// </summary>
        private void ExportUpdateHistoryToTxt()
        {
            DataTable dataTable = new DataTable();
            lock (thisLock)
            {
                // If initialization fails here, dataBase stays null and the next line throws;
                // ExportUpdateHistoryToWmi catches and logs that.
                if (dataBase == null)
                {
                    InitializeDataBase();
                }
                dataTable = dataBase.LoadHistoryTable("select * from " + "updatehistory");
            }

            using (StreamWriter updateHistory = File.CreateText(dataBaseFolder + "\\" + exportTextFile))
            {
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    updateHistory.WriteLine(string.Format("{0} %-% {1} %-% {2} %-% {3} %-% {4} %-% {5} %-% {6}",
                        dataRow["id"], dataRow["title"], dataRow["status"], dataRow["additionalinfo"], dataRow["version"], dataRow["severity"], dataRow["installdate"]));
                }
            }
        }
    }
}
