namespace Telrevex.XmlPackageProcessor
{
    // The value types of the descriptor. The descriptor names a value by any of its names (or its number);
    // names that the engine's versions spell differently for one meaning share one value.

    public enum PackageType
    {
        APPLICATION = 1, Application = APPLICATION,
        DRIVER = 2, Driver = DRIVER,
        BIOS = 3,
        FIRMWARE = 4, Firmware = FIRMWARE
    }

    public enum SeverityType
    {
        Critical = 1, CRITICAL = Critical,
        Recommended = 2,
        Optional = 3, OPTIONAL = Optional,
        Offer = 4,
        CRITICAL_SECURITY_UPDATE = 5,
        RECOMMENDED_ON_DEMAND = 6
    }

    public enum RebootType
    {
        // no reboot
        NONE = 0, None = NONE, NEVER = NONE,
        // the package reboots the machine itself
        FORCED = 1, Forced = FORCED, FORCE = FORCED, FORCE_REBOOT = FORCED, ForceReboot = FORCED, Forcereboot = FORCED,
        // a reboot is needed after the install, done later
        REBOOT = 3, Required = REBOOT, REBOOT_DELAYED = REBOOT, REBOOTDELAYED = REBOOT, RebootDelayed = REBOOT, Delayed = REBOOT, POSTPONED = REBOOT,
        // the package shuts the machine down
        SHUTDOWN = 4, POWER_OFF = SHUTDOWN, ForceShutdown = SHUTDOWN,
        ForceWarn = 5,
        ForceNoWarn = 6,
        ForceWarnImmediately = 7,
        IMMEDIATELY = 8,
        UNINSTALL = 9,
        WAIT = 10,
        WAIT_AND_SHOW_RESULT = 11,
        RollBack = 12,
        AutoReboot = 13,
        ShowRebootDlgAndAutoReboot = 14,
        ShowRebootDlgForceReboot = 15
    }

    /// <summary>
    /// How the return code of an install is checked: against the success codes (RC) or the failure codes (RCfailure)
    /// </summary>
    public enum ReturnCodeType
    {
        IGNORE = 0, selection_sucess_rc = IGNORE,
        CAPTURE = 1, failure_sucess_rc = CAPTURE,
        stringList = 2,
        mask = 3
    }

    public enum DetectVersionType
    {
        DetectFileVersion = 0, FILE = DetectFileVersion,
        DetectInfVersion = 1,
        DetectRegistryVersion = 2,
        DetectServiceVersion = 3
    }

    /// <summary>
    /// The file lists of a package, numbered as the descriptor's Type (see Tvsu.Beans.Update.GetFiles)
    /// </summary>
    public enum FileListType
    {
        INSTALLERS = 0,
        README = 1,
        EXTERNALS = 3,
        LICENSES = 5,
        OTHER = 6
    }

    public enum InstallType
    {
        CMD = 0, COMMANDLINE = CMD,
        SHELL = 1,
        INF = 2
    }

    public enum ManualInstallType
    {
        CMD = 0,
        SHELL = 1
    }

    /// <summary>
    /// The language ids (NLS codes) of the texts, commands and files of a package
    /// </summary>
    public enum Language
    {
        EN, AR, BG, BR, CS, DA, DE, EL, ES, ET, FI, FR, HE, HK, HR, HU, IT, JP, KR, LT, LV,
        NL, NO, PL, PT, RO, RU, SC, SK, SL, SR, SV, TC, TH, TR, UK
    }

    public enum KeyType
    {
        RK_STRING,
        RK_DWORD,
        RK_BINARY,
        RK_STRING_ARRAY
    }

    public enum Brand
    {
        Legacy
    }
}
