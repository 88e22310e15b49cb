using System;

namespace SimpleMsrLib
{
    /// <summary>
    /// Lists the ID TECH configuration fields that can be set or
    /// read back out from a card reader
    /// </summary>
    internal enum IDTechFields
    {
        /// <summary>
        /// Acts as a device identifier as well as version number.
        /// </summary>
        HardwareType = 16,

        /// <summary>
        /// Enables/disables the beeper mechanism
        /// </summary>
        BeepMode = 17,

        /// <summary>
        /// The time a beep takes
        /// </summary>
        CharDelay = 18,

        /// <summary>
        /// Specifies which tracks are expected on swiped cards
        /// </summary>
        TrackSelect = 19,

        /// <summary>
        /// Specifies number of milliseconds between polling for data in the MSR Emulator mode
        /// 
        /// This should be negative since the value is the time to wait between reading the device
        /// in milliseconds.  Zero is fastest, larger numbers are slower
        /// </summary>
        PollingInterval = 20,

        /// <summary>
        /// Specifies the format of the data when outputting
        /// </summary>
        DataFormat = 21,

        /// <summary>
        /// Specifies the desired mode (IBM4702, RS232C, Keyboard Simulation or MSR Emulation)
        /// </summary>
        InterfaceMode = 22,

        /// <summary>
        /// Numbers are field IDs on the reader and have gaps, so every member needs an explicit
        /// value.
        /// </summary>
        TrackSeparator = 23,

        ResetToDefaults = 24,

        /// <summary>
        /// Terminates events when the stripe is removed from the reader
        /// 
        /// In round numbers 3 means to beep when the set of data has been read and to resend
        /// data that hasn't been read yet.
        /// 
        /// 0=No full ready indication
        /// 1=Beep only
        /// 2=Resend only
        /// 3=beep and resend
        /// </summary>
        FormatControl = 25,

        MsrReading = 26,

        DataEditEnable = 27,

        DecodingMethod = 29,

        ReviewAll = 31,

        TerminatorChar = 33,

        FirmwareVersion = 34,

        HIDFormat = 35,

        ForeignKeyboard = 36,

        SecureKey = 37,

        /// <summary>
        /// Prefixes 52 to 54 and suffixes 55 to 57 each go in track order 1, 2, 3.
        /// </summary>
        Track1Prefix = 52,
        Track2Prefix = 53,
        Track3Prefix = 54,
        Track1Suffix = 55,
        Track2Suffix = 56,
        Track3Suffix = 57,

        /// <summary>
        /// These three fields together configure how the PAN is masked.
        /// </summary>
        MaskedPANPrefixLength = 73,
        MaskedPANSuffixLength = 74,
        MaskCharacter = 75,

        /// <summary>
        /// 0 = Not Set
        /// 1 = TDES based DUKPT(3DES key size) encryption, available on SecureMag
        /// 2 = AES based DUKPT(TDES key size) encryption, available on SecureMag
        /// </summary>
        EncryptMode = 76,

        /// <summary>
        /// Fields 76 and 77 follow the masking fields with no gap.
        /// </summary>
        OPOSMode = 77,

        SerialNumber = 78,

        /// <summary>
        /// In binary the length value is a four bit char count followed by two flag bits.
        /// The other bit is unused.  In octal it's a char count then two flag octal digits
        /// that are more dibits.
        /// 
        /// The first flag bit indicates whether the card should be converted to HASH or not
        /// with the second indicating whether the HASH type is track 1(false) or track 2(true)
        /// 
        /// Valid values include:
        /// 
        /// 0=None, don't convert
        /// 1=Track1 Only
        /// 2=Track2 Only
        /// 3=Convert both
        /// </summary>
        HashSendOption = 92,

        HexAlwaysUppercaseOption = 93,

        EKey_LineLengthLimit = 94,

        SendLrc = 96,

        /// <summary>
        /// Start sentinel fields are set per track and bit width. Track 2 has no 6-bit entry, so
        /// 100 is its 7-bit field and 101 its 5-bit field.
        /// </summary>
        Track1_7Bit_Start = 97,
        Track1_6Bit_Start = 98,
        Track1_5Bit_Start = 99,
        Track2_7Bit_Start = 100,
        Track2_5Bit_Start = 101,
        Track3_7Bit_Start = 102,
        Track3_6Bit_Start = 103,
        Track3_5Bit_Start = 104,

        /// <summary>
        /// End fields 105 to 107 go in track order.
        /// </summary>
        Track1_End = 105,
        Track2_End = 106,
        Track3_End = 107,

        BootloaderMode = 112,

        EKey_LineDelay = 120,

        /// <summary>
        /// Possible values are:
        /// 
        /// 0=Track 1 and 2
        /// 1=Track 1, 2 and 3
        /// 2=No track
        /// </summary>
        SecurityLevel = 126,

        /// <summary>
        /// Preamble, postamble and line terminator sit apart from the rest at 210 to 212.
        /// </summary>
        Preamble = 210,
        Postamble = 211,
        LineTerminator = 212,


        /// <summary>
        /// 250 to 252 lie above every other field number in this enum.
        /// </summary>
        AddedField = 250,
        SearchCommand = 251,
        SendCommand = 252,
    }
}
