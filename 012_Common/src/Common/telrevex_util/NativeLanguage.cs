namespace Common.telrevex_util
{
    /// <summary>
    /// Windows language identifiers (LCID) by their three-letter Windows language names, the keys of the NLS mapping.
    /// </summary>
    public enum NativeLanguage
    {
        ARA = 0x0401,
        CHT = 0x0404,
        CSY = 0x0405,
        DAN = 0x0406,
        DEU = 0x0407,
        ELL = 0x0408,
        ENU = 0x0409,
        FIN = 0x040B,
        FRA = 0x040C,
        HEB = 0x040D,
        HUN = 0x040E,
        ITA = 0x0410,
        JPN = 0x0411,
        KOR = 0x0412,
        NLD = 0x0413,
        NOR = 0x0414,
        PLK = 0x0415,
        PTB = 0x0416,
        ROM = 0x0418,
        RUS = 0x0419,
        HRV = 0x041A,
        SKY = 0x041B,
        SVE = 0x041D,
        THA = 0x041E,
        TRK = 0x041F,
        UKR = 0x0422,
        SLV = 0x0424,
        ETI = 0x0425,
        LVI = 0x0426,
        LTH = 0x0427,
        CHS = 0x0804,
        ENG = 0x0809,
        PTG = 0x0816,
        ZHH = 0x0C04,
        ESN = 0x0C0A,
        SRL = 0x241A
    }
}
