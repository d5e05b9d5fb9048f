namespace Tvsu.Gur
{
  using System;
  using System.Globalization;
  using System.Text;
  using System.Text.RegularExpressions;
  using Tvsu.Egather;
  using Tvsu.Environment;
  using Tvsu.Util;
  using Tvsu.Util.Log;
  using Telrevex.Util;
  using Telrevex.Util.Log;

  /// <summary>
  /// Implements all the detection methods that apply to Egather file.
  /// </summary>
  public class EgatherDetectionMethods : IEgatherDetectionMethods
  {
    /// <summary>
    /// Generic Logger
    /// </summary>
    private static TvsuLogger logger = TvsuLogger.Instance;

    /// <summary>
    /// US 
    /// </summary>
    private const string US_CULTURE = "en-US";

    /// <summary>
    /// The parser which contains the information regarding the current machine.
    /// </summary>
    private EgatherParser parser;

    /// <summary>
    /// Whether current running mode is after install
    /// </summary>
    private bool isAfterInstall;

    /// <summary>
    /// Initializes a new instance of the EgatherDetectionMethods class.
    /// </summary>
    /// <param name="parser">The parser which holds the information regarding the current machine.</param>
    /// <param name="isAfterInstall">Whether current running mode is after install</param>
    public EgatherDetectionMethods(EgatherParser parser, bool isAfterInstall = false)
    {
      // isAfterInstall only affects the two EvalDriverVersionByHardwareID methods, which then
      // query EgatherManager instead of VersionUtilities.
      this.parser = parser;
      this.isAfterInstall = isAfterInstall;
    }

    /// <summary>
    /// Converts an array of objects to string.
    /// </summary>
    /// <param name="array">The array.</param>
    /// <returns>String result</returns>
    private static string ArrayToString(object[] array)
    {
      if (array == null)
      {
        return "null";
      }

      StringBuilder sb = new StringBuilder();
      sb.Append("{");

      // Used only for log text. Null elements are skipped, and every element, the last included,
      // is followed by a comma and a newline, as in {"a", <newline>"b", <newline>}.
      for (int i = 0; i < array.Length; i++)
      {
        if (array[i] != null)
        {
          sb.Append("\"" + array[i].ToString() + "\", " + System.Environment.NewLine);
        }
      }

      sb.Append("}");

      return sb.ToString();
    }

    /// <summary>
    /// Evaluates (searches) a set of Product IDs within the set of Add Remove Programs
    /// product codes.
    /// </summary>
    /// <param name="productIDs">The list of product ids.</param>
    /// <returns>true if there is a match, otherwise false.</returns>
    public bool EvalAddRemovePrograms(string[] productIDs)
    {
      bool result = false;

      string[] productCodes = this.parser.AddRemoveProgramsProductCodes;

      // Stops at the first product ID found; a null productIDs throws before the log line.
      for (int i = 0; i < productIDs.Length; i++)
      {
        result = this.EvalAddRemovePrograms(productIDs[i], productCodes);

        if (result)
        {
          break;
        }
      }
      
      logger.Logger.Log(Level.DEBUG, "Product IDs to search: " + ArrayToString(productIDs) + " Product codes: " + ArrayToString(productCodes));

      return result;
    }

    /// <summary>
    /// Evaluates a product ID within the set of Add Remove Programs
    /// product codes.
    /// </summary>
    /// <param name="productID">The list of product ids.</param>
    /// <param name="productCodes">Add Remove Programs product codes.</param>
    /// <returns>True if there is a match, otherwise false.</returns>
    private bool EvalAddRemovePrograms(string productID, string[] productCodes)
    {
      bool result = false;

      // No Add/Remove Programs codes means no match.
      if (productCodes == null)
      {
        return false;
      }

      for (int j = 0; j < productCodes.Length; j++)
      {
        // Case-insensitive, culture-invariant whole-string equality; a partial code does not
        // match.
        result = string.Compare(productID, productCodes[j], true, CultureInfo.InvariantCulture) == 0;

        if (result)
        {
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "Product: " + productID + " partial result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the Bios by level.
    /// </summary>
    /// <param name="levelPatterns">The version patterns of the ddmm file.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    public bool EvalBiosByLevel(string[] levelPatterns)
    {
      bool returnValue = false;
      for (int i = 0; i < levelPatterns.Length; i++)
      {
        if (this.EvalBiosByLevel(levelPatterns[i]))
        {
          returnValue = true;
          break;
        }
      }
      logger.Logger.Log(Level.DEBUG, "Result-> " + returnValue);
      return returnValue;
    }

    /// <summary>
    /// Evaluates the level pattern and comparizes it with the bios level of the machine.
    /// </summary>
    /// <param name="levelPattern">The version pattern of the ddmm file.</param>
    /// <returns>True if the versions match, otherwise false.</returns>
    private bool EvalBiosByLevel(string levelPattern)
    {
      bool result;
      
      string version = Tools.GetBIOSVersionByWMI();
      
      // Falls back to the egather BIOS version only when WMI returns exactly an empty string; if
      // egather is empty too, "" is parsed. The BIOS version is read again for every pattern.
      if (version == "")
      {
        string versionByEgather = Tools.GetBIOSVersionByEgather();
        
        if (!string.IsNullOrEmpty(versionByEgather))
        {
            logger.Logger.Log(Level.DEBUG, "BIOS version collected by egather: " + versionByEgather);
            version = versionByEgather;
        }
      }
      
      result = LevelVersionParser.parseLevel(levelPattern, version);

      logger.Logger.Log(Level.DEBUG, "Level pattern-> " + levelPattern + " Bios: " + version + "Partial result-> " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the Bios by date.
    /// </summary>
    /// <param name="dates">The dateformate.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    public bool EvalBiosDate(string[] dates)
    {
      string date = Tools.GetBIOSReleaseDateByWMI();
      bool result = false;

      for (int i = 0; i < dates.Length; i++)
      {
        // Exact, case-sensitive string equality with the WMI date; no date parsing or
        // normalization is done.
        if (date == dates[i])
        {
          result = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "Dates-> " + ArrayToString(dates) + " BiosDate-> " + date + " Result: " + result);

      return result;
    }

    /// <summary>
    /// Date separator
    /// </summary>
    private static readonly char[] DATE_SEPARATOR = new char[] { '/' };

    /// <summary>
    /// Formats Egather date into another format.
    /// </summary>
    /// <param name="date">The date.</param>
    /// <returns>The formatted date.</returns>
    private static string FormatDate(string date)
    {
      // The input must have at most 10 characters and exactly three '/'-separated fields, or
      // ArgumentException is thrown. The Eval methods do not catch it, so it reaches their
      // callers.
      string[] dateSplit = date.Split(DATE_SEPARATOR);
      if (date.Length > 10 || dateSplit.Length != 3)
      {
        throw new ArgumentException("Invalid date format: " + date);
      }

      string day = dateSplit[0];
      string month = dateSplit[1];
      string year = dateSplit[2];

      // Only the first two fields are zero-padded; the third is used as given.
      day = (day.Length == 1) ? "0" + day : day;
      month = (month.Length == 1) ? "0" + month : month;

      // Fields come out third-first-second, so "5/3/2020" becomes "2020-05-03". CompareDriverDate
      // then strips the dashes to get "20200503".
      return year + "-" + day + "-" + month;
    }

    /// <summary>
    /// Comparizes two dates regardless the format.
    /// </summary>
    /// <param name="date">The XML date formate.</param>
    /// <param name="timeStampDate">The cache date.</param>
    /// <returns>The integer compared value. 0: date are equals. -1: date is before timestampDate,
    /// 1 date is after timestampDate.</returns>
    private int CompareDriverDate(string date, string timeStampDate)
    {
      // Returns 0 when date is null or timeStampDate is empty, which callers treat as equal dates
      // and so go on to the version check. A null timeStampDate throws on Trim inside the try, is
      // logged, and 0 is returned.
      int returnValue = 0;

      if (date == null || timeStampDate == string.Empty)
      {
        returnValue = 0;
      }
      else
      {
        try
        {
          const string CompareFormat = "yyyyMMdd";
          const string ArabicCalendarCheck = "UmAlQuraCalendar";

          // strip out the dashes
          string dateCacheReduced = timeStampDate.Trim().Replace("-", "");
          // Dashes are removed, so "2020-05-03" becomes "20200503". With equal-length yyyyMMdd
          // strings, plain string order matches date order. The result compares timeStampDate
          // against date: -1 when the timestamp sorts first, 1 when it sorts later. Only -1, 0 and
          // 1 are acted on here and in the callers' switch.
          string dateInputReduced = date.Trim().Replace("-", "");

          // default back to string compare
          returnValue = dateCacheReduced.CompareTo(dateInputReduced);

          // check if the current culture is using the arabic calendar or the date
          // provided is prior to 1900. In that case the date is taken as an UmAlQura date
          // and converted to Gregorian before comparing again.
          CultureInfo currentCulture = CultureInfo.CurrentCulture; // e.g. System.Globalization.UmAlQuraCalendar
          // Calendar.ToString() yields the full type name, such as
          // "System.Globalization.UmAlQuraCalendar". The namespace is stripped before the
          // case-insensitive comparison with ArabicCalendarCheck.
          bool currentCultureIsUsingArabicCalendar = (currentCulture.Calendar.ToString().Replace("System.Globalization.", "").Equals(ArabicCalendarCheck, System.StringComparison.InvariantCultureIgnoreCase));
          // The Um Al-Qura retry only runs when the plain comparison put the timestamp first;
          // equal or later results are returned unchanged.
          if (returnValue == -1) // -1 = drive date was parsed as earlier than the local system date
          {
            // The timestamp is reread as an Um Al-Qura yyyyMMdd date when the current calendar is
            // Um Al-Qura or the timestamp's year is below 1900. It is then formatted with en-US so
            // the digits come out Gregorian. A timestamp shorter than four characters, or one
            // outside the Um Al-Qura range, throws; the catch logs it and the earlier -1 is
            // returned.
            if (currentCultureIsUsingArabicCalendar || int.Parse(dateCacheReduced.Substring(0, 4)) < 1900)
            {
              // verify UmAlQura date with our hardcoded Gregorian
              string driverDateGregorian = UmAlQuraToGregorian(dateCacheReduced).ToString(CompareFormat, new CultureInfo(US_CULTURE));
              logger.Logger.Log(
              Level.DEBUG,
              String.Format(
              "CompareDriverDate: CurrentCulture calendar is = {0} Date provided is UmAlQura, converting {1} to {2} and comparing again with {3}", currentCulture.Calendar, dateCacheReduced, driverDateGregorian, dateInputReduced));
              // This second comparison replaces the first, so a converted date later than date
              // turns the result into 1.
              returnValue = driverDateGregorian.CompareTo(dateInputReduced);
              logger.Logger.Log(Level.DEBUG,
              String.Format(
              "CompareDriverDate: UmAlQura comparison result after conversion returned: {0}", returnValue));
            }
          }
        }
        catch (Exception e)
        {
          // Every failure in the comparison is swallowed; the method returns whatever returnValue
          // held when the exception occurred.
          logger.Logger.Log(Level.ERROR, e.Message.ToString());
        }
      }

      return returnValue;
    }

    /// <summary>
    /// Converts a date that is in UmAlQura format to Gregorian format
    /// </summary>
    /// <param name="umAlQuraDate">date in yyyyMMdd format</param>
    /// <returns>the Gregorian date equivalent of umAlQuraDate</returns>
    public static DateTime UmAlQuraToGregorian(string umAlQuraDate)
    {
      Calendar umAlQuraCalendar = new UmAlQuraCalendar();
      // Builds the instant from year, month and day read with the Um Al-Qura calendar; DateTime
      // stores it as Gregorian internally. Needs at least eight characters in yyyyMMdd form.
      // Non-digits throw FormatException, and out-of-range parts throw
      // ArgumentOutOfRangeException.
      DateTime umAlQuraDateTime = new DateTime(int.Parse(umAlQuraDate.Substring(0, 4)),
          int.Parse(umAlQuraDate.Substring(4, 2)),
          int.Parse(umAlQuraDate.Substring(6, 2)),
          umAlQuraCalendar);

      // Reading the parts back through the same calendar and rebuilding with it gives the same
      // instant, so the returned value is the Gregorian equivalent.
      DateTime gregorianDate = new DateTime(umAlQuraCalendar.GetYear(umAlQuraDateTime),
          umAlQuraCalendar.GetMonth(umAlQuraDateTime),
          umAlQuraCalendar.GetDayOfMonth(umAlQuraDateTime),
          umAlQuraCalendar);

      return gregorianDate;
    }

    /// <summary>
    /// Evaluates the driver by service name and version.
    /// </summary>
    /// <param name="serviceName">The service name.</param>
    /// <param name="versionPattern">The version pattern.</param>
    /// <param name="date">The driver date.</param>
    /// <returns>True if the versions are of the service match, otherwise false.</returns>
    public bool EvalDriverByServiceNameByVersion(string serviceName, string versionPattern, string date)
    {
      EgatherParser.DriverInformation[] driverInformation = this.parser.DriverInfo;
      bool returnValue = false;
      for (int i = 0; i < driverInformation.Length; i++)
      {
        if (string.Compare(serviceName, driverInformation[i].ServiceName, true, CultureInfo.InvariantCulture) == 0)
        {
          // ServiceDate must have at least 10 characters or Substring throws; the first 10 go
          // through FormatDate. Only the first entry whose service name matches case-insensitively
          // is evaluated.
          string serviceDate = driverInformation[i].ServiceDate.Substring(0, 10);
          serviceDate = FormatDate(serviceDate);
          returnValue = this.CompareInfoByVersion(versionPattern, date, driverInformation[i].ServiceVersion, serviceDate);

          logger.Logger.Log(Level.DEBUG, "(Service Name: " + serviceName + " version pattern: " + versionPattern
          + " date: " + date + ") match (Service Name: " + driverInformation[i].ServiceName + " version: " +
          driverInformation[i].ServiceVersion + " date: " + driverInformation[i].ServiceDate + ")");

          break;
        }
      }
      logger.Logger.Log(Level.DEBUG, " result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Evaluates the driver by service name and version
    /// </summary>
    /// <param name="serviceName">The service name</param>
    /// <param name="levelPattern">The level pattern</param>
    /// <param name="date">The driver date</param>
    /// <returns>True if the versions are of the service match, otherwise false.</returns>
    public bool EvalDriverByServiceNameByLevel(string serviceName, string levelPattern, string date)
    {
      EgatherParser.DriverInformation[] driverInformation = this.parser.DriverInfo;
      bool returnValue = false;
      for (int i = 0; i < driverInformation.Length; i++)
      {
        if (string.Compare(serviceName, driverInformation[i].ServiceName, true, CultureInfo.InvariantCulture) == 0)
        {
          string serviceDate = driverInformation[i].ServiceDate.Substring(0, 10);
          serviceDate = FormatDate(serviceDate);
          returnValue = this.CompareInfoByLevel(levelPattern, date, driverInformation[i].ServiceVersion, serviceDate);

          logger.Logger.Log(Level.DEBUG, "(Service Name: " + serviceName + " version pattern: " + levelPattern
          + " date: " + date + ") match (Service Name: " + driverInformation[i].ServiceName + " version: " +
          driverInformation[i].ServiceVersion + " date: " + driverInformation[i].ServiceDate + ")");

          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, " result: " + returnValue);
      
      return returnValue;
    }

    /// <summary>
    /// Evaluates the driver by file and version.
    /// </summary>
    /// <param name="file">The file name.</param>
    /// <param name="versionPattern">The version pattern.</param>
    /// <param name="date">The date.</param>
    /// <returns>True if the versions of the files match, otherwise false.</returns>
    public bool EvalDriverByFileByVersion(string file, string versionPattern, string date)
    {
      bool isFileFound = false;

      file = PathExpander.getExpandedPath(file);
      EgatherParser.DriverInformation[] driverInformation = this.parser.DriverInfo;
      bool returnValue = false;

      // search for load modules x64 and x86 - part 1
      // search by using the path of the module generated by driver information
      for (int i = 0; i < driverInformation.Length; i++)
      {
        // Entries whose DriverPath has no backslash are skipped. Otherwise file may match either
        // the full path or just the name after the last backslash, so "a.sys" matches
        // "C:\Windows\System32\drivers\a.sys".
        int pathIndex = driverInformation[i].DriverPath.Trim().LastIndexOf('\\');
        if (pathIndex != -1)
        {
          if (StringUtilities.Compare(file.Trim(), driverInformation[i].DriverPath.Trim(), true)
          || StringUtilities.Compare(file.Trim(), driverInformation[i].DriverPath.Trim().Substring(pathIndex + 1), true))
          {
            // Once a path matches, its result is final even if the comparison returns false. The
            // redirected-path search below only runs when no entry matched.
            isFileFound = true;
            string serviceDate = driverInformation[i].ServiceDate.Substring(0, 10);
            serviceDate = FormatDate(serviceDate);

            returnValue = this.CompareInfoByVersion(versionPattern, date, driverInformation[i].ServiceVersion, serviceDate);
            logger.Logger.Log(Level.DEBUG, "(File: " + file + " version pattern: " + versionPattern
            + " date: " + date + ") match (File: " + driverInformation[i].DriverPath + " version: " +
            driverInformation[i].ServiceVersion + " date: " + driverInformation[i].ServiceDate + ")");

            break;
          }
        }
      }

      // search for load modules x64 and x86 - part 2
      // search by using an alternative path for c:\program files and c:\windows\system32
      // try if file is not found couple step before
      if (!isFileFound)
      {
        // Lowercased because the folder prefixes below are lowercased and StartsWith is
        // case-sensitive.
        file = file.ToLower();

        string fileFixedPath = string.Empty;
        string programFiles = System.Environment.GetEnvironmentVariable("PROGRAMFILES").ToLower();
        string programFilesx86 = programFiles + " (x86)";
        string systemNativeBit = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLower();
        string systemOtherBit = systemNativeBit.Replace(@"\system32", @"\syswow64");

        // 8.3 file path
        // shortened programFiles
        string shortProgramFilesPath = PathExpander.ConvertToShortPath(programFiles).ToLower();
        // shortened programFilesx86
        string shortProgramFilesX86Path = PathExpander.ConvertToShortPath(programFilesx86).ToLower();
        // shortened systemNativeBit
        string shortsystemNativeBit = PathExpander.ConvertToShortPath(systemNativeBit).ToLower();
        // shortened systemOtherBit
        string shortsystemOtherBit = PathExpander.ConvertToShortPath(systemOtherBit).ToLower();

        // The x86 check is needed because "c:\program files (x86)\..." also starts with
        // "c:\program files". Only the first applicable mapping is used, long forms before their
        // 8.3 short forms. "c:\program files\x\a.sys" becomes "c:\program files (x86)\x\a.sys",
        // and System32 paths become SysWOW64 ones. Replace swaps every occurrence of the folder,
        // not just the prefix.
        if (file.StartsWith(programFiles) && !file.StartsWith(programFilesx86))
        {
          fileFixedPath = file.Replace(programFiles, programFilesx86);
        }
        else if (file.StartsWith(shortProgramFilesPath) && !file.StartsWith(shortProgramFilesX86Path))
        {
          fileFixedPath = file.Replace(shortProgramFilesPath, shortProgramFilesX86Path);
        }
        else if (file.StartsWith(systemNativeBit) && !file.StartsWith(systemOtherBit))
        {
          fileFixedPath = file.Replace(systemNativeBit, systemOtherBit);
        }
        else if (file.StartsWith(shortsystemNativeBit) && !file.StartsWith(shortsystemOtherBit))
        {
          fileFixedPath = file.Replace(shortsystemNativeBit, shortsystemOtherBit);
        }

        // When no mapping applied, returnValue stays false.
        if (string.Empty != fileFixedPath)
        {
          for (int i = 0; i < driverInformation.Length; i++)
          {
            int pathIndex = driverInformation[i].DriverPath.Trim().LastIndexOf('\\');
            if (pathIndex != -1)
            {
              if (StringUtilities.Compare(fileFixedPath.Trim(), driverInformation[i].DriverPath.Trim(), true)
              || StringUtilities.Compare(fileFixedPath.Trim(), driverInformation[i].DriverPath.Trim().Substring(pathIndex + 1), true))
              {
                string serviceDate = driverInformation[i].ServiceDate.Substring(0, 10);
                serviceDate = FormatDate(serviceDate);

                returnValue = this.CompareInfoByVersion(versionPattern, date, driverInformation[i].ServiceVersion, serviceDate);
                logger.Logger.Log(Level.DEBUG, "(File: " + fileFixedPath + " version pattern: " + versionPattern
                + " date: " + date + ") match (File: " + driverInformation[i].DriverPath + " version: " +
                driverInformation[i].ServiceVersion + " date: " + driverInformation[i].ServiceDate + ")");

                break;
              }
            }
          }
        }
      }

      logger.Logger.Log(Level.DEBUG, " result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Evaluates the driver by file and version.
    /// </summary>
    /// <param name="file">The file name.</param>
    /// <param name="levelPattern">The level pattern.</param>
    /// <param name="date">The date.</param>
    /// <returns>True if the levels of the files match, otherwise false.</returns>
    public bool EvalDriverByFileByLevel(string file, string levelPattern, string date)
    {
      bool isFileFound = false;

      file = PathExpander.getExpandedPath(file);
      EgatherParser.DriverInformation[] driverInformation = this.parser.DriverInfo;
      bool returnValue = false;

      // search for load modules x64 and x86 - part 1
      // search by using the path of the module generated by driver information
      for (int i = 0; i < driverInformation.Length; i++)
      {
        // Unlike EvalDriverByFileByVersion, only the full DriverPath is compared, in both passes,
        // so a bare file name does not match.
        if (StringUtilities.Compare(file.Trim(), driverInformation[i].DriverPath.Trim(), true))
        {
          isFileFound = true;
          string serviceDate = driverInformation[i].ServiceDate.Substring(0, 10);
          serviceDate = FormatDate(serviceDate);

          returnValue = this.CompareInfoByLevel(levelPattern, date, driverInformation[i].ServiceVersion, serviceDate);
          logger.Logger.Log(Level.DEBUG, "(File: " + file + " version pattern: " + levelPattern
          + " date: " + date + ") match (File: " + driverInformation[i].DriverPath + " version: " +
          driverInformation[i].ServiceVersion + " date: " + driverInformation[i].ServiceDate + ")");

          break;
        }
      }

      // search for load modules x64 and x86 - part 2
      // search by using an alternative path for c:\program files and c:\windows\system32
      // try if file is not found couple step before
      if (!isFileFound)
      {
        file = file.ToLower();

        string fileFixedPath = string.Empty;
        string programFiles = System.Environment.GetEnvironmentVariable("PROGRAMFILES").ToLower();
        string programFilesx86 = programFiles + " (x86)";
        string systemNativeBit = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLower();
        string systemOtherBit = systemNativeBit.Replace(@"\system32", @"\syswow64");

        // 8.3 file path
        // shortened programFiles
        string shortProgramFilesPath = PathExpander.ConvertToShortPath(programFiles).ToLower();
        // shortened programFilesx86
        string shortProgramFilesX86Path = PathExpander.ConvertToShortPath(programFilesx86).ToLower();
        // shortened systemNativeBit
        string shortsystemNativeBit = PathExpander.ConvertToShortPath(systemNativeBit).ToLower();
        // shortened systemOtherBit
        string shortsystemOtherBit = PathExpander.ConvertToShortPath(systemOtherBit).ToLower();

        if (file.StartsWith(programFiles) && !file.StartsWith(programFilesx86))
        {
          fileFixedPath = file.Replace(programFiles, programFilesx86);
        }
        else if (file.StartsWith(shortProgramFilesPath) && !file.StartsWith(shortProgramFilesX86Path))
        {
          fileFixedPath = file.Replace(shortProgramFilesPath, shortProgramFilesX86Path);
        }
        else if (file.StartsWith(systemNativeBit) && !file.StartsWith(systemOtherBit))
        {
          fileFixedPath = file.Replace(systemNativeBit, systemOtherBit);
        }
        else if (file.StartsWith(shortsystemNativeBit) && !file.StartsWith(shortsystemOtherBit))
        {
          fileFixedPath = file.Replace(shortsystemNativeBit, shortsystemOtherBit);
        }

        if (string.Empty != fileFixedPath)
        {
          for (int i = 0; i < driverInformation.Length; i++)
          {
            if (StringUtilities.Compare(fileFixedPath.Trim(), driverInformation[i].DriverPath.Trim(), true))
            {
              string serviceDate = driverInformation[i].ServiceDate.Substring(0, 10);
              serviceDate = FormatDate(serviceDate);

              returnValue = this.CompareInfoByLevel(levelPattern, date, driverInformation[i].ServiceVersion, serviceDate);
              logger.Logger.Log(Level.DEBUG, "(File: " + fileFixedPath + " version pattern: " + levelPattern
              + " date: " + date + ") match (File: " + driverInformation[i].DriverPath + " version: " +
              driverInformation[i].ServiceVersion + " date: " + driverInformation[i].ServiceDate + ")");

              break;
            }
          }
        }
      }

      logger.Logger.Log(Level.DEBUG, " result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Converts hexadecimal number to Double or Int native formate.
    /// </summary>
    /// <param name="version">The version in hex format.</param>
    /// <returns>The Double or Int version accordingly.</returns>
    public string HexVersionConverter(string version)
    {
      string hexCaracter = "^";
      // '^' marks where a hexadecimal value is split; each side is converted to decimal and the
      // '^' kept in place. For example, "1A" gives "26", "^1A" gives "^26" and "1A^FF" gives
      // "26^255". Null is treated as an empty string, which Convert.ToInt64 rejects, so it throws.
      version = version == null ? "" : version;

      if (version.StartsWith(hexCaracter))
      {
        // Replace removes every '^', so "^1^2" is read as hex "12" and becomes "^18".
        version = version.Replace("^", "");
        version = Convert.ToInt64(version, 16).ToString();
        version = "^" + version;
      }
      else if (version.EndsWith(hexCaracter))
      {
        version = version.Replace("^", "");
        version = Convert.ToInt64(version, 16).ToString();
        version += "^";
      }
      else if (version.Contains(hexCaracter))
      {
        // Only the first '^' splits. Any further '^' stays in the second part, and converting that
        // part throws FormatException.
        string parte1 = Convert.ToInt64(version.Substring(0, version.IndexOf("^")), 16).ToString();
        string parte2 = version.Substring(version.IndexOf("^") + 1);
        parte2 = Convert.ToInt64(parte2, 16).ToString();
        version = parte1 + "^" + parte2;
      }
      else
      {
        // More than 16 hex digits overflow Int64; a 16-digit value with the top bit set comes back
        // negative.
        version = Convert.ToInt64(version, 16).ToString();
      }

      return version;
    }

    /// <summary>
    /// Compares the information by level only
    /// </summary>
    /// <param name="pattern">Version pattern to be checked</param>
    /// <param name="date">Last date version was updated</param>
    /// <param name="version">Version to be checked</param>
    /// <param name="timestampdate">Date to be compared on</param>
    /// <returns>TRUE if the pattern match the version from the machine, otherwhise FALSE</returns>
    public bool CompareInfoByLevel(string pattern, string date, string version, string timestampdate)
    {
      bool returnValue = false;

      int compareResult = this.CompareDriverDate(date, timestampdate);
      // CompareDriverDate compares timestampdate against date. A result of -1 (timestamp sorts
      // first) gives false, and 1 (timestamp sorts later) gives true without looking at the
      // version. The level pattern is only applied on 0: equal dates, a null date or an empty
      // timestampdate. Any other value leaves the result false.
      switch (compareResult)
      {
        // case where driver date given < drivers date on system
        case -1:
          returnValue = false;
          break;

        // case where driver date is same
        case 0:
          // An empty version never matches, whatever the pattern.
          if (version != string.Empty)
          {
            returnValue = LevelVersionParser.parseLevel(pattern, version);
          }
          else
          {
            returnValue = false;
          }

          break;

        // case where driver date is different 
        case 1:
          returnValue = true;
          break;
      }

      return returnValue;
    }

    /// <summary>
    /// Evaluates driver (by hardware id) by level generation.
    /// </summary>
    /// <param name="hardwareId">The hardware id.</param>
    /// <param name="pattern">The pattern.</param>
    /// <param name="date">The date.</param>
    /// <param name="isInboxDriver">The is inbox driver flag.</param>
    /// <param name="matchedHardwareId">Matched HardwareID</param>
    /// <returns>true if all versions match, otherwise false.</returns>
    public bool EvalDriverVersionByHardwareIDByLevel(string[] hardwareId, string pattern, string date, ref bool isInboxDriver, ref string matchedHardwareId)
    {
      // A null pattern throws NullReferenceException at once, before any device lookup.
      if (pattern == null)
      {
        throw new NullReferenceException();
      }

      bool returnValue = false;
      System.Text.StringBuilder getVersion = new System.Text.StringBuilder(256);
      System.Text.StringBuilder getdate = new System.Text.StringBuilder(256);

      logger.Logger.Log(Level.DEBUG, "isAfterInstall: " + isAfterInstall.ToString());

      // In install mode, the PnP IDs come from EgatherManager rather than from the parser passed
      // to the constructor. The matched device is then read through a second egather call for that
      // single ID.
      if (isAfterInstall)
      {
        string fullPnpID = null;
        var egatherAllHardwareIDs = EgatherManager.EgatherAllHardwareId;

        if (egatherAllHardwareIDs != null)
        {
          string[] pnpIDs = egatherAllHardwareIDs.PnPIDs;

          for (int i = 0; i < hardwareId.Length; i++)
          {
            var culture = new CultureInfo(US_CULTURE, false);
            string partIDFromXML = hardwareId[i].ToLower(culture).Trim();
            if (IsHardwareIdMatch(partIDFromXML, pnpIDs, ref fullPnpID))
            {
              // Appends the full PnP ID and a trailing comma to whatever the caller passed in, so
              // repeated calls build a comma-terminated list. Only the first matching hardware ID
              // is used.
              matchedHardwareId = matchedHardwareId + fullPnpID + ",";
              break;
            }
          }
        }

        if (!string.IsNullOrEmpty(fullPnpID))
        {
          EgatherParser egatherOneHardwIDTVSUOut = EgatherManager.EgatherOneHardwareId(fullPnpID);

          // An empty version from the lookup counts as no match, and the date comparison is
          // skipped.
          if (VersionUtilities.GetVersionAndDateByFullPnPID(fullPnpID, egatherOneHardwIDTVSUOut.DeviceInformationList, getVersion, getdate, ref isInboxDriver)
              && getVersion.Length > 0)
          {
            string parsedVersion = getVersion.ToString();
            string parsedDate = getdate.ToString();
            returnValue = this.CompareInfoByLevel(pattern, date, parsedVersion, parsedDate);
          }
        }
      }
      else
      {
        for (int i = 0; i < hardwareId.Length; i++)
        {
          // Outside install mode, the first hardware ID that VersionUtilities resolves decides the
          // result, even if its comparison is false. The version may be empty here, which gives
          // false on equal dates.
          if (VersionUtilities.GetVersionAndDateByPnPID(hardwareId[i], getVersion, getdate, ref isInboxDriver))
          {
            string parsedVersion = getVersion.ToString();
            string parsedDate = getdate.ToString();
            returnValue = this.CompareInfoByLevel(pattern, date, parsedVersion, parsedDate);
            break;
          }
        }
      }

      logger.Logger.Log(Level.DEBUG, "HardwareId Value to Evaluate: " + hardwareId + ", Validation xmlversion: " + pattern + 
        ", getVersion: " + getVersion + ", Validation xmldate: " + date + ", getdate: " + getdate + ", Result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Compares the information by version only
    /// </summary>
    /// <param name="pattern">Version pattern to be checked</param>
    /// <param name="date">Last date version was updated</param>
    /// <param name="version">Version to be checked</param>
    /// <param name="timestampdate">Date to be compared on</param>
    /// <returns>TRUE if the pattern match the version from the machine, otherwhise FALSE</returns>
    public bool CompareInfoByVersion(string pattern, string date, string version, string timestampdate)
    {
      bool returnValue = false;

      int compareResult = this.CompareDriverDate(date, timestampdate);
      // Same date rules as CompareInfoByLevel; only the equal-date case differs, using
      // parseVersion instead of parseLevel.
      switch (compareResult)
      {
        // case where driver date given < drivers date on system
        case -1:
          returnValue = false;
          break;

        // case where driver date is same
        case 0:
          if (version != string.Empty)
          {
            returnValue = LevelVersionParser.parseVersion(pattern, version);
          }
          else
          {
            returnValue = false;
          }

          break;

        // case where driver date is different 
        case 1:
          returnValue = true;
          break;
      }

      return returnValue;
    }

    /// <summary>
    /// Searches a hardware id within a set of PnP IDs.
    /// </summary>
    /// <param name="hardwareId">The hardware id, or several comma separated parts that must all be found.</param>
    /// <param name="pnpIDs">The PnP IDs of the machine.</param>
    /// <param name="matchPnpId">The matched PnP ID.</param>
    /// <returns>True if a PnP ID matches, otherwise false.</returns>
    private bool IsHardwareIdMatch(string hardwareId, string[] pnpIDs, ref string matchPnpId)
    {
      bool result = false;

      if (string.IsNullOrEmpty(hardwareId) || pnpIDs == null)
      {
        return false;
      }

      bool multiplePnpID = false;
      Regex multiplePnpIDRegex = null;

      // A comma-separated hardware ID means every part must appear in one PnP ID, in any order.
      // "ven_8086,dev_1234" becomes (?=.*?ven_8086)(?=.*?dev_1234). Empty parts are skipped; if
      // all parts are empty, the pattern is empty and the first PnP ID matches.
      if (hardwareId.Contains(","))
      {
        multiplePnpID = true;
        string multiplePnpIDRegExString = string.Empty;

        foreach (string pnp in hardwareId.Split(','))
        {
          if (pnp != string.Empty)
          {
            // Parts are escaped so characters such as '\' and '.' are taken literally. They are
            // lowercased with the current culture, while candidates use en-US. Parts are not
            // trimmed, so spaces around the commas must match too.
            multiplePnpIDRegExString += @"(?=.*?" + Regex.Escape(pnp.ToLower()) + @")";
          }
        }

        multiplePnpIDRegex = new Regex(multiplePnpIDRegExString);
      }

      // en-US with user overrides off keeps lowercasing independent of the user's culture, such as
      // Turkish dotted and dotless I.
      var culture = new CultureInfo(US_CULTURE, false);
      string partIDFromXML = hardwareId.ToLower(culture).Trim();
      for (int i = 0; i < pnpIDs.Length; i++)
      {
        if (multiplePnpID)
        {
          if (!multiplePnpIDRegex.IsMatch(pnpIDs[i].ToLower(culture).Trim()))
          {
            continue;
          }

          // matchPnpId receives the entry in its original casing, and is left unchanged when
          // nothing matches.
          matchPnpId = pnpIDs[i];
          result = true;
          break;
        }

        // Without a comma this is a substring test, so a short ID matches any longer PnP ID that
        // contains it. The first such entry in pnpIDs wins.
        if (pnpIDs[i].ToLower(culture).Trim().Contains(partIDFromXML))
        {
          matchPnpId = pnpIDs[i];
          result = true;
          break;
        }
      }

      return result;
    }

    /// <summary>
    /// Evaluates driver (by hardware id) by version generation.
    /// </summary>
    /// <param name="hardwareId">The hardware id.</param>
    /// <param name="pattern">The pattern.</param>
    /// <param name="date">The date.</param>
    /// <param name="isInboxDriver">The is inbox driver flag.</param>
    /// <param name="matchedHardwareId">Matched HardwareID</param>
    /// <returns>true if all versions match, otherwise false.</returns>
    public bool EvalDriverVersionByHardwareIDByVersion(string[] hardwareId, string pattern, string date, ref bool isInboxDriver, ref string matchedHardwareId)
    {
      if (pattern == null)
      {
        throw new NullReferenceException();
      }

      bool returnValue = false;
      string returnMsg = "";
      System.Text.StringBuilder getVersion = new System.Text.StringBuilder(256);
      System.Text.StringBuilder getdate = new System.Text.StringBuilder(256);

      logger.Logger.Log(Level.DEBUG, "isAfterInstall: " + isAfterInstall.ToString());

      if (isAfterInstall)
      {
        string fullPnpID = null;
        var egatherAllHardwareIDs = EgatherManager.EgatherAllHardwareId;

        if (egatherAllHardwareIDs != null)
        {
          string[] pnpIDs = egatherAllHardwareIDs.PnPIDs;

          for (int i = 0; i < hardwareId.Length; i++)
          {
            var culture = new CultureInfo(US_CULTURE, false);
            string partIDFromXML = hardwareId[i].ToLower(culture).Trim();
            if (IsHardwareIdMatch(partIDFromXML, pnpIDs, ref fullPnpID))
            {
              matchedHardwareId = matchedHardwareId + fullPnpID + ",";
              break;
            }
            else
            {
              logger.Logger.Log(Level.DEBUG, "HardwareId Not Found: There were no PnPID available on the machine that matched with " + partIDFromXML + " query." );
              returnMsg = "It was not possible to get version and date from PnPID " + partIDFromXML + " because it was not found on the machine.";
            }
          }
        }

        // Same flow as EvalDriverVersionByHardwareIDByLevel. returnMsg only carries the last
        // failure reason into the final log line.
        if (!string.IsNullOrEmpty(fullPnpID))
        {
          EgatherParser egatherOneHardwIDTVSUOut = EgatherManager.EgatherOneHardwareId(fullPnpID);

          if (VersionUtilities.GetVersionAndDateByFullPnPID(fullPnpID, egatherOneHardwIDTVSUOut.DeviceInformationList, getVersion, getdate, ref isInboxDriver))
          {
            if (getVersion.Length > 0)
            {
              string parsedVersion = getVersion.ToString();
              string parsedDate = getdate.ToString();
              returnValue = this.CompareInfoByVersion(pattern, date, parsedVersion, parsedDate);
            }
          }
          else
          {
            logger.Logger.Log(Level.DEBUG, "It can't get version and date from PnPID " + fullPnpID);
            returnMsg = "It can't get version and date from PnPID " + fullPnpID;
          }
        }
      }
      else
      {
        for (int i = 0; i < hardwareId.Length; i++)
        {
          if (VersionUtilities.GetVersionAndDateByPnPID(hardwareId[i], getVersion, getdate, ref isInboxDriver))
          {
            string parsedVersion = getVersion.ToString();
            string parsedDate = getdate.ToString();
            returnValue = this.CompareInfoByVersion(pattern, date, parsedVersion, parsedDate);
            break;
          }
          else
          {
            logger.Logger.Log(Level.DEBUG, "HardwareId Not Found: There were no PnPID available on the machine that matched with " + hardwareId[i] + " query.");
            returnMsg = "It was not possible to get version and date from PnPID " + hardwareId[i] + " because it was not found on the machine.";
          }
        }
      }

      logger.Logger.Log(Level.DEBUG, "HardwareIds Values to Evaluate: " + string.Join(", ", hardwareId) + ", Validation xmlversion: " + pattern +
        ", getVersion: " + getVersion + ", Validation xmldate: " + date + ", getdate: " + getdate + ", Result: " + returnValue + " " + returnMsg);

      return returnValue;
    }

    /// <summary>
    /// Evaluates driver (by hardware id) by version generation.
    /// </summary>
    /// <param name="hardwareIds">The hardware id.</param>
    /// <param name="pattern">The pattern.</param>
    /// <param name="hexVersion">If hexVersion == true , the data should be converted from Hex on the evaluation
    /// </param>
    /// <returns>true if all versions match, otherwise false.</returns>
    public bool EvalFirmwareVersionByHardwareIDsByVersion(string[] hardwareIds, string pattern, bool hexVersion)
    {
      if (pattern == null)
      {
        throw new NullReferenceException();
      }

      bool returnValue = false;
      System.Text.StringBuilder getVersion = new System.Text.StringBuilder(256);

      for (int i = 0; i < hardwareIds.Length; i++)
      {
        // The first hardware ID with a firmware version decides the result; later IDs are not
        // tried even if that version does not match.
        if (VersionUtilities.GetFirmwareVersionByHardwareIDs(hardwareIds[i], getVersion))
        {
          string parsedVersion = getVersion.ToString();
          // Conversion happens only when the caller asks for it and the text is all hex digits.
          // Decimal-looking text such as "10" is then read as hex and becomes "16".
          parsedVersion = IsHexVersion(parsedVersion) && hexVersion ? HexVersionConverter(parsedVersion) : parsedVersion;
          returnValue = LevelVersionParser.parseVersion(pattern, parsedVersion);
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "Firmware HardwareIds Value to Evaluate: " + hardwareIds + ", Validation xmlversion: " + pattern +
        ", getVersion: " + getVersion + ", Result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Determines whether hex version.
    /// </summary>
    /// <param name="hexVersion">The hex version</param>
    /// <returns>True if hex version or false if not.</returns>
    public bool IsHexVersion(string hexVersion)
    {
      hexVersion = hexVersion.Replace("^", "");
      // After every '^' is removed, the whole string must be hex digits. "1A^FF" and "123"
      // qualify; "1.2.3" and "" do not. A null argument throws on Replace.
      return Regex.IsMatch(hexVersion, @"\A\b[0-9a-fA-F]+\b\Z");
    }

    /// <summary>
    /// Evaluates the firmware version of the embedded controller.
    /// </summary>
    /// <param name="versionPatterns">The version patterns.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    public bool EvalEmbeddedControllerVersionByVersion(string[] versionPatterns)
    {
      bool returnValue = false;
      for (int i = 0; i < versionPatterns.Length; i++)
      {
        returnValue = this.EvalEmbeddedControllerVersionByVersion(versionPatterns[i]);
        if (returnValue)
        {
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "Patterns received: " + ArrayToString(versionPatterns) + "Result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Evaluates the firmware version of the embedded controller.
    /// </summary>
    /// <param name="levelPatterns">The level patterns.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    public bool EvalEmbeddedControllerVersionByLevel(string[] levelPatterns)
    {
      bool returnValue = false;
      for (int i = 0; i < levelPatterns.Length; i++)
      {
        returnValue = this.EvalEmbeddedControllerVersionByLevel(levelPatterns[i]);
        if (returnValue)
        {
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "Patterns received: " + ArrayToString(levelPatterns) + "Result: " + returnValue);
      return returnValue;
    }

    /// <summary>
    /// Evaluates the firmware version of the embedded controller by version.
    /// </summary>
    /// <param name="versionPattern">The version pattern.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    private bool EvalEmbeddedControllerVersionByVersion(string versionPattern)
    {
      string embeddedController = this.parser.EmbededControllerVersion;
      bool result = LevelVersionParser.parseVersion(versionPattern, embeddedController);

      logger.Logger.Log(Level.DEBUG, "versionPattern: " + versionPattern + " embeddedController: " + embeddedController + " result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the firmware version of the embedded controller.
    /// </summary>
    /// <param name="levelPattern">The level pattern.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    private bool EvalEmbeddedControllerVersionByLevel(string levelPattern)
    {
      string embeddedController = this.parser.EmbededControllerVersion;
      bool result = LevelVersionParser.parseLevel(levelPattern, embeddedController);

      logger.Logger.Log(Level.DEBUG, "levelPattern: " + levelPattern + " embeddedController: " + embeddedController + " result: " + result);
      return result;
    }

    /// <summary>
    /// Evaluates against Win10 Build Number by the version method.
    /// </summary>
    /// <param name="versionPatterns">The version patterns.</param>
    /// <returns>TRUE if there is match, otherwise FALSE.</returns>
    public bool EvalWindowsBuildVersionByVersion(string[] versionPatterns)
    {
      bool returnValue = false;
      for (int i = 0; i < versionPatterns.Length; i++)
      {
        returnValue = this.EvalWindowsBuildVersionByVersion(versionPatterns[i]);
        if (returnValue)
        {
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "Patterns received: " + ArrayToString(versionPatterns) + "Result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Evaluates against Win10 Build Number by the level method.
    /// </summary>
    /// <param name="levelPatterns">The level patterns.</param>
    /// <returns>TRUE if there is match, otherwise FALSE.</returns>
    public bool EvalWindowsBuildVersionByLevel(string[] levelPatterns)
    {
      bool returnValue = false;
      for (int i = 0; i < levelPatterns.Length; i++)
      {
        returnValue = this.EvalWindowsBuildVersionByLevel(levelPatterns[i]);
        if (returnValue)
        {
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "Patterns received: " + ArrayToString(levelPatterns) + "Result: " + returnValue);
      return returnValue;
    }

    /// <summary>
    /// Evaluates the Win10 build number by version
    /// </summary>
    /// <param name="versionPattern">The version pattern.</param>
    /// <returns>TRUE if there is match, otherwise FALSE.</returns>
    private bool EvalWindowsBuildVersionByVersion(string versionPattern)
    {
      // The build number is read from the registry again for every pattern.
      var win10Build = this.GetCurrentWindowBuildVersion();
      bool result = LevelVersionParser.parseVersion(versionPattern, win10Build);

      logger.Logger.Log(Level.DEBUG, "versionPattern: " + versionPattern + " Win10Build: " + win10Build + " result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the Win10 build number by level.
    /// </summary>
    /// <param name="levelPattern">The level pattern.</param>
    /// <returns>TRUE if there is match, otherwise FALSE.</returns>
    private bool EvalWindowsBuildVersionByLevel(string levelPattern)
    {
      var win10Build = this.GetCurrentWindowBuildVersion();
      bool result = LevelVersionParser.parseLevel(levelPattern, win10Build);

      logger.Logger.Log(Level.DEBUG, "levelPattern: " + levelPattern + " Win10Build: " + win10Build + " result: " + result);
      return result;
    }

    /// <summary>
    /// Obtains the Win10 build version from the windows registry value
    /// HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\CurrentBuildNumber.
    /// </summary>
    /// <returns>The windows build number, or an empty string if it is not available.</returns>
    /// <example>CurrentBuildNumber: 14393.</example>
    private string GetCurrentWindowBuildVersion()
    {
      var win10Build = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber");

      // Null becomes an empty string so the pattern parsers never receive null.
      if (win10Build == null)
      {
        return "";
      }

      return win10Build;
    }

    /// <summary>
    /// Evaluates the HDD by version.
    /// </summary>
    /// <param name="model">The model.</param>
    /// <param name="versionPattern">The version pattern.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    public bool EvalHDDByVersion(string model, string versionPattern)
    {
      if (this.parser.DiskModelFirmware.Count == 0)
      {
        return false;
      }

      string[] hddFirmware = new string[this.parser.DiskModelFirmware.Count];
      string[] hddModel = new string[this.parser.DiskModelFirmware.Count];
      // Keys and Values are copied in separate calls. Index i pairs a model with its firmware only
      // because both enumerate in the same order. Model comparison is exact and case-sensitive.
      this.parser.DiskModelFirmware.Keys.CopyTo(hddModel, 0);
      this.parser.DiskModelFirmware.Values.CopyTo(hddFirmware, 0);
      if ((hddFirmware.Length == 0) || (hddModel.Length == 0))
      {
        return false;
      }

      bool res = false;
      for (int i = 0; i < hddFirmware.Length; i++)
      {
        if ((model == hddModel[i]) && (LevelVersionParser.parseVersion(versionPattern, hddFirmware[i])))
        {
          res = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "model: " + model + " versionPattern: " + versionPattern + " hddModel: "
                                + ArrayToString(hddModel) + " hddFirmware: " + ArrayToString(hddFirmware) + " result: " + res);

      return res;
    }

    /// <summary>
    /// Evaluates the HDD by level.
    /// </summary>
    /// <param name="model">The model.</param>
    /// <param name="levelPattern">The level pattern.</param>
    /// <returns>True if there is match, otherwise false.</returns>
    public bool EvalHDDByLevel(string model, string levelPattern)
    {
      if (this.parser.DiskModelFirmware.Count == 0)
      {
        return false;
      }

      string[] hddFirmware = new string[this.parser.DiskModelFirmware.Count];
      string[] hddModel = new string[this.parser.DiskModelFirmware.Count];
      this.parser.DiskModelFirmware.Keys.CopyTo(hddModel, 0);
      this.parser.DiskModelFirmware.Values.CopyTo(hddFirmware, 0);
      if ((hddFirmware.Length == 0) || (hddModel.Length == 0))
      {
        return false;
      }

      bool res = false;
      for (int i = 0; i < hddFirmware.Length; i++)
      {
        if ((model == hddModel[i]) && (LevelVersionParser.parseLevel(levelPattern, hddFirmware[i])))
        {
          res = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "model: " + model + " levelPattern: " + levelPattern + " hddModel: "
                                + ArrayToString(hddModel) + " hddFirmware: " + ArrayToString(hddFirmware) + " result: " + res);

      return res;
    }

    /// <summary>
    /// Evaluates the operating system.
    /// </summary>
    /// <param name="oSs">All the possible operating systems allowed.</param>
    /// <returns>True if the operating system is correct, otherwise false.</returns>
    public bool EvalOs(string[] oSs)
    {
      string OS = this.parser.OS;
      bool result = false;
      string os;

      for (int i = 0; i < oSs.Length; i++)
      {
        os = oSs[i];

        // old behavior example x64.* mathes x64.0 to x64.9
        if (os.EndsWith(".*") && os.Length > 2 && os != "*.*")
        {
          os = os.Substring(0, os.Length - 2) + "*";
        }

        if (LevelVersionParser.parseLevel(os, OS))
        {
          result = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, " oSs: " + ArrayToString(oSs) + " os: " + OS + " result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the OS language
    /// </summary>
    /// <param name="osLangs">The OS langs</param>
    /// <returns>True if found the same system language advised, otherwise false</returns>
    public bool EvalOsLangs(string[] osLangs) 
    {
      string osLang = Tvsu.Environment.EnvironmentManager.Instance.NLSOSLang;

      // A missing language becomes the literal "null", so parseOsLang never receives null.
      if (osLang == null)
      {
        osLang = "null";
      }

      bool result = false;

      for (int i = 0; i < osLangs.Length; i++)
      {
        if (LevelVersionParser.parseOsLang(osLangs[i], osLang))
        {
          result = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "osLangs: " + ArrayToString(osLangs) + " osLang: " + osLang + " result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the OS native language
    /// </summary>
    /// <param name="osLangs">The OS native langs</param>
    /// <returns>True if found the same system language advised, otherwise false</returns>
    public bool EvalOsNLangs(string[] osLangs)
    {
      string osNLang = EnvironmentManager.Instance.NLSOSNLang?.Trim();

      // Same substitution as EvalOsLangs. Here a pattern "null", in any case, matches a machine
      // without a native language.
      if (osNLang == null)
      {
        osNLang = "null";
      }

      bool result = false;

      for (int i = 0; i < osLangs.Length; i++)
      {
        // Case-insensitive, culture-sensitive comparison after trimming; a null pattern entry
        // throws.
        if (string.Compare(osLangs[i].Trim(), osNLang, true) == 0)
        {
          result = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "osLangs: " + ArrayToString(osLangs) + " osNLang: " + osNLang + " result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates a set of PnP IDs with the PnP IDs of the machine.
    /// </summary>
    /// <param name="pnpIDs">The PnP IDs array.</param>
    /// <returns>True if match, otherwise false.</returns>
    public bool EvalPnPID(string[] pnpIDs)
    {
      bool returnValue = false;
      for (int i = 0; i < pnpIDs.Length; i++)
      {
        if (this.EvalPnPID(pnpIDs[i]))
        {
          returnValue = true;
          break;
        }
      }
      logger.Logger.Log(Level.DEBUG, " result: " + returnValue);

      return returnValue;
    }

    /// <summary>
    /// Evaluates a PnP id against a machine.
    /// </summary>
    /// <param name="pnpID">The PnP ID.</param>
    /// <returns>True if the PnP ID coincide with a PnP ID on the machine, otherwise false.</returns>
    private bool EvalPnPID(string pnpID)
    {
      bool multiplePnpID = false;
      Regex multiplePnpIDRegex = null;

      // Same matching rules as IsHardwareIdMatch, but against the PnP IDs held by the parser.
      if (pnpID.Contains(","))
      {
        multiplePnpID = true;
        string multiplePnpIDRegExString = string.Empty;

        foreach (string pnp in pnpID.Split(','))
        {
          if (pnp != string.Empty)
          {
            multiplePnpIDRegExString += @"(?=.*?" + Regex.Escape(pnp.ToLower()) + @")";
          }
        }

        multiplePnpIDRegex = new Regex(multiplePnpIDRegExString);
      }

      var culture = new CultureInfo(US_CULTURE, false);
      string[] pnpIDs = this.parser.PnPIDs;
      string partIDFromXML = pnpID.ToLower(culture).Trim();
      bool result = false;
      for (int i = 0; i < pnpIDs.Length; i++)
      {
        if (multiplePnpID)
        {
          if (!multiplePnpIDRegex.IsMatch(pnpIDs[i].ToLower(culture).Trim()))
          {
            continue;
          }

          result = true;

          logger.Logger.Log(Level.DEBUG, "pnpID: " + pnpID + " match " + pnpIDs[i]);

          break;
        }

        if (pnpIDs[i].ToLower(culture).Trim().Contains(partIDFromXML))
        {
          result = true;

          logger.Logger.Log(Level.DEBUG, "pnpID: " + pnpID + " match " + pnpIDs[i]);

          break;
        }
      } 

      logger.Logger.Log(Level.DEBUG, "Result for " + pnpID + " = " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the supported systems.
    /// </summary>
    /// <param name="systems">The list of supported systems.</param>
    /// <returns>True if all of the supported systems match, otherwise false.</returns>
    public bool EvalSupportedSystems(string[] systems)
    {
      string mtm = EnvironmentManager.Instance.MTM;
      bool result = false;

      for (int i = 0; i < systems.Length; i++)
      {
        if (LevelVersionParser.parseSypportedSystems(systems[i], mtm))
        {
          result = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "systems: " + ArrayToString(systems) + " system: " + mtm + " result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the system vendor.
    /// </summary>
    /// <param name="vendors">The system vendor.</param>
    /// <returns>True if the system vendor match, otherwise false.</returns>
    public bool EvalSystemVendor(string[] vendors)
    {
      string vendor = this.parser.SystemVendor;

      // If we do not have a system vendor, we do not want to proceed with any driver detection.
      if (vendor == null)
      {
        return false;
      }

      bool result = false;

      for (int i = 0; i < vendors.Length; i++)
      {
        if (LevelVersionParser.parseLevel(vendors[i], vendor))
        {
          result = true;
          break;
        }
      }

      logger.Logger.Log(Level.DEBUG, "vendors: " + ArrayToString(vendors) + " vendor: " + vendor + " result: " + result);

      return result;
    }

    /// <summary>
    /// Evaluates the central processing unit.
    /// </summary>
    /// <param name="cpus">The D6XXXXX form factors of the machine.</param>
    /// <returns>True if the central processing unit match, otherwise false.</returns>
    public bool EvalCPU(string[] cpus)
    {
      string cpu = this.parser.CPU;

      // If we do not have a system cpu, we do not want to proceed with any driver detection.
      if (cpu == null)
      {
        return false;
      }

      bool result = false;

      for (int i = 0; i < cpus.Length; i++)
      {
        if (StringUtilities.Compare(cpu.Trim(), cpus[i].Trim(), true))
        {
          result = true;
          break;
        }
      }

      // do not write the log because it is executed very often
      return result;
    }
  }
}
