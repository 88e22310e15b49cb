/*
 * Maps chip-card (EMV) data element tags to a display name and an optional formatter that turns
 * the element's raw bytes into text, and decides which tags are in the Freeway set. The static
 * constructor fills a lock-guarded dictionary once. Callers then read it through GetTagInfo or
 * GetTagName, and can add or replace entries at run time with the public RegisterKnownTag
 * overload. The nested formatters cover fixed- and variable-length packed BCD, ASCII text, a
 * binary marker that yields no text, a masking formatter and a Track 2 equivalent renderer.
 * ShouldSendToFreeway tests a tag against a sorted array built once when the type is initialised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MsrLib;

namespace OperaServiceLibrary.SyroLix {
    /// <summary>
    /// Static holder of tag constants, the name/formatter registry and the formatter
    /// implementations; every member is shared process-wide.
    /// </summary>
    public static class ChipTags {
        /// <summary>
        /// Static field initialisers run in textual order before the static constructor body, so
        /// this array exists before any registration; GetFreewayTags reads only compile-time
        /// constants, so it does not depend on _tagNames.
        /// </summary>
        private static readonly int[] FreewayTags = GetFreewayTags();

        /// <summary>
        /// Tags are plain ints. A one-byte tag keeps its byte value (0x81), while a two-byte tag
        /// carries its first byte in bits 8–15 (0x9F02), so both kinds share one value space and
        /// one dictionary.
        /// </summary>
        public const int AcquirerIdentifier = 0x9F01;
        public const int AdditionalTerminalCapabilities = 0x9F40;
        public const int AmountAuthorisedBinary = 0x81;
        public const int AmountAuthorisedNumeric = 0x9F02;
        public const int AmountOtherBinary = 0x9F04;
        public const int AmountOtherNumeric = 0x9F03;
        public const int AmountReferenceCurrency = 0x9F3A;
        public const int ApplicationCryptogram = 0x9F26;
        public const int ApplicationCurrencyCode = 0x9F42;
        public const int ApplicationCurrencyExponent = 0x9F44;
        public const int ApplicationDiscretionaryData = 0x9F05;
        public const int ApplicationEffectiveDate = 0x5F25;
        public const int ApplicationExpirationDate = 0x5F24;
        public const int ApplicationFileLocatorAFL = 0x94;
        public const int ApplicationIdentifierAIDcard = 0x4F;
        public const int ApplicationIdentifierAIDterminal = 0x9F06;
        public const int ApplicationInterchangeProfile = 0x82;
        public const int ApplicationLabel = 0x50;
        public const int ApplicationPreferredName = 0x9F12;
        public const int ApplicationPrimaryAccountNumberPAN = 0x5A;
        public const int ApplicationPrimaryAccountNumberPANSequenceNumber = 0x5F34;
        public const int ApplicationPriorityIndicator = 0x87;
        public const int ApplicationReferenceCurrency = 0x9F3B;
        public const int ApplicationReferenceCurrencyExponent = 0x9F43;
        public const int ApplicationTemplate = 0x61;
        public const int ApplicationTransactionCounterATC = 0x9F36;
        public const int ApplicationUsageControl = 0x9F07;
        public const int ApplicationVersionNumber1 = 0x9F08;
        public const int ApplicationVersionNumber2 = 0x9F09;
        public const int AuthorisationCode = 0x89;
        public const int AuthorisationResponseCode = 0x8A;
        public const int BankIdentifierCodeBIC = 0x5F54;
        public const int CardRiskManagementDataObjectList1CDOL1 = 0x8C;
        public const int CardRiskManagementDataObjectList2CDOL2 = 0x8D;
        public const int CardholderName = 0x5F20;
        public const int CardholderNameExtended = 0x9F0B;
        public const int CardholderVerificationMethodCVMList = 0x8E;
        public const int CardholderVerificationMethodCVMResults = 0x9F34;
        public const int CertificationAuthorityPublicKeyIndex1 = 0x8F;
        public const int CertificationAuthorityPublicKeyIndex2 = 0x9F22;
        public const int CommandTemplate = 0x83;
        public const int CryptogramInformationData = 0x9F27;
        public const int DataAuthenticationCode = 0x9F45;
        public const int DedicatedFileDFName = 0x84;
        public const int DirectoryDefinitionFileDDFName = 0x9D;
        public const int DirectoryDiscretionaryTemplate = 0x73;
        public const int DynamicDataAuthenticationDataObjectListDDOL = 0x9F49;
        public const int EMVProprietaryTemplate = 0x70;
        public const int FileControlInformationFCIIssuerDiscretionaryData = 0xBF0C;
        public const int FileControlInformationFCIProprietaryTemplate = 0xA5;
        public const int FileControlInformationFCITemplate = 0x6F;
        public const int ICCDynamicNumber = 0x9F4C;
        public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyCertificate = 0x9F2D;
        public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyExponent = 0x9F2E;
        public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyRemainder = 0x9F2F;
        public const int IntegratedCircuitCardICCPublicKeyCertificate = 0x9F46;
        public const int IntegratedCircuitCardICCPublicKeyExponent = 0x9F47;
        public const int IntegratedCircuitCardICCPublicKeyRemainder = 0x9F48;
        public const int InterfaceDeviceIFDSerialNumber = 0x9F1E;
        public const int InternationalBankAccountNumberIBAN = 0x5F53;
        public const int IssuerActionCodeDefault = 0x9F0D;
        public const int IssuerActionCodeDenial = 0x9F0E;
        public const int IssuerActionCodeOnline = 0x9F0F;
        public const int IssuerApplicationData = 0x9F10;
        public const int IssuerAuthenticationData = 0x91;
        public const int IssuerCodeTableIndex = 0x9F11;
        public const int IssuerCountryCode = 0x5F28;
        public const int IssuerCountryCodealpha2format = 0x5F55;
        public const int IssuerCountryCodealpha3format = 0x5F56;
        public const int IssuerIdentificationNumberIIN = 0x42;
        public const int IssuerPublicKeyCertificate = 0x90;
        public const int IssuerPublicKeyExponent = 0x9F32;
        public const int IssuerPublicKeyRemainder = 0x92;
        public const int IssuerScriptCommand = 0x86;
        public const int IssuerScriptIdentifier = 0x9F18;
        public const int IssuerScriptTemplate1 = 0x71;
        public const int IssuerScriptTemplate2 = 0x72;
        public const int IssuerURL = 0x5F50;
        public const int LanguagePreference = 0x5F2D;
        public const int LastOnlineApplicationTransactionCounterATCRegister = 0x9F13;
        public const int LogEntry = 0x9F4D;
        public const int LogFormat = 0x9F4F;
        public const int LowerConsecutiveOfflineLimit = 0x9F14;
        public const int MerchantCategoryCode = 0x9F15;
        public const int MerchantIdentifier = 0x9F16;
        public const int MerchantNameandLocation = 0x9F4E;
        public const int PersonalIdentificationNumberPINTryCounter = 0x9F17;
        public const int PointofServicePOSEntryMode = 0x9F39;
        public const int ProcessingOptionsDataObjectListPDOL = 0x9F38;
        public const int ResponseMessageTemplateFormat1 = 0x80;
        public const int ResponseMessageTemplateFormat2 = 0x77;
        public const int ServiceCode = 0x5F30;
        public const int ShortFileIdentifierSFI = 0x88;
        public const int SignedDynamicApplicationData = 0x9F4B;
        public const int SignedStaticApplicationData = 0x93;
        public const int StaticDataAuthenticationTagList = 0x9F4A;
        public const int TerminalCapabilities = 0x9F33;
        public const int TerminalCountryCode = 0x9F1A;
        public const int TerminalFloorLimit = 0x9F1B;
        public const int TerminalIdentification = 0x9F1C;
        public const int TerminalRiskManagementData = 0x9F1D;
        public const int TerminalType = 0x9F35;
        public const int TerminalVerificationResults = 0x95;
        public const int Track1DiscretionaryData = 0x9F1F;
        public const int Track2DiscretionaryData = 0x9F20;
        public const int Track2EquivalentData = 0x57;
        public const int TransactionCertificateTCHashValue = 0x98;
        public const int TransactionCertificateDataObjectListTDOL = 0x97;
        public const int TransactionCurrencyCode = 0x5F2A;
        public const int TransactionCurrencyExponent = 0x5F36;
        public const int TransactionDate = 0x9A;
        public const int TransactionPersonalIdentificationNumberPINData = 0x99;
        public const int TransactionReferenceCurrencyCode = 0x9F3C;
        public const int TransactionReferenceCurrencyExponent = 0x9F3D;
        public const int TransactionSequenceCounter = 0x9F41;
        public const int TransactionStatusInformation = 0x9B;
        public const int TransactionTime = 0x9F21;
        public const int TransactionType = 0x9C;
        public const int UnpredictableNumber = 0x9F37;
        public const int UpperConsecutiveOfflineLimit = 0x9F23;
        public const int IssuerScriptResults = 0x9F5B;
        public const int ApplicationSelectionFlag = 0xDF62;

        /// <summary>
        /// Registry keyed by tag number; every read and write goes through lock (_tagNames) because
        /// entries can be added or replaced after start-up.
        /// </summary>
        private static readonly Dictionary<int, ChipTagInfo> _tagNames
            = new Dictionary<int, ChipTagInfo>();

        /// <summary>
        /// Registers the built-in tags with their names and, for some, a formatter; tags given no
        /// formatter get null. Registering a tag twice would silently keep the later entry, because
        /// the private overload assigns through the indexer.
        /// </summary>
        static ChipTags()
        {
            // Local aliases of the shared Formats instances, so every tag using one format shares
            // a single formatter object.
            IChipDataElementFormatter f_n2 = Formats.n2;
            IChipDataElementFormatter f_n3 = Formats.n3;
            IChipDataElementFormatter f_n6 = Formats.n6;
            IChipDataElementFormatter f_b = Formats.b;
            IChipDataElementFormatter f_n12 = Formats.n12;
            IChipDataElementFormatter f_nvar = Formats.nvar;
            IChipDataElementFormatter f_an2 = Formats.an2;
            IChipDataElementFormatter f_ans = Formats.ans;
            IChipDataElementFormatter f_ans_trim = Formats.ans_trim;

            RegisterKnownTag(AcquirerIdentifier, "Acquirer Identifier");
            RegisterKnownTag(AdditionalTerminalCapabilities, "Additional Terminal Capabilities");
            RegisterKnownTag(AmountAuthorisedBinary, "Amount, Authorised (Binary)", f_b);
            RegisterKnownTag(AmountAuthorisedNumeric, "Amount, Authorised (Numeric)", f_n12);
            RegisterKnownTag(AmountOtherBinary, "Amount, Other (Binary)", f_b);
            RegisterKnownTag(AmountOtherNumeric, "Amount, Other (Numeric)", f_n12);
            RegisterKnownTag(AmountReferenceCurrency, "Amount, Reference Currency");
            RegisterKnownTag(ApplicationCryptogram, "Application Cryptogram", f_b);
            RegisterKnownTag(ApplicationCurrencyCode, "Application Currency Code", f_n3);
            RegisterKnownTag(ApplicationCurrencyExponent, "Application Currency Exponent");
            RegisterKnownTag(ApplicationDiscretionaryData, "Application Discretionary Data");
            RegisterKnownTag(ApplicationEffectiveDate, "Application Effective Date");
            RegisterKnownTag(ApplicationExpirationDate, "Application Expiration Date", f_n6);
            RegisterKnownTag(ApplicationFileLocatorAFL, "Application File Locator (AFL)");
            RegisterKnownTag(ApplicationIdentifierAIDcard, "Application Identifier (AID) - card", f_b);
            RegisterKnownTag(ApplicationIdentifierAIDterminal, "Application Identifier (AID) - terminal", f_b);
            RegisterKnownTag(ApplicationInterchangeProfile, "Application Interchange Profile", f_b);
            RegisterKnownTag(ApplicationLabel, "Application Label", f_ans);
            RegisterKnownTag(ApplicationPreferredName, "Application Preferred Name", f_ans);
            // The PAN is paired with ItsASecretToEverybody, whose GetStringValue returns a fixed
            // string, so formatting this tag through its registered formatter never yields the
            // account number.
            RegisterKnownTag(ApplicationPrimaryAccountNumberPAN , "Application Primary Account Number (PAN)", ItsASecretToEverybody.Instance);
            RegisterKnownTag(ApplicationPrimaryAccountNumberPANSequenceNumber, "Application Primary Account Number (PAN) Sequence Number", f_n2);
            RegisterKnownTag(ApplicationPriorityIndicator, "Application Priority Indicator");
            RegisterKnownTag(ApplicationReferenceCurrency, "Application Reference Currency", f_n3);
            RegisterKnownTag(ApplicationReferenceCurrencyExponent, "Application Reference Currency Exponent");
            RegisterKnownTag(ApplicationTemplate, "Application Template");
            RegisterKnownTag(ApplicationTransactionCounterATC, "Application Transaction Counter (ATC)", f_b);
            RegisterKnownTag(ApplicationUsageControl, "Application Usage Control");
            RegisterKnownTag(ApplicationVersionNumber1, "Application Version Number (1)", f_b);
            RegisterKnownTag(ApplicationVersionNumber2, "Application Version Number (2)", f_b);
            RegisterKnownTag(AuthorisationCode, "Authorisation Code");
            RegisterKnownTag(AuthorisationResponseCode, "Authorisation Response Code", f_an2);
            RegisterKnownTag(BankIdentifierCodeBIC , "Bank Identifier Code (BIC)");
            RegisterKnownTag(CardRiskManagementDataObjectList1CDOL1, "Card Risk Management Data Object List 1 (CDOL1)");
            RegisterKnownTag(CardRiskManagementDataObjectList2CDOL2, "Card Risk Management Data Object List 2 (CDOL2)");
            RegisterKnownTag(CardholderName , "Cardholder Name", f_ans_trim);
            RegisterKnownTag(CardholderNameExtended, "Cardholder Name Extended", f_ans_trim);
            RegisterKnownTag(CardholderVerificationMethodCVMList, "Cardholder Verification Method (CVM) List");
            RegisterKnownTag(CardholderVerificationMethodCVMResults, "Cardholder Verification Method (CVM) Results", f_b);
            RegisterKnownTag(CertificationAuthorityPublicKeyIndex1, "Certification Authority Public Key Index (1)");
            RegisterKnownTag(CertificationAuthorityPublicKeyIndex2, "Certification Authority Public Key Index (2)");
            RegisterKnownTag(CommandTemplate, "Command Template");

            // This tag is registered by its raw number, as no named constant exists for it;
            // lookups must use 0x9F53 directly.
            RegisterKnownTag(0x9F53, "Consecutive Transaction Limit (International)");

            RegisterKnownTag(CryptogramInformationData, "Cryptogram Information Data", f_b);
            RegisterKnownTag(DataAuthenticationCode, "Data Authentication Code");
            RegisterKnownTag(DedicatedFileDFName, "Dedicated File (DF) Name");
            RegisterKnownTag(DirectoryDefinitionFileDDFName, "Directory Definition File (DDF) Name");
            RegisterKnownTag(DirectoryDiscretionaryTemplate, "Directory Discretionary Template");
            RegisterKnownTag(DynamicDataAuthenticationDataObjectListDDOL, "Dynamic Data Authentication Data Object List (DDOL)");
            RegisterKnownTag(EMVProprietaryTemplate, "EMV Proprietary Template");
            RegisterKnownTag(FileControlInformationFCIIssuerDiscretionaryData, "File Control Information (FCI) Issuer Discretionary Data");
            RegisterKnownTag(FileControlInformationFCIProprietaryTemplate, "File Control Information (FCI) Proprietary Template");
            RegisterKnownTag(FileControlInformationFCITemplate, "File Control Information (FCI) Template");
            RegisterKnownTag(ICCDynamicNumber, "ICC Dynamic Number");
            RegisterKnownTag(IntegratedCircuitCardICCPINEnciphermentPublicKeyCertificate, "Integrated Circuit Card (ICC) PIN Encipherment Public Key Certificate");
            RegisterKnownTag(IntegratedCircuitCardICCPINEnciphermentPublicKeyExponent, "Integrated Circuit Card (ICC) PIN Encipherment Public Key Exponent");
            RegisterKnownTag(IntegratedCircuitCardICCPINEnciphermentPublicKeyRemainder, "Integrated Circuit Card (ICC) PIN Encipherment Public Key Remainder");
            RegisterKnownTag(IntegratedCircuitCardICCPublicKeyCertificate, "Integrated Circuit Card (ICC) Public Key Certificate");
            RegisterKnownTag(IntegratedCircuitCardICCPublicKeyExponent, "Integrated Circuit Card (ICC) Public Key Exponent");
            RegisterKnownTag(IntegratedCircuitCardICCPublicKeyRemainder, "Integrated Circuit Card (ICC) Public Key Remainder");
            RegisterKnownTag(InterfaceDeviceIFDSerialNumber, "Interface Device (IFD) Serial Number");
            RegisterKnownTag(InternationalBankAccountNumberIBAN, "International Bank Account Number (IBAN)");
            RegisterKnownTag(IssuerActionCodeDefault, "Issuer Action Code - Default", f_b);
            RegisterKnownTag(IssuerActionCodeDenial, "Issuer Action Code - Denial", f_b);
            RegisterKnownTag(IssuerActionCodeOnline, "Issuer Action Code - Online", f_b);
            RegisterKnownTag(IssuerApplicationData, "Issuer Application Data", f_b);
            RegisterKnownTag(IssuerAuthenticationData, "Issuer Authentication Data");
            RegisterKnownTag(IssuerCodeTableIndex, "Issuer Code Table Index");
            RegisterKnownTag(IssuerCountryCode, "Issuer Country Code", f_n3);
            RegisterKnownTag(IssuerCountryCodealpha2format, "Issuer Country Code (alpha2 format)");
            RegisterKnownTag(IssuerCountryCodealpha3format, "Issuer Country Code (alpha3 format)");
            RegisterKnownTag(IssuerIdentificationNumberIIN, "Issuer Identification Number (IIN)");
            RegisterKnownTag(IssuerPublicKeyCertificate, "Issuer Public Key Certificate");
            RegisterKnownTag(IssuerPublicKeyExponent, "Issuer Public Key Exponent");
            RegisterKnownTag(IssuerPublicKeyRemainder, "Issuer Public Key Remainder");
            RegisterKnownTag(IssuerScriptCommand, "Issuer Script Command");
            RegisterKnownTag(IssuerScriptIdentifier, "Issuer Script Identifier");
            RegisterKnownTag(IssuerScriptTemplate1, "Issuer Script Template 1");
            RegisterKnownTag(IssuerScriptTemplate2, "Issuer Script Template 2");
            RegisterKnownTag(IssuerURL, "Issuer URL");
            RegisterKnownTag(LanguagePreference, "Language Preference");
            RegisterKnownTag(LastOnlineApplicationTransactionCounterATCRegister, "Last Online Application Transaction Counter (ATC) Register");
            RegisterKnownTag(LogEntry, "Log Entry");
            RegisterKnownTag(LogFormat, "Log Format");
            RegisterKnownTag(LowerConsecutiveOfflineLimit, "Lower Consecutive Offline Limit");
            RegisterKnownTag(MerchantCategoryCode, "Merchant Category Code");
            RegisterKnownTag(MerchantIdentifier, "Merchant Identifier");
            RegisterKnownTag(MerchantNameandLocation, "Merchant Name and Location");
            RegisterKnownTag(PersonalIdentificationNumberPINTryCounter, "Personal Identification Number (PIN) Try Counter");
            RegisterKnownTag(PointofServicePOSEntryMode, "Point-of-Service (POS) Entry Mode");
            RegisterKnownTag(ProcessingOptionsDataObjectListPDOL, "Processing Options Data Object List (PDOL)");
            RegisterKnownTag(ResponseMessageTemplateFormat1, "Response Message Template Format 1");
            RegisterKnownTag(ResponseMessageTemplateFormat2, "Response Message Template Format 2");
            RegisterKnownTag(ServiceCode, "Service Code", f_n3);
            RegisterKnownTag(ShortFileIdentifierSFI, "Short File Identifier (SFI)");
            RegisterKnownTag(SignedDynamicApplicationData, "Signed Dynamic Application Data");
            RegisterKnownTag(SignedStaticApplicationData, "Signed Static Application Data");
            RegisterKnownTag(StaticDataAuthenticationTagList, "Static Data Authentication Tag List");
            RegisterKnownTag(TerminalCapabilities, "Terminal Capabilities");
            RegisterKnownTag(TerminalCountryCode, "Terminal Country Code", f_n3);
            RegisterKnownTag(TerminalFloorLimit, "Terminal Floor Limit", f_b);
            RegisterKnownTag(TerminalIdentification, "Terminal Identification");
            RegisterKnownTag(TerminalRiskManagementData, "Terminal Risk Management Data");
            RegisterKnownTag(TerminalType, "Terminal Type");
            RegisterKnownTag(TerminalVerificationResults, "Terminal Verification Results", f_b);
            RegisterKnownTag(Track1DiscretionaryData, "Track 1 Discretionary Data");
            RegisterKnownTag(Track2DiscretionaryData, "Track 2 Discretionary Data");
            // Track 2 equivalent data also gets the masking formatter rather than
            // Track2EquivalentFormatter, so its registered text output is the fixed string.
            RegisterKnownTag(Track2EquivalentData, "Track 2 Equivalent Data", ItsASecretToEverybody.Instance);
            RegisterKnownTag(TransactionCertificateTCHashValue, "Transaction Certificate (TC) Hash Value");
            RegisterKnownTag(TransactionCertificateDataObjectListTDOL, "Transaction Certificate Data Object List (TDOL)");
            RegisterKnownTag(TransactionCurrencyCode, "Transaction Currency Code", f_n3);
            RegisterKnownTag(TransactionCurrencyExponent, "Transaction Currency Exponent", f_b);
            RegisterKnownTag(TransactionDate, "Transaction Date", f_n6);
            RegisterKnownTag(TransactionPersonalIdentificationNumberPINData, "Transaction Personal Identification Number (PIN) Data");
            RegisterKnownTag(TransactionReferenceCurrencyCode, "Transaction Reference Currency Code", f_n3);
            RegisterKnownTag(TransactionReferenceCurrencyExponent, "Transaction Reference Currency Exponent", f_b);
            RegisterKnownTag(TransactionSequenceCounter, "Transaction Sequence Counter", f_nvar);
            RegisterKnownTag(TransactionStatusInformation, "Transaction Status Information", f_b);
            RegisterKnownTag(TransactionTime, "Transaction Time");
            RegisterKnownTag(TransactionType, "Transaction Type", f_n2);
            RegisterKnownTag(UnpredictableNumber, "Unpredictable Number", f_b);
            RegisterKnownTag(UpperConsecutiveOfflineLimit, "Upper Consecutive Offline Limit");
            RegisterKnownTag(ApplicationSelectionFlag, "Application Selection Flag");
            RegisterKnownTag(IssuerScriptResults, "Issuer Script Results");

            return;
        }

        /// <summary>
        /// True when the tag is in FreewayTags. Array.BinarySearch returns a non-negative index
        /// only on an exact match, so any tag absent from the list gives false.
        /// </summary>
        internal static bool ShouldSendToFreeway(int tagId) {
            return Array.BinarySearch(FreewayTags, tagId) >= 0;
        }

        /// <summary>
        /// Builds the list of tags for which ShouldSendToFreeway answers true. The sort after the
        /// initialiser is required, because BinarySearch gives undefined results on an unsorted
        /// array; new tags can be added anywhere in the list.
        /// </summary>
        private static int[] GetFreewayTags() {
            int[] freewayTags = new[] {
                ChipTags.IssuerScriptTemplate1,
                ChipTags.IssuerScriptTemplate2,
                ChipTags.ApplicationInterchangeProfile,
                ChipTags.DedicatedFileDFName,
                ChipTags.AuthorisationResponseCode,
                ChipTags.IssuerAuthenticationData,
                ChipTags.TerminalVerificationResults,
                ChipTags.TransactionDate,
                ChipTags.TransactionType,
                ChipTags.ApplicationExpirationDate,
                ChipTags.TransactionCurrencyCode,
                ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber,
                ChipTags.AmountAuthorisedNumeric,
                ChipTags.AmountOtherNumeric,
                ChipTags.ApplicationVersionNumber2,
                ChipTags.IssuerApplicationData,
                ChipTags.TerminalCountryCode,
                ChipTags.InterfaceDeviceIFDSerialNumber,
                ChipTags.ApplicationCryptogram,
                ChipTags.CryptogramInformationData,
                ChipTags.TerminalCapabilities,
                ChipTags.CardholderVerificationMethodCVMResults,
                ChipTags.TerminalType,
                ChipTags.ApplicationTransactionCounterATC,
                ChipTags.UnpredictableNumber,
                ChipTags.AdditionalTerminalCapabilities,
                ChipTags.TransactionSequenceCounter,
                ChipTags.IssuerScriptResults,
            }; Array.Sort(freewayTags);
            // Each entry is distinct in this list; a duplicate would do no harm, since
            // BinarySearch only needs to find a match.
            return freewayTags;
        }

        /// <summary>
        /// Convenience overload for tags with no formatter; the entry's formatter is null.
        /// </summary>
        private static void RegisterKnownTag(int tagId, string tagName) {
            RegisterKnownTag(tagId, tagName, null);
        }

        /// <summary>
        /// Unconditionally overwrites any existing entry for tagId. Used only by the static
        /// constructor, where the lock is not strictly needed but keeps every access to the
        /// dictionary uniform.
        /// </summary>
        private static void RegisterKnownTag(int tagId, string tagName, IChipDataElementFormatter formatter) {
            lock (_tagNames)
                _tagNames[tagId] = new ChipTagInfo(tagId, tagName, formatter);
        }

        /// <summary>
        /// Public run-time registration. It returns whether the tag was already present, not
        /// whether a write happened. Example: an existing tag with replace = false returns true and
        /// leaves the old entry; with replace = true it returns true and overwrites; a new tag
        /// always returns false and is stored.
        /// </summary>
        public static bool RegisterKnownTag(int tagId, string tagName, IChipDataElementFormatter formatter, bool replace) {
            lock (_tagNames) {
                ChipTagInfo oldTagInfo;
                bool tagExisted = _tagNames.TryGetValue(tagId, out oldTagInfo);
                // The check and the write both happen inside one lock, so two threads cannot both
                // see the tag as missing and race to insert it.
                if (!tagExisted || replace)
                    _tagNames[tagId] = new ChipTagInfo(tagId, tagName, formatter);
                return tagExisted;
            }
        }

        /// <summary>
        /// Looks up the registered info. On a miss with synth = false it returns null; with synth =
        /// true it returns a fresh ChipTagInfo with a null name and null formatter.
        /// </summary>
        public static ChipTagInfo GetTagInfo(int tagId, bool synth) {
            ChipTagInfo tagInfo;
            lock (_tagNames) {
                // Only the dictionary access is locked; the returned object is shared with the
                // registry and with other callers.
                if (_tagNames.TryGetValue(tagId, out tagInfo)) return tagInfo;
            }
            // The synthesized entry is not added to _tagNames, so every miss creates a new object
            // and a later GetTagName for the same tag still returns null.
            if (synth) tagInfo = new ChipTagInfo(tagId, null, null); // synthesize new tag info
            return tagInfo;
        }

        /// <summary>
        /// Name-only lookup that never synthesizes; unknown tags give null instead of throwing.
        /// </summary>
        public static string GetTagName(int tagId) {
            ChipTagInfo tagInfo = GetTagInfo(tagId, false);
            return tagInfo == null ? null : tagInfo.TagName;
        }

        /// <summary>
        /// Shared formatter instances keyed by the EMV format letters: n is packed BCD with a digit
        /// count, b is binary, and an/ans are ASCII text.
        /// </summary>
        public static class Formats {
            /// <summary>
            /// BcdFormatter takes a digit count, not a byte count: n2 expects 1 byte, n3 2 bytes,
            /// n6 3 bytes and n12 6 bytes, as computed by (len + 1) &gt;&gt; 1.
            /// </summary>
            private static readonly IChipDataElementFormatter _n2 = new BcdFormatter(2);
            private static readonly IChipDataElementFormatter _n3 = new BcdFormatter(3);
            private static readonly IChipDataElementFormatter _n6 = new BcdFormatter(6);
            private static readonly IChipDataElementFormatter _b = new BinFormatter();
            private static readonly IChipDataElementFormatter _n12 = new BcdFormatter(12);
            private static readonly IChipDataElementFormatter _nvar = new BcdVarFormatter();
            /// <summary>
            /// _an2 and _ans are separate instances with identical settings; neither checks the
            /// length of the value or the character set.
            /// </summary>
            private static readonly IChipDataElementFormatter _an2 = new TextFormatter(Encoding.ASCII);
            private static readonly IChipDataElementFormatter _ans = new TextFormatter(Encoding.ASCII);
            /// <summary>
            /// Same as _ans, but leading and trailing whitespace is removed from the decoded
            /// string.
            /// </summary>
            private static readonly IChipDataElementFormatter _ans_trim = new TextFormatter(Encoding.ASCII, true);

            public static IChipDataElementFormatter n2 { get { return _n2; } }
            public static IChipDataElementFormatter n3 { get { return _n3; } }
            public static IChipDataElementFormatter n6 { get { return _n6; } }
            public static IChipDataElementFormatter b { get { return _b; } }
            public static IChipDataElementFormatter n12 { get { return _n12; } }
            public static IChipDataElementFormatter nvar { get { return _nvar; } }
            public static IChipDataElementFormatter an2 { get { return _an2; } }
            public static IChipDataElementFormatter ans { get { return _ans; } }
            public static IChipDataElementFormatter ans_trim { get { return _ans_trim; } }

            /// <summary>
            /// Unpacks compressed-numeric data into ASCII digit bytes rather than a string,
            /// stopping at the first low nibble of 0xF. Example: value 0x12 0x3F gives len 3 and
            /// bytes 0x31 0x32 0x33 ("123"). A null element gives null; the value must hold at
            /// least one byte, because its last byte is read before the loop.
            /// </summary>
            public static byte[] Decode_cn(ChipDataElement el) {
                if (el == null) return null;
                byte[] val = el.Value;
                // Two digits per byte; one is dropped when the final low nibble is the 0xF pad.
                int len = val.Length * 2;
                if ((val[val.Length - 1] & 0xF) == 0xF) {
                    --len;
                }
                byte[] ret = new byte[len];
                int i = 0;
                // Each nibble is ORed into 0x30 to form its ASCII character, so nibbles 0–9 become
                // '0'–'9'.
                foreach (byte b in el.Value) {
                    byte b_h = (byte)((b >> 4) & 0xF);
                    ret[i++] = (byte)(0x30 | b_h);
                    byte b_l = (byte)(b & 0xF);
                    // An 0xF low nibble ends the digits, and the rest of the value is not read.
                    if (b_l == 0xF) break;
                    ret[i++] = (byte)(0x30 | b_l);
                }
                return ret;
            }
        }

        /// <summary>
        /// Decodes the whole element value with the given Encoding, optionally trimming whitespace;
        /// the FormatClass reports Text.
        /// </summary>
        public sealed class TextFormatter : IChipDataElementFormatter {
            private readonly Encoding _encoding;
            private readonly bool _trim;
            public TextFormatter(Encoding encoding)
                : this(encoding, false) {
            }
            /// <summary>
            /// The encoding is mandatory and fixed for the life of the instance; trim defaults to
            /// false through the other constructor.
            /// </summary>
            public TextFormatter(Encoding encoding, bool trim) {
                if (encoding == null) throw new ArgumentNullException("encoding");
                _encoding = encoding;
                _trim = trim;
            }
            /// <summary>
            /// Throws on a null element; an empty value decodes to an empty string.
            /// </summary>
            public string GetStringValue(ChipDataElement element) {
                if (element == null) throw new ArgumentNullException("element");
                byte[] val = element.Value;
                string s = _encoding.GetString(val, 0, val.Length);
                // String.Trim removes whitespace at both ends, so padding on either side is
                // dropped.
                if (_trim) s = s.Trim();
                return s;
            }
            public ChipDataElementFormatClass FormatClass {
                get { return ChipDataElementFormatClass.Text; }
            }
        }

        /// <summary>
        /// Masking formatter. It ignores the element completely, including null, and returns the
        /// same fixed text every time. Its FormatClass is Unknown, which does not reveal the kind
        /// of data it hides.
        /// </summary>
        internal sealed class ItsASecretToEverybody : IChipDataElementFormatter {
            public static readonly ItsASecretToEverybody Instance = new ItsASecretToEverybody();
            public ChipDataElementFormatClass FormatClass {
                get {
                    return ChipDataElementFormatClass.Unknown;
                }
            }

            public string GetStringValue(ChipDataElement element) {
                return "IT'S A SECRET TO EVERYBODY.";
            }
        }

        /// <summary>
        /// Fixed-length packed BCD: every nibble must be 0–9 and the byte count must match the
        /// configured digit count exactly, otherwise it throws.
        /// </summary>
        public sealed class BcdFormatter : IChipDataElementFormatter {
            /// <summary>
            /// Number of decimal digits expected, which is also the length of the output string.
            /// </summary>
            private readonly int _len;
            public BcdFormatter(int len) {
                _len = len;
            }
            private static void ThrowNonDecimalDigit() {
                throw new Exception("Non-decimal digit in BCD string");
            }
            /// <summary>
            /// The upper nibble ORed into '0' (0x30); values 0xA–0xF give ':' to '?', which callers
            /// detect as greater than '9'.
            /// </summary>
            private static char GetFirstDigit(byte b) {
                return (char)('0' | ((b >> 4) & 0xF));
            }
            private static char GetSecondDigit(byte b) {
                return (char)('0' | (b & 0xF));
            }
            /// <summary>
            /// Example for n3 (_len 3): size is 2 bytes and the digit count is odd, so value 0x08
            /// 0x40 must have 0 in the first upper nibble; the result is "8" followed by "40",
            /// giving "840".
            /// </summary>
            public string GetStringValue(ChipDataElement element) {
                if (element == null) throw new ArgumentNullException("element");
                byte[] value = element.Value;
                // Rounds up to whole bytes: 2 digits need 1 byte, 3 need 2, and 12 need 6.
                int size = (_len + 1) >> 1;
                if (size != value.Length)
                    throw new InvalidOperationException("Expected value to be " + size + " bytes, got " + value.Length + " bytes!");
                StringBuilder sb = new StringBuilder(_len);
                int i = 0;
                // With an odd digit count, the first byte carries a leading zero nibble and only
                // its low nibble is a digit.
                if ((_len & 1) != 0) {
                    // odd number of digits
                    byte b0 = value[0];
                    // b0 > 0xF holds exactly when the upper nibble is non-zero, which would
                    // otherwise be an ignored extra digit.
                    if (b0 > 0xF) {
                        throw new InvalidOperationException("Length value is odd, but upper nybble of first byte is nonzero");
                    }
                    char digit = GetSecondDigit(b0);
                    if (digit > '9') {
                        ThrowNonDecimalDigit();
                        return null; // avoid compiler error
                    }
                    sb.Append(digit);
                    ++i;
                }
                // Starts at 1 if the odd first byte was already consumed, and at 0 otherwise; each
                // remaining byte gives two digits, upper nibble first.
                for (; i < value.Length; ++i) {
                    byte b = value[i];
                    char digit = GetFirstDigit(b);
                    if (digit > '9') {
                        ThrowNonDecimalDigit();
                        return null; // avoid compiler error
                    }
                    sb.Append(digit);
                    digit = GetSecondDigit(b);
                    if (digit > '9') {
                        ThrowNonDecimalDigit();
                        return null; // avoid compiler error
                    }
                    sb.Append(digit);
                }
                return sb.ToString();
            }
            public ChipDataElementFormatClass FormatClass {
                get { return ChipDataElementFormatClass.Bcd; }
            }
        }

        /// <summary>
        /// Packed BCD of any length. It yields two digits per byte, and only a 0xF low nibble in
        /// the last byte is treated as padding and dropped.
        /// </summary>
        public sealed class BcdVarFormatter : IChipDataElementFormatter {
            public BcdVarFormatter() {
            }
            private static void ThrowNonDecimalDigit() {
                throw new Exception("Non-decimal digit in BCD string");
            }
            private static char GetFirstDigit(byte b) {
                return (char)('0' | ((b >> 4) & 0xF));
            }
            private static char GetSecondDigit(byte b) {
                return (char)('0' | (b & 0xF));
            }
            /// <summary>
            /// Example: value 0x00 0x01 0x2F gives len 5. After the '2' is appended the length is
            /// 5, the pad nibble maps to '?', and the loop stops, giving "00012".
            /// </summary>
            public string GetStringValue(ChipDataElement element) {
                if (element == null) throw new ArgumentNullException("element");
                byte[] value = element.Value;
                // The expected digit count, used both as the StringBuilder capacity and as the
                // stop marker for the pad nibble.
                int len = value.Length * 2;
                // Reads the last byte, so the value must be non-empty.
                if ((value[value.Length - 1] & 0xF) == 0xF) --len;
                StringBuilder sb = new StringBuilder(len);
                for (int i = 0; i < value.Length; ++i) {
                    byte b = value[i];
                    char digit = GetFirstDigit(b);
                    if (digit > '9') {
                        ThrowNonDecimalDigit();
                        return null; // avoid compiler error
                    }
                    sb.Append(digit);
                    digit = GetSecondDigit(b);
                    // '?' is 0x30 | 0xF. It is accepted only when the builder has reached the
                    // shortened length, which can happen only at the last byte; a 0xF nibble
                    // anywhere else falls through and throws.
                    if (digit == '?' && sb.Length == len) {
                        break;
                    }
                    if (digit > '9') {
                        ThrowNonDecimalDigit();
                        return null; // avoid compiler error
                    }
                    sb.Append(digit);
                }
                return sb.ToString();
            }
            public ChipDataElementFormatClass FormatClass {
                get { return ChipDataElementFormatClass.Bcd; }
            }
        }

        /// <summary>
        /// Marks a field as binary; it offers no text conversion, so its FormatClass is the only
        /// information it provides.
        /// </summary>
        public sealed class BinFormatter : IChipDataElementFormatter {
            public BinFormatter() {
            }
            /// <summary>
            /// Always throws NotSupportedException, whatever the element.
            /// </summary>
            public string GetStringValue(ChipDataElement element) {
                throw new NotSupportedException();
            }
            public ChipDataElementFormatClass FormatClass {
                get { return ChipDataElementFormatClass.Binary; }
            }
        }

        /// <summary>
        /// Renders Track 2 equivalent data nibble by nibble, so 0xD becomes '=', 0xB becomes ';'
        /// and 0xF becomes '?'. Example: 0x12 0x34 0xD2 0x5F gives "1234=25?", and the trailing '?'
        /// is then removed, leaving "1234=25".
        /// </summary>
        public sealed class Track2EquivalentFormatter : IChipDataElementFormatter {
            private static string FormatTrack2Equivalent(ChipDataElement el) {
                var sb = new StringBuilder();
                // Every nibble is converted, with no check for digits, so hex values A–F map to
                // the punctuation characters ':' through '?'.
                foreach (byte b in el.Value) {
                    sb.Append((char)('0' | ((b >> 4) & 0xF)));
                    sb.Append((char)('0' | (b & 0xF)));
                }
                // There might be "?" characters used in Track 2 equivalent data, but
                // they're an artifact of being formatted in chip format.  Remove them if
                // present.
                if (sb.Length > 0) {
                    // unless equiv data is mal-formed w/ SS overlapping start or end
                    if (sb[0] != ';' && sb[sb.Length - 1] == '?')
                        --sb.Length;
                }
                // Empty data returns an empty string. When the first character is ';', the
                // trailing '?' is kept.
                return sb.ToString();
            }
            /// <summary>
            /// Throws on a null element before any bytes are read; the FormatClass reports Track2.
            /// </summary>
            public string GetStringValue(ChipDataElement element) {
                if (element == null) throw new ArgumentNullException("element");
                return FormatTrack2Equivalent(element);
            }
            public ChipDataElementFormatClass FormatClass {
                get { return ChipDataElementFormatClass.Track2; }
            }
        }
    }
}
