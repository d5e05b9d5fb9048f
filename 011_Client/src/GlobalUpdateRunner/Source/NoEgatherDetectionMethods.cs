/*
 * Evaluates install-detection rules against the local Windows machine and returns true or false
 * for each one. The rules are: running a signed external tool and matching its exit code, checking
 * a file's write date, version or existence, finding a co-requisite package in
 * GUR2.CandidateUpdates, comparing free disk space or installed RAM with a size, and reading
 * device bits from the exit codes of tpisysidsu.exe or EnumCD.exe. Every method is static and
 * stands alone; the only shared state is the logger and the read of GUR2.CandidateUpdates. Paths
 * go through PathExpander first, and several checks retry a missing file under its Program Files
 * (x86) or SysWOW64 counterpart. Most methods turn bad input or caught exceptions into false, but
 * the two file-version checks and a malformed return-code list yield true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Management;
using System.ServiceProcess;
using Telrevex.Util.Log;
using Telrevex.XmlPackageProcessor;
using Tvsu.Util.Log;
using Telrevex.Util;
using Evritra.CertificateValidation;


namespace Tvsu.Gur
{
    /// <summary>
    /// Has no instance state: every member is static, and each eval method is called on its own
    /// with the rule's parameters, returning true when the rule is met.
    /// </summary>
    public class NoEgatherDetectionMethods
    {
        //
        //   Detection Method           Parameters
        //   ----------------           -------------
        //   _ExternalDetection         String

        //   _FileDate                  String
        //                              String
        //                              Integer

        //   _FileVersion               String
        //                              String

        //   _FileExists                String []

        //   _CoreqByVersion            String
        //                              String

        //   _CoreqByLevel              String
        //                              String

        //   _FreeSapce                 String
        //                              Integer

        //   _MemDetect                 String
        //                              String

        #region Local Private Variables

        private static Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;

        #region Field Names
        // Supported Fields are:
        public static string GWWAN = "GWWAN";
        /// <summary>
        /// Each name pairs with the same-named _BITMASK field below, and the masks are distinct
        /// powers of two, so several fields can be combined into one integer with bitwise OR and
        /// tested with AND.
        /// </summary>
        public static string TOSA = "TOSA";
        public static string KARAFUTO = "KARAFUTO";
        public static string AKITA = "AKITA";
        public static string APS = "APS";
        public static string UB = "UB";
        public static string BDCB = "BDCB";
        public static string SATAPM = "SATAPM";
        #endregion

        #region Field Bitmasks
        // Bitmasks assigned to each supported field are 128,64,32 ... 2,1
        public static int GWWAN_BITMASK = 1;
        /// <summary>
        /// GWWAN takes the lowest bit and SATAPM the highest, so all eight masks fit in the low
        /// byte and OR together to at most 255.
        /// </summary>
        public static int TOSA_BITMASK = 2;
        public static int KARAFUTO_BITMASK = 4;
        public static int AKITA_BITMASK = 8;
        public static int APS_BITMASK = 16;
        public static int UB_BITMASK = 32;
        public static int BDCB_BITMASK = 64;
        public static int SATAPM_BITMASK = 128;
        #endregion

        #region Device names (Bit Mask)
        // Add device names as per the new device
        public static string CD_ROM = "CD-ROM" ;
        /// <summary>
        /// These strings are matched by evalOpticalDrive against the caller's type list, and each
        /// maps to the _BITMASK of the same prefix below; a new device type needs a name here, a
        /// mask below and a branch in that method's if-chain.
        /// </summary>
        public static string CD_R = "CD-R" ;
        public static string CD_RW = "CD-RW";
        public static string DVD_ROM = "DVD-ROM";
        public static string DVD_R = "DVD-R";
        public static string DVD_RAM = "DVD-RAM";
        public static string BD_ROM = "BD-ROM";
        public static string BD_RW = "BD-RW";
        public static string HD_DVD = "HD-DVD";

        /// <summary>
        /// Masks run from 1 to 256 (bits 0 to 8) and are OR-ed into the type mask that
        /// evalOpticalDrive ANDs with the EnumCD exit code; they stay clear of bits 16 to 30, which
        /// that method uses for device-name matches.
        /// </summary>
        public static int CD_ROM_BITMASK = 1;   //Bitmask not range from 1 to 2^31, because the first Bitmask should be 0x00000001(LSB).
        public static int CD_R_BITMASK  = 2;     //Bitmask not range from 16 to 2^31, because the forth Bitmask should be 0x00000010(MSB).
        public static int CD_RW_BITMASK  = 4;
        public static int DVD_ROM_BITMASK = 8;
        public static int DVD_R_BITMASK  = 16;
        public static int DVD_RAM_BITMASK = 32;
        public static int BD_ROM_BITMASK = 64;
        public static int BD_RW_BITMASK  = 128;
        public static int HD_DVD_BITMASK = 256;
        #endregion

        #endregion

        #region independent public methods

        //Parameters   -   String : exeFile, expectedReturnCodes should be seprated by commas
        // Method will extract the return codes from the string and split it as per the commas
        // It would also ignore the return code if it is enclosed inside double qquotes
        public static bool evalExternalDetection(string exeFile, string expectedReturnCode)
        {

            // Runs an external detection tool and returns true when its exit code is one of the
            // expected codes. The command string is split at the first space: for "tool.exe /q /s"
            // the executable is "tool.exe" and the parameters are "/q /s", so everything before
            // the first space is taken as the executable. Null or empty input returns false
            // without running anything.
            if (exeFile == null)
                return false;
            if (exeFile.Equals(""))
                return false;

            // Expansion happens before the split, so the split works on the expanded text.
            exeFile = PathExpander.getExpandedPath(exeFile, true); // On x64 file system, for the files need to be run under System32, should discard the Wow6432Node direction.

            string exeCmd = "";
            string exeParams = "";

            // Splitting a non-empty string always yields at least one element, so exeCmd gets the
            // first token; exeParams is the rest with surrounding spaces trimmed, and it is empty
            // when there is no space.
            string[] run_exeFile = exeFile.Split(' ');
            if (run_exeFile != null && run_exeFile.Length >= 1)
                exeCmd = run_exeFile[0];
            
            exeParams = exeFile.Substring(exeCmd.Length).Trim();

            long executionResult = 0;
            bool appliedUpdate = false;

            try
            {

                // A return-code list that fails validation does not stop the rule: appliedUpdate
                // becomes true and the tool is never run, so the rule counts as met.
                if (Telrevex.Util.StringUtilities.ValidateReturnCode(expectedReturnCode) == false)
                {
                    appliedUpdate = true;
                    logger.Logger.Log(Level.WARN, "Error format of ReturnCode");
                }
                else
                {
                    string exeFile_Full = exeCmd;
                    // A command without a backslash is treated as relative and resolved against
                    // the process's current directory to get the full path the signature check
                    // needs; the tool is later run from that same directory.
                    if (exeCmd.IndexOf(@"\") == -1)
                    {
                        exeFile_Full = Path.Combine(System.Environment.CurrentDirectory, exeCmd);
                    }
                    
                    // Only a Trusted status lets the tool run. Any other status is logged,
                    // reported through the metric collector and returns false at once, which skips
                    // the final result log.
                    TrustStatus fileTrustStatus = FileValidator.GetTrustStatus(exeFile_Full);
                    if (fileTrustStatus != Evritra.CertificateValidation.TrustStatus.Trusted)
                    {
                        logger.Logger.Log(Level.WARN, "External detection tool Signature Verification Failed, Dir:" + System.Environment.CurrentDirectory + "; Cmd:" + exeCmd + "; File:" + exeFile_Full + "; TrustStatus:" + fileTrustStatus.ToString());
                        Tvsu.Util.NewMetricCollection.Exception(new Tvsu.Util.MetricEventFactory.ExceptionEventTaskParams()
                                                                {ExceptionInfo = "External detection tool Signature Verification Failed, Dir:" + System.Environment.CurrentDirectory + "; Cmd:" + exeCmd + "; File:" + exeFile_Full + "; TrustStatus:" + fileTrustStatus.ToString()}, "");
                        return false;
                    }
                    
                    // Runs the tool hidden from the current directory; the exit code is stored in
                    // a long, and the parsed expected codes are matched against it.
                    executionResult = Tvsu.Engine.WindowsServiceInstaller.ExecuteHideCommand(System.Environment.CurrentDirectory, exeCmd, exeParams);

                    // check if ReturnCode is valid
                    long[] validReturnCodes = new long[] { };
                    // Each expected code parsed from the list is compared with the exit code, and
                    // the first equal one sets the result to true. For expected codes 0 and 1 and
                    // an exit code of 1, the loop stops on the second entry.
                    validReturnCodes = StringUtilities.ExtractDataFromRCString(expectedReturnCode);

                    foreach (long s in validReturnCodes)
                    {
                        if (s == executionResult)
                        {
                            appliedUpdate = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged, and the method falls through with whatever result was set
                // before the throw, which is false for a failed check or run.
                logger.Logger.Log(Level.WARN, "Problem executing external detection file", e);
            }

            // executionResult stays 0 when the tool was never run, so a logged 0 does not by
            // itself mean the tool returned 0.
            logger.Logger.Log(Level.INFO, "ReturnCode: " + executionResult.ToString() + " ExpectedReturnCodes: " + expectedReturnCode + " Result: " + appliedUpdate.ToString());
            return appliedUpdate;


        }

        /// <summary>
        /// evaluates whether a file was created or modified
        /// before or after the date specified
        /// </summary>
        /// <param name="filePath">The path to the file being evaluated</param>
        /// <param name="operatorDT">The operator used to evaluate a file date:
        ///                           'EQ'	Equal to
        ///                           'LT'	Less than
        ///                           'GT'	Greater than
        ///                           'BT'  Between</param>
        /// <param name="date">The date used to evaluate a file's last modified date
        ///											   First Parameter for between is from time</param>
        /// <param name="timeZone">Timezone Offset from the GMT should be ther value diff of curr timezone and GMT</param>
        /// <returns>Boolean</returns>
        /// 
        public static bool evalFileDate(string filePath, string operatorDT, string[] date, int[] timeZone)
        {
            // Compares a file's last write time, shifted from UTC by a whole-hour offset, with one
            // date (EQ, LT, GT) or two dates (BT); the operator is then upper-cased for the
            // switch. date and timeZone must have exactly one entry each for EQ, LT and GT, and
            // two each for BT, or the method returns false. timeZone is read without a null check,
            // so it must be supplied.
            bool retDate = false;
            if (filePath == null || filePath == "")
            {
                return false;
            }
            if (date == null)
            {
                return false;
            }
            if (operatorDT == null || operatorDT == "")
            {
                return false;
            }

            // EQ, LT and GT take one date and one offset; BT takes two of each, the first pair for
            // the start of the range and the second pair for its end.
            if ((Telrevex.Util.StringUtilities.Compare(operatorDT, "GT", true)) || (Telrevex.Util.StringUtilities.Compare(operatorDT, "LT", true)) ||
                (Telrevex.Util.StringUtilities.Compare(operatorDT, "EQ", true)))
            {
                if (((date.Length == 1) && (timeZone.Length == 1)) == false)
                {
                    return false;
                }
            }
            else if (Telrevex.Util.StringUtilities.Compare(operatorDT, "BT", true))
            {
                if (((date.Length == 2) && (timeZone.Length == 2)) == false)
                {
                    return false;
                }
            }
            else
            {
                // An unknown operator returns false here, before the file is touched.
                return retDate;
            }

            try
            {
                string redirPath = string.Empty;
                // If the expanded path is missing, the code tries its 32/64-bit counterpart,
                // because the same file can sit under Program Files or Program Files (x86), or
                // under System32 or SysWOW64.
                string tempPath = PathExpander.getExpandedPath(filePath);
                bool exists = File.Exists(tempPath);
                if (exists == false)
                {
                    // Lowercasing the path and every folder prefix lets the case-sensitive
                    // StartsWith and Replace calls below match, whatever case the rule used for
                    // the folder.
                    tempPath = tempPath.ToLower();
                    //
                    // 64 bit machine issue
                    //
                    string programFilesX86EnvPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
                    // programFilesEnvPath is built by dropping " (x86)" from the x86 folder, so
                    // c:\program files (x86) becomes c:\program files; System32 is mapped to
                    // SysWOW64 the same way.
                    string programFilesEnvPath = programFilesX86EnvPath.ToLower().Replace("\\program files (x86)", "\\program files");
                    string systemEnvPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLower();
                    string syswow64EnvPath = systemEnvPath.Replace("\\system32", "\\syswow64");
                    programFilesEnvPath = PathExpander.ConvertToShortPath(programFilesEnvPath).ToLower();
                    programFilesX86EnvPath = PathExpander.ConvertToShortPath(programFilesX86EnvPath).ToLower();
                    systemEnvPath = PathExpander.ConvertToShortPath(systemEnvPath).ToLower();
                    syswow64EnvPath = PathExpander.ConvertToShortPath(syswow64EnvPath).ToLower();



                    // The plain Program Files prefix is also a prefix of the (x86) folder, so the
                    // second StartsWith keeps x86 paths out of this branch; they fall to the next
                    // branch and are mapped the other way.
                    if (tempPath.StartsWith(programFilesEnvPath) && !tempPath.StartsWith(programFilesX86EnvPath))
                    {
                        redirPath = tempPath.Replace(programFilesEnvPath, programFilesX86EnvPath);
                        exists = File.Exists(redirPath);
                    }
                    else if (tempPath.StartsWith(programFilesX86EnvPath))
                    {
                        redirPath = tempPath.Replace(programFilesX86EnvPath, programFilesEnvPath);
                        exists = File.Exists(redirPath);
                    }
                    else if (tempPath.StartsWith(systemEnvPath) && !tempPath.StartsWith(syswow64EnvPath))
                    {
                        // Only System32 paths are redirected to SysWOW64; a path already under
                        // SysWOW64 is not mapped back in this method.
                        redirPath = tempPath.Replace(systemEnvPath, syswow64EnvPath);
                        exists = File.Exists(redirPath);
                    }

                    // The redirected path replaces tempPath only when it exists, so a failed
                    // lookup keeps the original path and exists stays false.
                    if (exists)
                    {
                        tempPath = redirPath;
                    }
                }

                if (exists)
                {
                    // Past this point the file exists; if it is missing in both locations,
                    // everything here is skipped and false is returned without logging a
                    // comparison.
                    FileInfo fileInfo = new FileInfo(tempPath);
                    // if operator is "BT" for the different timezone need todo changes
                    if (Telrevex.Util.StringUtilities.Compare(operatorDT, "BT", true) == false)
                    {
                        // date will contain the "OS target time zone" date
                        string[] targetDateStr = date[0].Split('-');
                        int yearDate = 0;
                        int monthDate = 0;
                        int dayDate = 0;
                        // The date text is year-month-day split on '-'. Fewer than three parts
                        // gives false with no log. Non-numeric parts or an impossible day throw,
                        // and the catch below returns false.
                        if (targetDateStr.Length > 2)
                        {
                            yearDate = Convert.ToInt32(targetDateStr[0]);
                            monthDate = Convert.ToInt32(targetDateStr[1]);
                            dayDate = Convert.ToInt32(targetDateStr[2]);
                            DateTime targetDate = new DateTime(yearDate, monthDate, dayDate);
                            TimeSpan converTimeSpan = new TimeSpan(timeZone[0], 0, 0);
                            // Adding timeZone[0] hours to the UTC write time gives the file time
                            // in the rule's target zone. For example, a file written at 23:00 UTC
                            // with an offset of 2 lands at 01:00 the next day, and that shifted
                            // day is the one compared.
                            DateTime actualDate = fileInfo.LastWriteTimeUtc.Add(converTimeSpan);
                            switch (operatorDT.ToUpper())
                            {
                                // EQ compares only the calendar day, through the short date
                                // strings of both values, so any time of day on the target day
                                // matches.
                                case "EQ":
                                    // First compare the Date and month.
                                    if (actualDate.ToShortDateString().Equals(targetDate.ToShortDateString()))
                                    {
                                        retDate = true;
                                    }
                                    break;
                                // targetDate is midnight, so GT holds for any write after midnight
                                // on the target day itself, not only on later days; a write
                                // exactly at midnight does not count.
                                case "GT":
                                    // First compare the Date and month.
                                    if (DateTime.Compare(actualDate, targetDate) > 0)
                                    {
                                        retDate = true;
                                    }
                                    break;
                                // LT holds only for writes before the midnight that starts the
                                // target day, so a file written on that day is not less than it.
                                case "LT":
                                    // First compare the Date and month.
                                    if (DateTime.Compare(actualDate, targetDate) < 0)
                                    {
                                        retDate = true;
                                    }
                                    break;
                                default:
                                    break;
                            }
                            // The log prints the local LastWriteTime, not the offset-shifted value
                            // used in the comparison, so the printed day can differ from the
                            // compared one.
                            logger.Logger.Log(Level.INFO, "\nFile Date:     " +
                                                                     fileInfo.LastWriteTime.Year.ToString() + "-" + fileInfo.LastWriteTime.Month.ToString() + "-" + fileInfo.LastWriteTime.Day.ToString() +
                                                                    "\nCompare Date:  " +
                                                                     targetDate.Year.ToString() + "-" + targetDate.Month.ToString() + "-" + targetDate.Day.ToString() +
                                                                    "\nOperator: " + operatorDT +
                                                                    "\nResult: " + retDate.ToString());

                        }
                    }
                    else
                    {
                        // BT needs both dates in year-month-day form; if either has fewer than
                        // three parts, the result stays false and nothing is logged.
                        string[] fromDateStr = date[0].Split('-');
                        string[] toDateStr = date[1].Split('-');
                        int fromYearDate = 0;
                        int fromMonthDate = 0;
                        int fromDayDate = 0;
                        int toYearDate = 0;
                        int toMonthDate = 0;
                        int toDayDate = 0;
                        if ((fromDateStr.Length > 2) && (toDateStr.Length > 2))
                        {
                            fromYearDate = Convert.ToInt32(fromDateStr[0]);
                            fromMonthDate = Convert.ToInt32(fromDateStr[1]);
                            fromDayDate = Convert.ToInt32(fromDateStr[2]);

                            toYearDate = Convert.ToInt32(toDateStr[0]);
                            toMonthDate = Convert.ToInt32(toDateStr[1]);
                            toDayDate = Convert.ToInt32(toDateStr[2]);

                            DateTime fromDate = new DateTime(fromYearDate, fromMonthDate, fromDayDate);
                            DateTime toDate = new DateTime(toYearDate, toMonthDate, toDayDate);
                            // Each bound gets its own offset: timeZone[0] shifts the write time
                            // for the lower bound and timeZone[1] shifts it for the upper bound.
                            TimeSpan convertFromTimeSpan = new TimeSpan(timeZone[0], 0, 0);
                            TimeSpan convertToTimeSpan = new TimeSpan(timeZone[1], 0, 0);
                            DateTime actualFormDate = fileInfo.LastWriteTimeUtc.Add(convertFromTimeSpan);
                            DateTime actualToDate = fileInfo.LastWriteTimeUtc.Add(convertToTimeSpan);
                            // Both bounds are exclusive, and each is a midnight. With from on day
                            // 1 and to on day 5, writes during days 1 to 4 qualify (strictly after
                            // midnight of day 1), while a write on day 5 does not.
                            if ((DateTime.Compare(actualFormDate, fromDate) > 0) && (DateTime.Compare(actualToDate, toDate) < 0))
                            {
                                retDate = true;
                            }

                            logger.Logger.Log(Level.INFO, "\nFile Date:     " +
                                                                    fileInfo.LastWriteTime.Year.ToString() + "-" + fileInfo.LastWriteTime.Month.ToString() + "-" + fileInfo.LastWriteTime.Day.ToString() +
                                                                   "\nOperator: " + operatorDT +
                                                                   "\nFrom:  " + fromDate.Year.ToString() + "-" + fromDate.Month.ToString() + "-" + fromDate.Day.ToString() +
                                                                   "\nTo:  " + toDate.Year.ToString() + "-" + toDate.Month.ToString() + "-" + toDate.Day.ToString() +
                                                                   "\nResult: " + retDate.ToString());

                        }

                    }

                }

            }
            catch (Exception e)
            {
                // Parse errors, invalid dates and file access failures all end here, leaving
                // retDate as it was before the throw.
                logger.Logger.Log(Level.WARN, "Problem executing external detection file: _FileDate", e);
            }
            return retDate;

        }

        /// <summary>
        /// evaluates whether a file's version matches the version specified
        /// </summary>
        /// <param name="file">the path to the file to be evaluated</param>
        /// <param name="version">the file version required to exist on the system</param>
        /// <returns>Boolean</returns>
        public static bool evalFileVersionByVersion(string file, string version)
        {
            // Reads the file's version through VersionUtilities.GetVersionByFile and lets
            // LevelVersionParser.parseVersion decide whether it satisfies the requested version
            // text. A null or empty path returns false, and so does a file whose version cannot be
            // read.
            if (file == null || String.Empty == file)
            {
                return false;
            }

            bool exists = false;
            string fileVersion = String.Empty;
            StringBuilder fileVersionBuilder = new StringBuilder();
            try
            {
                // Beans.Update.Substitute runs before the (x86) fallback and before path
                // expansion, so the fallback test sees the substituted text.
                file = Beans.Update.Substitute(file);
                // Contains is case-sensitive, so only the exact upper-case spelling PROGRAM FILES
                // (X86) is rewritten, and only when that path does not already exist; the
                // replacement text is lower case.
                if (file.Contains("PROGRAM FILES (X86)") && !File.Exists(file))  // Target can be None x86 or not
                {
                    //To avoid the first exception when file is not in the path system32.
                    file = file.Replace("PROGRAM FILES (X86)", "program files");
                }
                file = PathExpander.getExpandedPath(file);
                if (Tvsu.Util.VersionUtilities.GetVersionByFile(file, fileVersionBuilder) == true)
                {
                    fileVersion = fileVersionBuilder.ToString();
                    exists = LevelVersionParser.parseVersion(version, fileVersion);
                    
                }
            }
            catch (Exception e)
            {
                // Any exception makes the rule report true, unlike most other methods here, so a
                // version check that cannot complete counts as met.
                exists = true;
                logger.Logger.Log(Level.INFO, "evalFileVersionByVersion exception: " + e.ToString());
            }

            logger.Logger.Log(Level.INFO, "File Version: " + fileVersion + ", Validate Version: " + version + "Result: " + exists.ToString());
            return exists;
        }

        /// <summary>
        /// evaluates whether a file with a specific version EXISTS
        /// </summary>
        /// <param name="file">the path to the file to be evaluated</param>
        /// <param name="version">the file level required to exist on the system</param>
        /// <returns>Boolean</returns>
        public static bool evalFileVersionByLevel(string file, string version)
        {
            // Follows the same flow as evalFileVersionByVersion but is judged by
            // LevelVersionParser.parseLevel, with no Substitute call and no Program Files (x86)
            // rewrite. An unreadable version returns false; an exception returns true.
            if (file == null || String.Empty == file)
            {
                return false;
            }

            bool exists = false;
            string fileVersion = String.Empty;
            StringBuilder fileVersionBuilder = new StringBuilder();
            try
            {
                file = PathExpander.getExpandedPath(file);
                if (Tvsu.Util.VersionUtilities.GetVersionByFile(file, fileVersionBuilder) == true)
                {
                    fileVersion = fileVersionBuilder.ToString();
                    exists = LevelVersionParser.parseLevel(version, fileVersion);
                }
            }
            catch (Exception e)
            {
                exists = true;
                logger.Logger.Log(Level.INFO, "evalFileVersionByLevel exception: " + e.ToString());
            }

            logger.Logger.Log(Level.INFO, "File Version: " + fileVersion + ", Validate Version: " + version + "Result: " + exists.ToString());
            return exists;

        }

        /// <summary>
        /// evaluates whether a file or list of files exist
        /// </summary>
        /// <param name="files">the list of file paths</param>
        /// <returns>Boolean</returns>
        public static bool evalFileExists(string[] files)
        {
            // Returns true as soon as any listed file exists, either as given or under its
            // 32/64-bit counterpart folder; later files are not checked. A null entry is treated
            // as empty and skipped, and a null array throws inside the try, which the catch turns
            // into false.
            bool exists = false;
            string curFile = string.Empty;
            string fileVersion = string.Empty;
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    curFile = files[i];
                    if (curFile == null)
                    {
                        curFile = string.Empty;
                    }
                    else
                    {
                        curFile = PathExpander.getExpandedPath(curFile);
                    }
                    if (string.Empty != curFile)
                    {
                        // The path is lowercased so the case-sensitive prefix tests and Replace
                        // calls below match the lowercased folder paths.
                        curFile = curFile.ToLower();
                        exists = File.Exists(curFile);
                        if (!exists)
                        {// This checks for the file on 64 bit operating systems by replacing program files with 
                            // program files (x86) and vice versa

                            //
                            // 64 bit machine issue
                            //
                            string programFilesX86EnvPath = System.Environment.GetEnvironmentVariable("PROGRAMFILES").ToLower();
                            // Whatever the process bitness, the next two statements leave
                            // programFilesX86EnvPath holding the folder without " (x86)" and
                            // programFilesEnvPath holding the one with it: a value of c:\program
                            // files (x86) or c:\program files both give c:\program files and
                            // c:\program files (x86) respectively.
                            if (programFilesX86EnvPath.Contains("x86")) //For 64-bit machine, "PROGRAMFILES" is "Program Files (x86)"
                            {
                                programFilesX86EnvPath = programFilesX86EnvPath.Replace("program files (x86)", "program files");//Get the "Program Files" path.
                            }
                            string programFilesEnvPath = programFilesX86EnvPath.Contains("x86") ? programFilesX86EnvPath : programFilesX86EnvPath.Replace("program files", "program files (x86)");//Get the "Program Files (x86)" path.

                            string systemEnvPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLower();

                            string syswow64EnvPath = systemEnvPath.Replace("\\system32", "\\syswow64");
                            programFilesX86EnvPath = PathExpander.ConvertToShortPath(programFilesX86EnvPath).ToLower();
                            programFilesEnvPath = PathExpander.ConvertToShortPath(programFilesEnvPath).ToLower();

                            systemEnvPath = PathExpander.ConvertToShortPath(systemEnvPath).ToLower();
                            syswow64EnvPath = PathExpander.ConvertToShortPath(syswow64EnvPath).ToLower();

                            // Here programFilesX86EnvPath is the folder without (x86). The extra
                            // StartsWith keeps (x86) paths out of this branch, because the shorter
                            // folder is a prefix of the longer one, and the path is then checked
                            // under the (x86) folder.
                            if (curFile.ToLower().StartsWith(programFilesX86EnvPath) && !curFile.ToLower().StartsWith(programFilesEnvPath))//For "Program Files (x86)", check its mapping path "Program Files"
                            {
                                exists = File.Exists(curFile.ToLower().Replace(programFilesX86EnvPath, programFilesEnvPath));
                            }
                            else
                            {
                                // For every other path, curFile itself is rewritten from the (x86)
                                // folder to the plain one and checked again; a path under neither
                                // folder is left unchanged and simply rechecked. The system-folder
                                // tests below use this rewritten curFile.
                                curFile = curFile.ToLower().Replace(programFilesEnvPath, programFilesX86EnvPath);//For "Program Files", check its mapping path "Program File (x86)".
                                exists = File.Exists(curFile);
                            }

                            // The System32/SysWOW64 check runs after the Program Files check and
                            // overwrites exists with its own result for paths under either system
                            // folder; a SysWOW64 path is mapped back to System32.
                            if (curFile.ToLower().StartsWith(systemEnvPath) && !curFile.ToLower().StartsWith(syswow64EnvPath))//For "system32", check its mapping path "syswow64"
                            {
                                exists = File.Exists(curFile.ToLower().Replace(systemEnvPath, syswow64EnvPath));
                            }
                            else if (curFile.ToLower().StartsWith(syswow64EnvPath))//For "syswow64", check its mapping path "system32"
                            {
                                curFile = curFile.ToLower().Replace(syswow64EnvPath, systemEnvPath);
                                exists = File.Exists(curFile);
                            }
                        }
                        // The log shows the caller's original entry, files[i], not the expanded or
                        // redirected path.
                        logger.Logger.Log(Level.INFO, "File Exist?: " + files[i] + ", Result: " + exists.ToString());
                        if (exists == true)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Logger.Log(Level.INFO, "evalFileExists exception: " + e.ToString());
            }
            return exists;
        }

        /// <summary>
        /// evaluates whether an update exists in the candiate list of update by matching the package name and version
        /// </summary>
        /// <param name="coreqName">Name of the coreq update</param>
        /// <param name="coreqVersion">Version of the coreq update</param>
        /// <returns>Boolean</returns>
        public static bool evalCoreqByVersion(string coreqName, string coreqVersion)
        {
            // Searches GUR2.CandidateUpdates for a package whose name equals coreqName, ignoring
            // case, and whose version LevelVersionParser.parseVersion accepts against
            // coreqVersion; the first such package makes the result true. A null or empty name, or
            // a null candidate list, returns false.
            if (coreqName == null)
            {
                return false;
            }
            if (coreqName.Equals(""))
            {
                return false;
            }
            bool retCoreq = false;
            string candidatesList = "";

            if (GUR2.CandidateUpdates == null)
            {
                return retCoreq;
            }

            for (int i = 0; i < GUR2.CandidateUpdates.Length; ++i)
            {
                // Both checks run for every candidate before they are combined, and there is no
                // try here, so an exception from either check on any candidate reaches the caller.
                bool isSameName = coreqName.ToLower().Equals(GUR2.CandidateUpdates[i].Package.Name.ToLower());
                bool isValidVersion = LevelVersionParser.parseVersion(coreqVersion, GUR2.CandidateUpdates[i].Package.Version);
                if (isSameName && isValidVersion)
                {
                    retCoreq = true;
                    // candidatesList ends up holding only the matching package's name, or stays
                    // empty when nothing matched, so the logged available coreqs show just the
                    // match.
                    candidatesList = GUR2.CandidateUpdates[i].Package.Name + "\n";
                    break;
                }
            }
            logger.Logger.Log(Level.INFO, "Evaluating coreq (By version). coreqName: " + coreqName + " coreqVersion " + coreqVersion + " \nAvailable coreqs: " + candidatesList + "\n\n Coreq evaluation result: " + retCoreq.ToString());
            return retCoreq;

        }

        /// <summary>
        /// evaluates whether an update exists in the candiate list of update by matching the package name and level
        /// </summary>
        /// <param name="coreqName">Name of the coreq update</param>
        /// <param name="coreqLevel">Level of the coreq update</param>
        /// <returns>Boolean</returns>
        public static bool evalCoreqByLevel(string coreqName, string coreqLevel)
        {
            // Mirrors evalCoreqByVersion but judges the candidate's Package.Version against
            // coreqLevel through LevelVersionParser.parseLevel; the name test, first-match stop
            // and false returns are the same.
            if (coreqName == null)
            {
                return false;
            }
            if (coreqName.Equals(""))
            {
                return false;
            }
            bool retCoreq = false;
            string candidatesList = "";

            if (GUR2.CandidateUpdates == null)
            {
                return retCoreq;
            }

            for (int i = 0; i < GUR2.CandidateUpdates.Length; ++i)
            {
                bool isValidName = coreqName.ToLower().Equals(GUR2.CandidateUpdates[i].Package.Name.ToLower());
                bool isValidLevel = LevelVersionParser.parseLevel(coreqLevel, GUR2.CandidateUpdates[i].Package.Version);
                if (isValidName && isValidLevel)
                {
                    retCoreq = true;
                    candidatesList = GUR2.CandidateUpdates[i].Package.Name + "\n";
                    break;
                }
            }
            logger.Logger.Log(Level.INFO, "Evaluating coreq (By level). coreqName: " + coreqName + " coreqVersion " + coreqLevel + " \nAvailable coreqs: " + candidatesList + "\n\n Coreq evaluation result: " + retCoreq.ToString());

            return retCoreq;

        }

        /// <summary>
        /// evaluates whether free hard disk space is greater than, less than, or equal to the size specified
        /// </summary>
        /// <param name="operatorFS">The operator used to evaluate the free disk space:
        ///                           'EQ'	Equal to
        ///                           'LT'	Less than
        ///                           'GT'	Greater than</param>
        /// <param name="freeSpace">The free space in MB or GB to be evaluated</param>
        /// <returns>Boolean</returns>
        public static bool evalFreeSpace(string operatorFS, string freeSpace)
        {
            // Finds the free space, in whole megabytes, of the first logical disk on a primary
            // partition that WMI reports, converts the requested size to megabytes and compares
            // the two with GT, LT or EQ. Null or empty arguments, no primary-partition disk, or a
            // size without an MB or GB suffix return false.
            bool retOp = false;
            UInt64 diskFreeSpace = 0;
            string origFreeSpace = freeSpace;

            if (operatorFS == null || operatorFS == "")
            {
                return false;
            }
            if (freeSpace == null || freeSpace == "")
            {
                return false;
            }
            // removed all spaces in the string
            freeSpace = freeSpace.Trim();

            string disksize = "";
            bool findsize = false;
            // retryCount allows one WMI service restart: the loop runs at most twice, and the
            // second pass happens only after a ManagementException on the first.
            int retryCount = 0;

            while (true)
            {
                try
                {
                    // WMI is walked from physical drives to their partitions through
                    // Win32_DiskDriveToDiskPartition, and from each partition to its logical disks
                    // through Win32_LogicalDiskToPartition; the drive and partition DeviceIDs are
                    // put into the ASSOCIATORS OF queries.
                    ManagementObjectSearcher disk = new ManagementObjectSearcher("select * from Win32_DiskDrive");
                    foreach (ManagementObject o in disk.Get())
                    {
                        ManagementObjectSearcher primarypartition = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + o["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                        foreach (ManagementObject p in primarypartition.Get())
                        {
                            ManagementObjectSearcher logicaldisk = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + p["DeviceID"] + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
                            foreach (ManagementObject d in logicaldisk.Get())
                            {
                                // Only logical disks on a primary partition count. FreeSpace is in
                                // bytes and is divided by 1024 twice with integer division, so
                                // 5,368,709,120 bytes becomes 5120 MB and any remainder below one
                                // megabyte is dropped.
                                if (true.Equals(p["PrimaryPartition"]))
                                {
                                    disksize = ((UInt64.Parse(d["FreeSpace"].ToString()) / 1024) / 1024).ToString();
                                    findsize = true;
                                }
                                // The three findsize checks break out of each nested loop in turn,
                                // so only the first matching disk in WMI enumeration order is
                                // measured.
                                if (findsize)
                                {
                                    break;
                                }
                            }
                            if (findsize)
                            {
                                break;
                            }
                        }
                        if (findsize)
                        {
                            break;
                        }
                    }

                    // With no primary-partition logical disk, disksize stays empty and the method
                    // returns false straight from inside the loop.
                    if (disksize == "")
                    {
                        return false;
                    }

                    // The suffix test upper-cases the text, so mb and gb also work, and GB is
                    // scaled by 1024: "10GB" becomes 10240 MB. Trim only strips the ends, so
                    // cutting the unit from "10 GB" leaves "10 ", which UInt64.Parse accepts
                    // because its default style allows trailing white space. A bare number returns
                    // false.
                    if (freeSpace.ToUpper().EndsWith("MB"))
                    {
                        freeSpace = freeSpace.Substring(0, freeSpace.Length - 2);
                        diskFreeSpace = UInt64.Parse(freeSpace);
                    }
                    else if (freeSpace.ToUpper().EndsWith("GB"))
                    {
                        freeSpace = freeSpace.Substring(0, freeSpace.Length - 2);
                        diskFreeSpace = UInt64.Parse(freeSpace) * 1024;
                    }
                    else
                    {
                        return false;
                    }
                    // With a measured 5120 MB and an input of 10GB (10240 MB), GT is false, LT is
                    // true and EQ is false; an unknown operator leaves the result false.
                    switch (operatorFS.ToUpper())
                    {
                        case "GT":
                            if (UInt64.Parse(disksize) > diskFreeSpace)
                            {
                                retOp = true;
                            }
                            break;
                        case "LT":
                            if (UInt64.Parse(disksize) < diskFreeSpace)
                            {
                                retOp = true;
                            }
                            break;
                        case "EQ":
                            if (UInt64.Parse(disksize) == diskFreeSpace)
                            {
                                retOp = true;
                            }
                            break;
                        default:
                            break;
                    }
                    logger.Logger.Log(Level.INFO, "\nActual Free Space: " + disksize + "MB\n" +
                                                   "Free Space Input:  " + origFreeSpace + "\nOperator: " + operatorFS + "\nResult: " + retOp.ToString());
                }
                catch (Exception e)
                {
                    logger.Logger.Log(Level.WARN, "Problem executing external detection file: _FreeSpace", e);

                    // Only a ManagementException on the first attempt triggers
                    // Tools.RestartWMIService and another pass. Parse errors, or a second WMI
                    // failure, fall through to the break and return the current result.
                    if ((e is ManagementException) && (retryCount < 1))
                    {
                        retryCount++;
                        Tvsu.Util.Tools.RestartWMIService();

                        continue;
                    }
                }
                break;
            }

            return retOp;

        }

        /// <summary>
        /// evaluates whether the memory ( RAM ) size is greater than, less than, or equal to the amount specified.
        /// </summary>
        /// <param name="operatorMD">
        /// The operator used to evaluate the memory size:
        ///                           'EQ'	Equal to
        ///                           'LT'	Less than
        ///                           'GT'	Greater than										   
        /// </param>
        /// <param name="memorySize">Size of the memory in MB or GB</param>
        /// <returns>Boolean</returns>
        public static bool evalMemDetect(string operatorMD, string memorySize)
        {
            // Adds up the Capacity of every Win32_PhysicalMemory entry, converting each to whole
            // megabytes before summing, and compares the total with a size given in MB or GB. Null
            // or empty arguments, a zero total or a missing unit return false; unlike
            // evalFreeSpace, there is no WMI restart on failure.
            bool retOp = false;
            UInt64 diskMemSize = 0;
            string origDiskMemSize = memorySize;
            UInt64 totalRam = 0;
            if (operatorMD == null || operatorMD == "")
            {
                return false;
            }
            if (memorySize == null || memorySize == "")
            {
                return false;
            }

            // remove all spaces in the string
            memorySize = memorySize.Trim();
            try
            {
                ManagementObjectSearcher ramSearcher = new ManagementObjectSearcher("Select * from Win32_PhysicalMemory");
                foreach (ManagementObject ramObject in ramSearcher.Get())
                {
                    // memory size is in bytes convert this to MB
                    if (ramObject["Capacity"] != null)
                    {
                        // Each module is truncated to megabytes separately: two 8,589,934,592-byte
                        // modules give 8192 MB each and 16384 MB in total, which EQ 16GB (16 ×
                        // 1024) matches. Modules with a null Capacity are skipped.
                        totalRam += (UInt64.Parse(ramObject["Capacity"].ToString()) / 1024) / 1024;
                    }

                }


                if (totalRam == 0)
                {
                    return false;
                }


                // Uses the same unit rules as evalFreeSpace: an MB or GB suffix in any case, GB
                // multiplied by 1024, and false when there is no suffix.
                if (memorySize.ToUpper().EndsWith("MB"))
                {
                    memorySize = memorySize.Substring(0, memorySize.Length - 2);
                    diskMemSize = UInt64.Parse(memorySize);
                }
                else if (memorySize.ToUpper().EndsWith("GB"))
                {
                    memorySize = memorySize.Substring(0, memorySize.Length - 2);
                    diskMemSize = UInt64.Parse(memorySize) * 1024;
                }
                else
                {
                    return false;
                }
                switch (operatorMD.ToUpper())
                {
                    case "GT":
                        if (totalRam > diskMemSize)
                        {
                            retOp = true;
                        }
                        break;
                    case "LT":
                        if (totalRam < diskMemSize)
                        {
                            retOp = true;
                        }
                        break;
                    case "EQ":
                        if (totalRam == diskMemSize)
                        {
                            retOp = true;
                        }
                        break;
                    default:
                        break;
                }
                logger.Logger.Log(Level.INFO, "\nActual Memory Size: " + totalRam.ToString() + "MB\n" +
                                               "Memory Size Input:  " + origDiskMemSize + "\nOperator: " + operatorMD + "\nResult: " + retOp.ToString());
            }
            catch (Exception e)
            {
                // Any WMI or parse failure is logged, and the method returns false.
                logger.Logger.Log(Level.WARN, "Problem executing external detection file: _MemDetect", e);
            }
            return retOp;

        }

        /// <summary>
        /// Passes every DeviceElement to tpisysidsu.exe in the install directory as a flat argument
        /// list of Type, Index and Parameter triples, and treats a positive exit code as at least
        /// one device found. Null or empty input returns false without running the tool. There is
        /// no try around the run, so an exception from ExecuteHideCommand reaches the caller.
        /// </summary>
        public static bool evalIoctl(DeviceElement[] deviceElements)
        {
            //_Ioctl detection method is for eGatherer

            bool isExist = false;
             if ((deviceElements == null) || (deviceElements.Length == 0))
            {
                return isExist;
            }

            string strParam = "";
            int intRunCode;

            foreach (DeviceElement element in deviceElements)
            {
                // Each element adds three space-separated tokens and a trailing space, so two
                // elements give "T1 I1 P1 T2 I2 P2 ".
                strParam += element.Type.ToString() + " ";
                strParam += element.Index.ToString() + " ";
                strParam += element.Parameter + " ";
            }

            // int.MinValue marks an invalid run: if ExecuteHideCommand returns it, the rule is
            // false. Other negative codes are logged as an inner error of the tool and also give
            // false.
            intRunCode = int.MinValue;
            intRunCode = Tvsu.Engine.WindowsServiceInstaller.ExecuteHideCommand(Tvsu.Environment.EnvironmentManager.InstallDirectory, "tpisysidsu.exe", strParam);
            if (intRunCode == int.MinValue)
            {
                logger.Logger.Log(Level.INFO, "Return code of tpisysidsu.exe is invalid.");
                isExist = false;
            }
            else if (intRunCode > 0)
            {
                isExist = true;
                //Output log for found the device.
                try
                {
                    // Bit i of the exit code, counted from the least significant, stands for
                    // deviceElements[i]. For an exit code of 5 the binary text is "101": i = 0
                    // reads the last character and logs element 0, i = 1 reads '0', and i = 2 logs
                    // element 2. More set bits than elements throw IndexOutOfRangeException, which
                    // is only logged, and the result stays true.
                    string s = Convert.ToString(intRunCode, 2);
                    int m = s.Length;
                    for (int i = 0; i < m; i++)
                    {
                        if (s[m - i - 1] == '1')
                        {
                            logger.Logger.Log(Level.INFO, string.Format("tpisysidsu.exe runs normally, the device {0} found.", deviceElements[i].Type.ToString()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Logger.Log(Level.WARN, "tpisysidsu.exe runs normally, but failed to determine which device(s) were found.", ex);
                }
            }
            else if (intRunCode == 0)
            {
                logger.Logger.Log(Level.INFO, "tpisysidsu.exe runs normally, the device(s) not found.");
                isExist = false;
            }
            else
            {
                logger.Logger.Log(Level.INFO, "tpisysidsu.exe occur an inner error.");
                isExist = false;
            }
            return isExist;
        }
        
        /// <summary>
        /// Runs EnumCD.exe from the install directory and returns true when its exit code shows
        /// either a requested drive type or a requested device name. Types are turned into a
        /// bitmask that is ANDed with the low bits of the code; names are sent with -n and judged
        /// by bits 16 to 30. Returns false when both arrays are null or empty, when the run yields
        /// int.MinValue, or when neither test finds a set bit.
        /// </summary>
        public static bool evalOpticalDrive(string[] type, string[] deviceName)
        {
            //_OpticalDrive detection method is for eGatherer
            //The detection rule would be true when the eGatherer found both of Optical_drive and device types which users typed in Optical script. 
            if (((type == null) || (type.Length == 0)) &&
                ((deviceName == null) || (deviceName.Length == 0)))
            {
                return false;
            }

            string strName = null;
            int    intRunCode;
            int    intTypeCode;
            int    intNameCode;

            if ((deviceName != null) && (deviceName.Length != 0))
            {
                // Null and empty names are skipped, and the rest are joined with commas: {"A", "",
                // "B"} gives "A,B,", the trailing comma is removed, and EnumCD receives -n "A,B"
                // in double quotes.
                foreach (string s in deviceName)
                {
                    if ((s != null) && (s.Length > 0))
                    {
                        strName += s;
                        strName += ",";
                    }
                }
            }
            intRunCode = int.MinValue;

            // If no usable name remains, strName is still null and EnumCD runs with no arguments,
            // so only the type bits can make the rule true.
            if ((strName != null) && (strName.Length > 0))
            {
                strName = strName.Remove(strName.Length - 1, 1); // Remove the last comma.
                strName = "\"" + strName + "\"";
                intRunCode = Tvsu.Engine.WindowsServiceInstaller.ExecuteHideCommand(Tvsu.Environment.EnvironmentManager.InstallDirectory, "EnumCD.exe", "-n " + strName);
            }
            else
            {
                intRunCode = Tvsu.Engine.WindowsServiceInstaller.ExecuteHideCommand(Tvsu.Environment.EnvironmentManager.InstallDirectory, "EnumCD.exe", null);
            }

            if (int.MinValue == intRunCode)
            {
                logger.Logger.Log(Level.INFO, "Return code of EnumCD is invalid.");
                return false;
            }

            intTypeCode = 0;
            if (((type != null) && (type.Length != 0)))
            {
            	int    iBitmask = 0;
                // Each known type name ORs in its mask, and an unrecognised name adds nothing.
                // Types DVD-R and BD-ROM give 16 | 64 = 80, and an exit code of 16 then yields
                // intTypeCode 16.
                foreach (string s in type)
                {
                    if (StringUtilities.Compare(s, CD_ROM, true))   { iBitmask |= CD_ROM_BITMASK;   }
                    else if (StringUtilities.Compare(s, CD_R, true))     { iBitmask |= CD_R_BITMASK;     }
                    else if (StringUtilities.Compare(s, CD_RW, true))    { iBitmask |= CD_RW_BITMASK;    }
                    else if (StringUtilities.Compare(s, DVD_ROM, true))  { iBitmask |= DVD_ROM_BITMASK;  }
                    else if (StringUtilities.Compare(s, DVD_R, true))    { iBitmask |= DVD_R_BITMASK;    }
                    else if (StringUtilities.Compare(s, DVD_RAM, true))  { iBitmask |= DVD_RAM_BITMASK;  }
                    else if (StringUtilities.Compare(s, BD_ROM, true))   { iBitmask |= BD_ROM_BITMASK;   }
                    else if (StringUtilities.Compare(s, BD_RW, true))    { iBitmask |= BD_RW_BITMASK;    }
                    else if (StringUtilities.Compare(s, HD_DVD, true))   { iBitmask |= HD_DVD_BITMASK;   }
                }
                intTypeCode = intRunCode & iBitmask;
            }

            intNameCode = 0;
            if ((strName != null) && (strName.Length > 0))
            {
                // Name bits are checked only when names were passed, so high bits in the code of a
                // run without -n are ignored.
                intNameCode = intRunCode & 0x7FFF0000; // The 16th-31th LSB is used for judging WMI device name.
            }

            // Either non-zero part is enough for true; a code with no bit in the type mask and no
            // name bit returns false.
            if ((0 == intTypeCode) && (0 == intNameCode))
            {
                logger.Logger.Log(Level.INFO, "Return code of EnumCD is false.");
                return false;
            }

            logger.Logger.Log(Level.INFO, "Return code of EnumCD is true.");
            return true;
        }

        #endregion

    }
}
