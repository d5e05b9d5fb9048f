using System;
using System.Collections.Specialized;

using Tvsu.Util.Log;
using Telrevex.Util.Log;
using Telrevex.XmlPackageProcessor;

namespace Tvsu.Gur
{
	/// <summary>
	/// Dispatches a detection rule by its element name. Each rule goes to the injected egather
	/// methods, the registry methods or the static NoEgatherDetectionMethods.
	/// </summary>
	public class DetectionMethodEvaluator
	{
		public DetectionMethodEvaluator(IEgatherDetectionMethods detectionMethods) 
		{
			egatherDetectionMethods = detectionMethods;
			registryDetectionMethods = new RegistryDetectionMethods();
		}

		#region fields
		
		
		private static TvsuLogger logger = TvsuLogger.Instance;

		private IEgatherDetectionMethods egatherDetectionMethods;
		
		private RegistryDetectionMethods registryDetectionMethods;

		public const string ADD_REMOVE_PROGRAMS = "_AddRemovePrograms";

		public const string BIOS = "_Bios";

		public const string BIOS_DATE = "_BiosDate";

		public const string COREQ = "_Coreq";

		public const string DRIVER = "_Driver";

		public const string EMBEDDED_CONTROLLER_VERSION = "_EmbeddedControllerVersion";

		public const string EXTERNAL_DETECTION = "_ExternalDetection";

		public const string FILE_VERSION = "_FileVersion";
		
		public const string FILE_DATE = "_FileDate";

        public const string FILE_EXISTS = "_FileExists";

		public const string FREE_SPACE = "_FreeSpace";

		public const string HDD = "_HDD";

		public const string MEM_DETECT = "_MemDetect";

		public const string OS = "_OS";

		public const string OS_LANG = "_OSLang";
        
		public const string OS_NLANG = "_OSNLang";

		public const string PNP_ID = "_PnPID";

		public const string REGISTRY_KEY = "_RegistryKey";

		public const string REGISTRY_KEY_VALUE = "_RegistryKeyValue";

		public const string SUPPORTED_SYSTEMS = "_SupportedSystems";

		public const string SYSTEM_VENDOR = "_SystemVendor";

		public const string CPU = "_CPUAddressWidth";

		public const string IOCtl = "_Ioctl";

		public const string OpticalDrive = "_OpticalDriveDetection";

		public const string WINDOWS_BUILD_VERSION = "_WindowsBuildVersion";

		public const string FIRMWARE = "_Firmware";

		#endregion

		/// <summary>
		/// Evaluate a required or a match codition, which is a detection method.
		/// </summary>
		/// <param name="detectionMethod">The rule that tells which detection method to use.</param>
		/// <param name="isForSeverityOverride">
		/// If this rule is performed for severity override and is an inbox driver it is evaluated as false
		/// </param>
		/// <param name="isInboxDriver">
		/// If the rule is of Type _Driver, then after evaluation this will tell us if the 
		/// driver evaluated to true is an inbox software driver (Shipped with OS)
		/// </param>
		/// <param name="logFailInfo">Passes directly to Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo. See notes there.</param>
		/// <returns>True is detection method evaluates to true; false otherwise.</returns>
		public bool EvalDetectionMethod(IRule detectionMethod, bool isForSeverityOverride, ref bool isInboxDriver, ref string matchedHardwareId, bool logFailInfo = false)
		{
			// Recorded before the switch, so it is set even when the element is unknown or an
			// evaluator throws.
			Tvsu.Environment.EnvironmentManager.Instance.CurrentDetectMethod = detectionMethod.ElementName;
			string elementName = detectionMethod.ElementName;
			switch (elementName)
			{
				case ADD_REMOVE_PROGRAMS:
					bool addRemoveProgramsResult = this.EvalAddRemovePrograms(detectionMethod);
					// Only a false result is logged. An exception from an evaluator passes through
					// without any fail info.
					if (logFailInfo && (! addRemoveProgramsResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed software condition check", null);
					}
					return addRemoveProgramsResult;
		
				case BIOS:
					bool biosResult = this.EvalBios(detectionMethod);
					if (logFailInfo && (! biosResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed BIOS condition check", null);
					 }
					return biosResult;

				case BIOS_DATE:
					bool biosDateResult = this.EvalBiosDate(detectionMethod);
					if (logFailInfo && (! biosDateResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed BIOS date condition check", null);
					}
					return biosDateResult;

				case COREQ:
					bool coreqResult = this.EvalCoreq(detectionMethod);
					if (logFailInfo && (! coreqResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed coreq condition check", null);
					}
					return coreqResult;

				case DRIVER:
					bool driverResult = false;
					// The first attempt runs with WOW64 file system redirection disabled. Only a
					// false result leads to a second attempt with redirection enabled again.
					// isInboxDriver and matchedHardwareId may then hold values from either
					// attempt.
					Wow64.DisableRedirection();
					driverResult	= this.EvalDriver(detectionMethod, isForSeverityOverride, ref isInboxDriver, ref matchedHardwareId);
					Wow64.EnableRedirection();
					if (!driverResult)
					{
						driverResult = this.EvalDriver(detectionMethod, isForSeverityOverride, ref isInboxDriver, ref matchedHardwareId);
					}

					if (logFailInfo && (! driverResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed driver condition check", null);
					}
					return driverResult;

				case EMBEDDED_CONTROLLER_VERSION:
					bool embeddedControllerVersionResult = this.EvalEmbeddedControllerVersion(detectionMethod);
					if (logFailInfo && (! embeddedControllerVersionResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed embedded controller version condition check", null);
					}
					return embeddedControllerVersionResult;

				case EXTERNAL_DETECTION:
					bool externalDetectionResult = false;
					// Same two-pass pattern as _Driver: first without redirection, then with it
					// only if the first pass returned false.
					Wow64.DisableRedirection();
					externalDetectionResult = this.EvalExternalDetection(detectionMethod);
					Wow64.EnableRedirection();
					if (!externalDetectionResult)
					{
						externalDetectionResult = this.EvalExternalDetection(detectionMethod);
					}
					
					if (logFailInfo && (! externalDetectionResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"External detection file return false", null);
					}
					return externalDetectionResult;

				case FILE_DATE:
					bool fileDateResult = false;
					// Same two-pass pattern: first without redirection, then with it on a false
					// result.
					Wow64.DisableRedirection();
					fileDateResult = this.EvalFileDate(detectionMethod);
					Wow64.EnableRedirection();
					if (!fileDateResult)
					{
						fileDateResult = this.EvalFileDate(detectionMethod);
					}

					if (logFailInfo && (! fileDateResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed file date condition check", null);
					}
					return fileDateResult;

				case FILE_VERSION:
					bool fileVersionResult = false;
					// Same two-pass pattern: first without redirection, then with it on a false
					// result.
					Wow64.DisableRedirection();
					fileVersionResult = this.EvalFileVersion(detectionMethod);
					Wow64.EnableRedirection();
					if (!fileVersionResult)
					{
						fileVersionResult = this.EvalFileVersion(detectionMethod);
					}

					if (logFailInfo && (! fileVersionResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed file version condition check", null);
					}
					return fileVersionResult;

				case FILE_EXISTS:
					bool fileExistResult = false;
					// Same two-pass pattern: first without redirection, then with it on a false
					// result.
					Wow64.DisableRedirection();
					fileExistResult = this.EvalFileExists(detectionMethod);
					Wow64.EnableRedirection();
					if (!fileExistResult)
					{
						fileExistResult = this.EvalFileExists(detectionMethod);
					}
					if (logFailInfo && (! fileExistResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed file existence condition check", null);
					}
					return fileExistResult;

				case FREE_SPACE:
					bool freeSpaceResult = this.EvalFreeSpace(detectionMethod);
					if (logFailInfo && (! freeSpaceResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed free space condition check", null);
					}
					return freeSpaceResult;

				case HDD:
					bool HDDResult = this.EvalHDD(detectionMethod);
					if (logFailInfo && (! HDDResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed HDD condition check", null);
					}
					return HDDResult;

				case MEM_DETECT:
					bool memDetectResult = this.EvalMemDetect(detectionMethod);
					if (logFailInfo && (! memDetectResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed memory condition check", null);
					}
					return memDetectResult;

				case OS:
					bool OSResult = this.EvalOS(detectionMethod);
					if (logFailInfo && (! OSResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed OS condition check", null);
					}
					return OSResult;

                case OS_LANG:
					bool OSLangResult = this.EvalOsLang(detectionMethod);
					if (logFailInfo && (! OSLangResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed _OSLang condition check", null);
					}
					return OSLangResult; 

				case OS_NLANG:
					bool OSNLangResult = this.EvalOsNLang(detectionMethod);
					if (logFailInfo && (! OSNLangResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed _OSNLang condition check", null);
					}
					return OSNLangResult;

				case PNP_ID:
					bool pnpIDResult = this.EvalPnpID(detectionMethod);
					if (logFailInfo && (! pnpIDResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed PNP id condition check", null);
					}
					return pnpIDResult;

				case REGISTRY_KEY:
					bool registryKeyResult = this.EvalRegistryKey(detectionMethod);
					if (logFailInfo && (! registryKeyResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed registry key condition check", null);
					}
					return registryKeyResult;

				case REGISTRY_KEY_VALUE:
					bool registryKeyValueResult = this.EvalRegistryKeyValue(detectionMethod);
					if (logFailInfo && (! registryKeyValueResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed registry keyvalue condition check", null);
					}
					return registryKeyValueResult;

				case SUPPORTED_SYSTEMS:
					bool supportedSystemResult = this.EvalSupportedSystems(detectionMethod);
					if (logFailInfo && (! supportedSystemResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed suported system condition check", null);
					}
					return supportedSystemResult;

				case SYSTEM_VENDOR:
					bool systemVendorResult = this.EvalSystemVendor(detectionMethod);
					if (logFailInfo && (! systemVendorResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed system vendor condition check", null);
					}
					return systemVendorResult;

				case CPU:
					bool CPUResult = this.EvalCPU(detectionMethod);
					if (logFailInfo && (! CPUResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed CPU condition check", null);
					}
					return CPUResult;

				case IOCtl:
					bool IOCtlResult = this.EvalIOCtl(detectionMethod);
					if (logFailInfo && (! IOCtlResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed IO Ctrl condition check", null);
					}
					return IOCtlResult;

				case OpticalDrive:
					bool OpticalDriveResult = this.EvalOpticalDrive(detectionMethod);
					if (logFailInfo && (! OpticalDriveResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed optical driver condition check", null);
					}
					return OpticalDriveResult;

				case WINDOWS_BUILD_VERSION:
					var windowBuildResult = EvalWindowsBuildVersion(detectionMethod);
					if (logFailInfo && (!windowBuildResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed windows build version condition check", null);
					}
					return windowBuildResult;

				case FIRMWARE:
					var firmwareResult = this.EvalFirmware(detectionMethod);
					if (logFailInfo && (!firmwareResult))
					{
						Tvsu.Util.KeyProcessLogger.Instance.LogFailInfo(@"Failed firmware condition check", null);
					}
					return firmwareResult;

				// An unknown element name throws instead of evaluating to false, so every new
				// constant needs its own case here.
				default:
					throw new ArgumentException(detectionMethod.ElementName + " is not a valid element.");
			}
		}

		#region EvalMethods(Private)

		/// <summary>
		/// Evaluate a _Firmware for GUR
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate firmware detection method, which is a detection method.
		/// </summary>
		/// <param name="firmware">The rule that tells which detection method to use.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalFirmware(IRule firmware)
		{
			_FirmwareElement detection = (_FirmwareElement)firmware;
			string version = null;
			// With HexToDecimal set, a version that IsHexVersion rejects makes the rule false
			// before any hardware is queried.
			if (detection.HexToDecimal)
			{
				if (egatherDetectionMethods.IsHexVersion(detection.Version))
				{
					version = egatherDetectionMethods.HexVersionConverter(detection.Version);
				}
				else
				{
					return false;
				}
			}

			// The converted version is used only when HexToDecimal is set. Otherwise the version
			// is passed through as written.
			var firmwareVersion =  detection.HexToDecimal ? version : detection.Version;
			string[] hardwareIds = detection.HardwareIDs;
			// A rule with no hardware IDs never matches.
			if (hardwareIds == null || hardwareIds.Length == 0)
			{
				return false;
			}
			else
			{
				return egatherDetectionMethods.EvalFirmwareVersionByHardwareIDsByVersion(hardwareIds, firmwareVersion, detection.HexToDecimal);
			}
		}

		/// <summary>
		/// evaluates a windows buil version detection rule
		/// </summary>
		/// <param name="windowsBuild"></param>
		/// <returns></returns>
		private bool EvalWindowsBuildVersion(IRule windowsBuild)
		{
			_WindowsBuildVersionElement rule = (_WindowsBuildVersionElement)windowsBuild;
			var level = rule.Level;
			var version = rule.Version;
			// A non-empty Level takes precedence, and Version is used only when Level is null or
			// empty.
			if (level!=null && level.Length>0)
			{
				return egatherDetectionMethods.EvalWindowsBuildVersionByLevel(level);
			}
			else
			{
				return egatherDetectionMethods.EvalWindowsBuildVersionByVersion(version);
			}
		}

		/// <summary>
		/// Evaluate a _AddRemovePrograms detection method, which is the test to determine if an item addremove.
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate add remove programs detection method, which is a detection method.
		/// </summary>
		/// <param name="addRemove">The add remove program detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalAddRemovePrograms(IRule addRemove)
		{
			string[] ids = ((_AddRemoveProgramsElement) addRemove).Id;

			return egatherDetectionMethods.EvalAddRemovePrograms(ids);
		}

		/// <summary>
		/// Evaluate a _Bios detection method, which is the test to determine if a machine BIOS
		/// is at a specific level.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="bios">The bios detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalBios(IRule bios)
		{
			string[] levels = ((_BiosElement) bios).Level;

			return egatherDetectionMethods.EvalBiosByLevel(levels);
		}

		/// <summary>
		/// Evaluate a _BiosDate detection method, which is the test to determine if an bios
		/// is at a specific date.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="bios">The bios date detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalBiosDate(IRule bios)
		{
			System.DateTime[] dates = ((_BiosDateElement) bios).Date;		
			
			StringCollection biosDateCollection = new StringCollection();
			foreach(System.DateTime date in dates)
			{
				// Month and day are zero-padded to fixed width yyyy-MM-dd, so month 3 and day 7
				// become "-03-07".
				string convertedDate = date.Year.ToString() + "-" 
					+ (date.Month < 10 ? "0" : "") + date.Month.ToString() + "-"
					+ (date.Day < 10 ? "0" : "") + date.Day.ToString();
				biosDateCollection.Add(convertedDate);
			}
			string[] biosDates = new string[biosDateCollection.Count];
			biosDateCollection.CopyTo(biosDates, 0);

			return egatherDetectionMethods.EvalBiosDate(biosDates);
		}

		/// <summary>
		/// Evaluate a _Coreq detection method, which determines if a co-requisite is installed.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="coreq">The coreq detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalCoreq(IRule coreq)
		{
			// The as-cast yields null for a mismatched rule type, which then fails on the Level
			// access.
			_CoreqElement xmlElement = coreq as _CoreqElement;
			// Level takes precedence whenever it is non-null. Version is used only without a
			// Level.
			if (null!=xmlElement.Level) 
			{
				return NoEgatherDetectionMethods.evalCoreqByLevel(xmlElement.Name, xmlElement.Level);
			}
			else 
			{
                                return NoEgatherDetectionMethods.evalCoreqByVersion(xmlElement.Name, xmlElement.Version);
			}
		}

	        /// <summary>
		/// Evaluate a _Driver detection method, which is the test to determine if a device driver
		/// is at a specific level.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="driver">The driver detection method.</param>
		/// <param name="isForSeverityOverride">
		/// If this rule is performed for severity override and is an inbox driver it is evaluated as false
		/// </param>
		/// <param name="isInboxDriver">This will tell us if the driver evaluated to true is an inbox software driver(Shipped with OS)</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalDriver(IRule driver, bool isForSeverityOverride, ref bool isInboxDriver, ref string matchedHardwareId)
		{
			bool b = false;
			_DriverElement xmlRule = driver as _DriverElement;
			string date = null;

			// Without a date the driver methods receive null. With one, only the date part is
			// passed, in invariant culture so the result does not depend on regional settings.
			if (xmlRule.HasDate)
			{
				System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
				
				//ignore the time part
				date = xmlRule.Date.ToString(@"yyyy-MM-dd", invariantCulture);
			}

			string serviceName = xmlRule.ServiceName;
			string file = xmlRule.File;
			string[] hardwareID = xmlRule.HardwareID;
			string level = xmlRule.Level;
			string version = xmlRule.Version;
			//Code check for HardwareID
			if (hardwareID != null && hardwareID.Length > 0)
			{
				if (level != null)
				{
					// Level takes precedence over Version in each branch below.
					b = egatherDetectionMethods.EvalDriverVersionByHardwareIDByLevel(hardwareID, level, date, ref isInboxDriver, ref matchedHardwareId);
				}
				else
				{
					b = egatherDetectionMethods.EvalDriverVersionByHardwareIDByVersion(hardwareID, version, date, ref isInboxDriver, ref matchedHardwareId);
				}
				// A severity-override evaluation that matched an inbox driver counts as false
				// whatever b holds. This applies only to the hardware-ID branch.
				if (isForSeverityOverride & isInboxDriver)
					return false;
			}
			else if (serviceName != null)
			{
				if (level != null)
				{
					b = egatherDetectionMethods.EvalDriverByServiceNameByLevel(serviceName, level, date);
				}
				else
				{
					b = egatherDetectionMethods.EvalDriverByServiceNameByVersion(serviceName, version, date);
				}
			}
			else
			{
				if (level != null)
				{
					b = egatherDetectionMethods.EvalDriverByFileByLevel(file, level, date);
				}
				else
				{
					b = egatherDetectionMethods.EvalDriverByFileByVersion(file, version, date);
				}
			}
			return b;
		}

		/// <summary>
		/// Evaluate a _EmbeddedControllerVersion detection method.
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate embedded controller version detection method, which is a detection method.
		/// </summary>
		/// <param name="embedded">The embedded controller version detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalEmbeddedControllerVersion(IRule embedded)
		{
			_EmbeddedControllerVersionElement detection = (_EmbeddedControllerVersionElement)embedded;

			string[] levels = detection.Level;
			string[] versions = detection.Version;

			// A non-empty Level array takes precedence over Version.
			if (levels!=null && levels.Length>0)
				return egatherDetectionMethods.EvalEmbeddedControllerVersionByLevel(levels);
			else 
				return egatherDetectionMethods.EvalEmbeddedControllerVersionByVersion(versions);
		}

		/// <summary>
		/// Evaluate an _ExternalDetection detection method, which is an XSLT script to determine if 
		/// the local machine meets a certain criterion.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="external">The external detection element.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalExternalDetection(IRule external)
		{
			_ExternalDetectionElement detection = (_ExternalDetectionElement)external;

			string scriptID=detection.Value;
			string scriptCode=detection.RC;

			return NoEgatherDetectionMethods.evalExternalDetection(detection.Value, scriptCode);
		}

		/// <summary>
		/// Evaluate a _FileDate detection method, which is the test to determine if a file has a
		/// certain date (or later).
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="fileDate">The file date detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalFileDate(IRule fileDate)
		{
			_FileDateElement detection = (_FileDateElement)fileDate;
			string file = detection.File;
			String op = detection.OperatorDT;
			System.DateTime[] dates = detection.Date;
			short[] times = detection.TimeZone;
			
			
			String[] tempDate = new String[dates.Length];
			Int32[] tempTimeZone = new Int32[times.Length];

			for (int i=0; i < dates.Length; i++)
			{
				// No zero padding here, so month 3 and day 7 give "-3-7". Each time zone is read
				// at the same index as its date, so TimeZone must have at least as many entries as
				// Date or this loop throws.
				tempDate[i] = dates[i].Year.ToString() + "-" + dates[i].Month.ToString() + "-" + dates[i].Day.ToString();
				tempTimeZone[i] = System.Convert.ToInt32(times[i]);
			}
			// An absent operator defaults to EQ.
			if(op == null) 
			{
                op = ("EQ");			
			}
			return NoEgatherDetectionMethods.evalFileDate(file, op, tempDate, tempTimeZone);
		}
		
		/// <summary>
		/// Evaluate a FileVersion detection method, which is the test to determine if a file is at a 
		/// certain level.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="fileVersion">The FileVersion detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalFileVersion(IRule fileVersion)
		{ 
			_FileVersionElement detection = (_FileVersionElement)fileVersion;
			// Level takes precedence whenever it is non-null.
			if (detection.Level != null)
			{
				return NoEgatherDetectionMethods.evalFileVersionByLevel(detection.File, detection.Level);
			}
			else
			{
				return NoEgatherDetectionMethods.evalFileVersionByVersion(detection.File, detection.Version);
			}
		}
		

		/// <summary>
		/// Evaluate a _FileExists detection method, which is the test to determine if a file exists 
		/// on the local machine.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="fileExist">The FileExists detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalFileExists(IRule fileExist)
		{ 
			_FileExistsElement detection = (_FileExistsElement)fileExist;

			// The single file is wrapped in an array because the evaluator takes a list of files.
			return NoEgatherDetectionMethods.evalFileExists(new string[]{detection.File});
		}
		
		/// <summary>
		/// Evaluate a _FreeSpace detection method.
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate free space detection method, which is a detection method.
		/// </summary>
		/// <param name="freeSpace">The free space detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalFreeSpace(IRule freeSpace)
		{
			_FreeSpaceElement detection = (_FreeSpaceElement)freeSpace;

			string op = detection.OperatorFS;
			string space = detection.DiskSpace;
			
			return NoEgatherDetectionMethods.evalFreeSpace(op, space);
		}

		/// <summary>
		/// Evaluate a _HDD detection method.
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate hdd detection method, which is a detection method.
		/// </summary>
		/// <param name="HDD">The hdd detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalHDD(IRule HDD)
		{
			_HDDElement detection = (_HDDElement)HDD;

			if (detection.Level != null)
			{
				return egatherDetectionMethods.EvalHDDByLevel(detection.Model, detection.Level);
			}
			else
			{
				return egatherDetectionMethods.EvalHDDByVersion(detection.Model, detection.Version);
			}
		}

		/// <summary>
		/// Evaluate a _MemDetect detection method, which is the test to determine if the machine has 
		/// a certain amount of memory.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="memDetect">The MemDetect detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalMemDetect(IRule memDetect)
		{
			_MemDetectElement detection = (_MemDetectElement)memDetect;

			//<!ATTLIST _MemDetect
			//Operator  (EQ | NEQ | GT | LT | GTE | LTE | MASK ) #REQUIRED
			string operatorMD = detection.OperatorMD;

			//Memory CDATA #IMPLIED				-- 128 , 128 , 32768, etc -- (Detect total physical memory)
			string memory = detection.Memory;			
			
			return NoEgatherDetectionMethods.evalMemDetect(operatorMD, memory);
		}

		/// <summary>
		/// Evaluate a _OS detection method, which is the test to determine if the 
		/// machine OS is at a specific level.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="OS">The OS detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalOS(IRule OS)
		{ 
			_OSElement detection = (_OSElement)OS;
			return egatherDetectionMethods.EvalOs(detection.OsNames);
		}

		/// <summary>
		/// Evaluate a _OSNLang detection method.  
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate os language detection method, which is a detection method.
		/// </summary>
		/// <param name="osNLang">The OSNLang detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalOsNLang(IRule osNLang)
		{
			_OSNLangElement detection = (_OSNLangElement)osNLang;
			return egatherDetectionMethods.EvalOsNLangs(detection.Langs);
		}

		/// <summary>
		/// Evaluate a _OSLang detection method, which is the test to 
		/// determine if the machine OS language is one of the languages listed.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="osLang">The OSLang detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalOsLang(IRule osLang)
		{ 
			Language[] languages = ((_OSLangElement)osLang).Langs;
			string[] languageStrings = new String[languages.Length];
			for (int i=0; i < languages.Length; i++)
			{
				// Each Language is passed by its enum member name.
				languageStrings[i] = ((Language)languages[i]).ToString();
			}
			return egatherDetectionMethods.EvalOsLangs(languageStrings);
		}

		/// <summary>
		/// Evaluate a _PnPID detection method, which is the test to determine if the 
		/// machine has those pnp id for some device
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="pnpId">The pnp-id detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalPnpID(IRule pnpId)
		{ 
			_PnPIDElement detection = (_PnPIDElement)pnpId;
			// The single PnP ID is wrapped in a one-element array for the egather call.
			string[] pnpIds = new String[1];
			pnpIds[0] = detection.PnPId;
			return egatherDetectionMethods.EvalPnPID(pnpIds);
		}
		
		/// <summary>
		/// Evaluate a _RegistryKey detection method.
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate registry key detection method, which is a detection method.
		/// </summary>
		/// <param name="registryKey">The registry key detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalRegistryKey(IRule registryKey)
		{ 
			var detection = registryKey as _RegistryKeyElement;

			// The registry is first queried with redirection as it stands. Only on a miss is it
			// queried again with redirection disabled, which is the reverse order of the
			// file-based checks.
			bool result = registryDetectionMethods.EvalRegistryKey(detection.Key);
			if (!result)
			{
				Wow64.DisableRedirection();
				result = registryDetectionMethods.EvalRegistryKey(detection.Key);
				Wow64.EnableRedirection();
			}

			return result;
		}

		/// <summary>
		/// Evaluate a _RegistryKeyValue detection method, which is the test to determine if a given
		/// registry key contains a certain value.
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="registryKeyValues">The registry key value detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalRegistryKeyValue(IRule registryKeyValues)
		{ 
			_RegistryKeyValueElement detection = registryKeyValues as _RegistryKeyValueElement;

			// The first non-null attribute decides the mode: KeyValue, then Level, then Version. A
			// rule with none of them is false.
			if(detection.KeyValue != null)
			{
				return EvalRegistryKeyValueByValue(detection);
			}
			else if(detection.Level != null)
			{
				return EvalRegistryKeyValueByLevel(detection);
			}
			else if (detection.Version != null)
			{
				return EvalRegistryKeyValueByVersion(detection);
			}

			return false;
		}

		/// <summary>
		/// Evaluate a detection method for registry key value by value, which is the test to determine if a given
		/// registry key contains a certain value.
		/// </summary>
		/// <param name="registryKeyValues">The registry key value detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalRegistryKeyValueByValue(_RegistryKeyValueElement registryKeyValues)
		{ 
			try
			{
				// Any parse or registry failure inside this block is logged and rethrown as
				// ArgumentException, so a malformed value never silently evaluates to false.
				switch(registryKeyValues.Type)
				{
					case KeyType.RK_BINARY:
					{
						// The binary value is hex byte tokens separated by single spaces, so "0A
						// FF 10" becomes the bytes 0x0A, 0xFF and 0x10. A doubled space or a token
						// above FF fails to parse.
						string[] valuesAsStrings = registryKeyValues.KeyValue.Split(' '); 
						byte[] valueAsByteArray = new byte[valuesAsStrings.Length];

						// Get the bytes
						for(int i = 0; i < valuesAsStrings.Length; ++i)
						{
							valueAsByteArray[i] = System.Convert.ToByte(valuesAsStrings[i], 16);
						}

						return registryDetectionMethods.EvalRegistryKeyValueByValue(registryKeyValues.Key, registryKeyValues.KeyName, valueAsByteArray);
					}
					case KeyType.RK_DWORD:
					{
						// The value is parsed as a signed decimal integer, so "256" gives 256. A
						// hex string such as "0x100" fails to parse.
						int valueAsInteger = int.Parse(registryKeyValues.KeyValue);
						return registryDetectionMethods.EvalRegistryKeyValueByValue(registryKeyValues.Key, registryKeyValues.KeyName, valueAsInteger);
					}
					case KeyType.RK_STRING:
					{
						return registryDetectionMethods.EvalRegistryKeyValueByValue(registryKeyValues.Key, registryKeyValues.KeyName, registryKeyValues.KeyValue);
					}
					case KeyType.RK_STRING_ARRAY:
					{
						// String arrays are compared through the plain string overload, with the
						// raw KeyValue text.
						return registryDetectionMethods.EvalRegistryKeyValueByValue(registryKeyValues.Key, registryKeyValues.KeyName, registryKeyValues.KeyValue);
					}
					// Any other key type evaluates to false.
					default:
					{
						break;
					}
				}
			}
			catch(Exception ex)
			{
				logger.Logger.Log(Level.EXCEPTION, ex.Message.ToString());
				throw new ArgumentException("Somoe of the provided values are not valid or there was a problem accessing the Windows Registry", ex);
			}

			 
			return false;
		}

		/// <summary>
		/// Evaluate a detection method for registry key value by level, which is the test to determine if a given
		/// registry key contains a certain value.
		/// </summary>
		/// <param name="registryKeyValues">The registry key value detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalRegistryKeyValueByLevel(_RegistryKeyValueElement registryKeyValues)
		{ 
			return registryDetectionMethods.EvalRegistryValueByLevel(registryKeyValues.Key, registryKeyValues.KeyName, registryKeyValues.Level);
		}

		/// <summary>
		/// Evaluate a detection method for registry key value by version.
		/// </summary>
		/// <param name="registryKeyValues">The registry key value detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalRegistryKeyValueByVersion(_RegistryKeyValueElement registryKeyValues)
		{ 
			return registryDetectionMethods.EvalRegistryValueByVersion(registryKeyValues.Key, registryKeyValues.KeyName, registryKeyValues.Version);
		}
		
		/// <summary>
		/// Evaluate a _SupportedSystems to determine if the local machine is in the supported systems
		/// is used to evaluate REQUIRED or MATCH element
		/// </summary>
		/// <param name="supportedSystems">The supported systems detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalSupportedSystems(IRule supportedSystems)
		{ 
			_SupportedSystemsElement detection = supportedSystems as _SupportedSystemsElement;
			return egatherDetectionMethods.EvalSupportedSystems(detection.System);
		}

		/// <summary>
		/// Evaluate a _SystemVendor detection method.
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate system vendor detection method, which is a detection method.
		/// </summary>
		/// <param name="systemVendor">The system vendor detection method.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalSystemVendor(IRule systemVendor)
		{ 
			_SystemVendorElement detection = systemVendor as _SystemVendorElement;
			return egatherDetectionMethods.EvalSystemVendor(detection.Name);
		}

		/// <summary>
		/// Evaluate a _CPU detection method.
		/// is used to evaluate REQUIRED or MATCH element
		/// Evaluate cpu detection method, which is a detection method.
		/// </summary>
		/// <param name="cpu">The cpu detection measuthod.</param>
		/// <returns>True is the detection method evaluates to true; false otherwise.</returns>
		private bool EvalCPU(IRule cpu)
		{
			_CPUElement detection = cpu as _CPUElement;

			return egatherDetectionMethods.EvalCPU(detection.CPUTypes);
		}

        /// <summary>
        /// Used in detecting IOCTL file
        /// </summary>
        /// <param name="ioCtl"></param>
        /// <returns></returns>
        private bool EvalIOCtl(IRule ioCtl)
        {
            _IoctlElement ioCtlElement = ioCtl as _IoctlElement;
            
            // The device list is passed to the IOCTL check unchanged.
            return NoEgatherDetectionMethods.evalIoctl(ioCtlElement.Devices);
        }

        /// <summary>
        /// Used in detecting optical driver.
        /// </summary>
        /// <param name="opticalDrive"></param>
        bool EvalOpticalDrive(IRule opticalDrive)
        {
            _OpticalDriveDetectionElement opticalDriveElement = opticalDrive as _OpticalDriveDetectionElement;

            // Drive type and device name are passed as given, and the result is returned without
            // any WOW64 handling.
            return NoEgatherDetectionMethods.evalOpticalDrive(opticalDriveElement.DriveType, opticalDriveElement.DeviceName);
        }

        #endregion
	}
}
