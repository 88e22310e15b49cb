/*
 * Keeps a process-wide table from integer chip data tags to a display name and an optional
 * formatter that turns a tag's raw bytes into text. The static constructor fills the table once,
 * sharing the formatter instances exposed by Formats, and later callers can add or replace entries
 * through the public RegisterKnownTag overload. Lookups go through GetTagInfo and GetTagName, and
 * every read or write of the table takes a lock on the dictionary itself. A separate sorted array
 * marks the tags that ShouldSendToFreeway accepts, using a binary search.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OperaServiceLibrary.SyroLix;

namespace MsrLib
{
	/*
	 * The following list of tags and descriptions was taken from version 4.1 of the EMV specification.
	 */
	public static class ChipTags
	{
		/// <summary>
		/// Each constant holds the tag's raw bytes packed big-endian into an int, so a two-byte tag
		/// such as 0x9F01 keeps its first byte in bits 8 to 15 and a one-byte tag such as 0x81 fits
		/// in the low byte. The dictionary and the Freeway array both use these values as keys.
		/// </summary>
		public const int AcquirerIdentifier                                              = 0x9F01;
		public const int AdditionalTerminalCapabilities                                  = 0x9F40;
		public const int AmountAuthorisedBinary                                          = 0x81;
		public const int AmountAuthorisedNumeric                                         = 0x9F02;
		public const int AmountOtherBinary                                               = 0x9F04;
		public const int AmountOtherNumeric                                              = 0x9F03;
		public const int AmountReferenceCurrency                                         = 0x9F3A;
		public const int ApplicationCryptogram                                           = 0x9F26;
		public const int ApplicationCurrencyCode                                         = 0x9F42;
		public const int ApplicationCurrencyExponent                                     = 0x9F44;
		public const int ApplicationDiscretionaryData                                    = 0x9F05;
		public const int ApplicationEffectiveDate                                        = 0x5F25;
		public const int ApplicationExpirationDate                                       = 0x5F24;
		public const int ApplicationFileLocatorAFL                                       = 0x94;
		public const int ApplicationIdentifierAIDcard                                    = 0x4F;
		public const int ApplicationIdentifierAIDterminal                                = 0x9F06;
		public const int ApplicationInterchangeProfile                                   = 0x82;
		public const int ApplicationLabel                                                = 0x50;
		public const int ApplicationPreferredName                                        = 0x9F12;
		public const int ApplicationPrimaryAccountNumberPAN                              = 0x5A;
		public const int ApplicationPrimaryAccountNumberPANSequenceNumber                = 0x5F34;
		public const int ApplicationPriorityIndicator                                    = 0x87;
		public const int ApplicationReferenceCurrency                                    = 0x9F3B;
		public const int ApplicationReferenceCurrencyExponent                            = 0x9F43;
		public const int ApplicationTemplate                                             = 0x61;
		public const int ApplicationTransactionCounterATC                                = 0x9F36;
		public const int ApplicationUsageControl                                         = 0x9F07;
		public const int ApplicationVersionNumber1                                       = 0x9F08;
		public const int ApplicationVersionNumber2                                       = 0x9F09;
		public const int AuthorisationCode                                               = 0x89;
		public const int AuthorisationResponseCode                                       = 0x8A;
		public const int BankIdentifierCodeBIC                                           = 0x5F54;
		public const int CardRiskManagementDataObjectList1CDOL1                          = 0x8C;
		public const int CardRiskManagementDataObjectList2CDOL2                          = 0x8D;
		public const int CardholderName                                                  = 0x5F20;
		public const int CardholderNameExtended                                          = 0x9F0B;
		public const int CardholderVerificationMethodCVMList                             = 0x8E;
		public const int CardholderVerificationMethodCVMResults                          = 0x9F34;
		public const int CertificationAuthorityPublicKeyIndex1                           = 0x8F;
		public const int CertificationAuthorityPublicKeyIndex2                           = 0x9F22;
		public const int CommandTemplate                                                 = 0x83;
		public const int CryptogramInformationData                                       = 0x9F27;
		public const int DataAuthenticationCode                                          = 0x9F45;
		public const int DedicatedFileDFName                                             = 0x84;
		public const int DirectoryDefinitionFileDDFName                                  = 0x9D;
		public const int DirectoryDiscretionaryTemplate                                  = 0x73;
		public const int DynamicDataAuthenticationDataObjectListDDOL                     = 0x9F49;
		public const int EMVProprietaryTemplate                                          = 0x70;
		public const int FileControlInformationFCIIssuerDiscretionaryData                = 0xBF0C;
		public const int FileControlInformationFCIProprietaryTemplate                    = 0xA5;
		public const int FileControlInformationFCITemplate                               = 0x6F;
		public const int ICCDynamicNumber                                                = 0x9F4C;
		public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyCertificate     = 0x9F2D;
		public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyExponent        = 0x9F2E;
		public const int IntegratedCircuitCardICCPINEnciphermentPublicKeyRemainder       = 0x9F2F;
		public const int IntegratedCircuitCardICCPublicKeyCertificate                    = 0x9F46;
		public const int IntegratedCircuitCardICCPublicKeyExponent                       = 0x9F47;
		public const int IntegratedCircuitCardICCPublicKeyRemainder                      = 0x9F48;
		public const int InterfaceDeviceIFDSerialNumber                                  = 0x9F1E;
		public const int InternationalBankAccountNumberIBAN                              = 0x5F53;
		public const int IssuerActionCodeDefault                                         = 0x9F0D;
		public const int IssuerActionCodeDenial                                          = 0x9F0E;
		public const int IssuerActionCodeOnline                                          = 0x9F0F;
		public const int IssuerApplicationData                                           = 0x9F10;
		public const int IssuerAuthenticationData                                        = 0x91;
		public const int IssuerCodeTableIndex                                            = 0x9F11;
		public const int IssuerCountryCode                                               = 0x5F28;
		public const int IssuerCountryCodealpha2format                                   = 0x5F55;
		public const int IssuerCountryCodealpha3format                                   = 0x5F56;
		public const int IssuerIdentificationNumberIIN                                   = 0x42;
		public const int IssuerPublicKeyCertificate                                      = 0x90;
		public const int IssuerPublicKeyExponent                                         = 0x9F32;
		public const int IssuerPublicKeyRemainder                                        = 0x92;
		public const int IssuerScriptCommand                                             = 0x86;
		public const int IssuerScriptIdentifier                                          = 0x9F18;
		public const int IssuerScriptTemplate1                                           = 0x71;
		public const int IssuerScriptTemplate2                                           = 0x72;
		public const int IssuerURL                                                       = 0x5F50;
		public const int LanguagePreference                                              = 0x5F2D;
		public const int LastOnlineApplicationTransactionCounterATCRegister              = 0x9F13;
		public const int LogEntry                                                        = 0x9F4D;
		public const int LogFormat                                                       = 0x9F4F;
		public const int LowerConsecutiveOfflineLimit                                    = 0x9F14;
		public const int MerchantCategoryCode                                            = 0x9F15;
		public const int MerchantIdentifier                                              = 0x9F16;
		public const int MerchantNameandLocation                                         = 0x9F4E;
		public const int PersonalIdentificationNumberPINTryCounter                       = 0x9F17;
		public const int PointofServicePOSEntryMode                                      = 0x9F39;
		public const int ProcessingOptionsDataObjectListPDOL                             = 0x9F38;
		public const int ResponseMessageTemplateFormat1                                  = 0x80;
		public const int ResponseMessageTemplateFormat2                                  = 0x77;
		public const int ServiceCode                                                     = 0x5F30;
		public const int ShortFileIdentifierSFI                                          = 0x88;
		public const int SignedDynamicApplicationData                                    = 0x9F4B;
		public const int SignedStaticApplicationData                                     = 0x93;
		public const int StaticDataAuthenticationTagList                                 = 0x9F4A;
		public const int TerminalCapabilities                                            = 0x9F33;
		public const int TerminalCountryCode                                             = 0x9F1A;
		public const int TerminalFloorLimit                                              = 0x9F1B;
		public const int TerminalIdentification                                          = 0x9F1C;
		public const int TerminalRiskManagementData                                      = 0x9F1D;
		public const int TerminalType                                                    = 0x9F35;
		public const int TerminalVerificationResults                                     = 0x95;
		public const int Track1DiscretionaryData                                         = 0x9F1F;
		public const int Track2DiscretionaryData                                         = 0x9F20;
		public const int Track2EquivalentData                                            = 0x57;
		public const int TransactionCertificateTCHashValue                               = 0x98;
		public const int TransactionCertificateDataObjectListTDOL                        = 0x97;
		public const int TransactionCurrencyCode                                         = 0x5F2A;
		public const int TransactionCurrencyExponent                                     = 0x5F36;
		public const int TransactionDate                                                 = 0x9A;
		public const int TransactionPersonalIdentificationNumberPINData                  = 0x99;
		public const int TransactionReferenceCurrencyCode                                = 0x9F3C;
		public const int TransactionReferenceCurrencyExponent                            = 0x9F3D;
		public const int TransactionSequenceCounter                                      = 0x9F41;
		public const int TransactionStatusInformation                                    = 0x9B;
		public const int TransactionTime                                                 = 0x9F21;
		public const int TransactionType                                                 = 0x9C;
		public const int UnpredictableNumber                                             = 0x9F37;
		public const int UpperConsecutiveOfflineLimit                                    = 0x9F23;
		/// <summary>
		/// This constant and the next are registered at the very end of the static constructor,
		/// after the main list.
		/// </summary>
		public const int IssuerScriptResults						 = 0x9F5B;
		public const int ApplicationSelectionFlag					 = 0xDF62;

		/// <summary>
		/// Holds the tag ids sorted in ascending order, because ShouldSendToFreeway runs
		/// Array.BinarySearch on them, and a binary search gives wrong answers on an unsorted
		/// array.
		/// </summary>
		private static readonly int[] FreewayTags; 

		/// <summary>
		/// Static field initializers run before this body, so _tagNames already exists when
		/// RegisterKnownTag is first called, even though the field is declared lower in the class.
		/// </summary>
		static ChipTags()
		{
			// GetFreewayTags reads only constants, so it does not depend on the registrations
			// below.
			FreewayTags = GetFreewayTags();

			// These locals are aliases for the single shared instances held by Formats. Every tag
			// given the same alias therefore shares one formatter object.
			IChipDataElementFormatter n2 = Formats.n2;
			IChipDataElementFormatter n3 = Formats.n3;
			IChipDataElementFormatter n6 = Formats.n6;
			IChipDataElementFormatter bin = Formats.b;
			IChipDataElementFormatter n12 = Formats.n12;
			IChipDataElementFormatter nvar = Formats.nvar;
			IChipDataElementFormatter an2 = Formats.an2;
			IChipDataElementFormatter ans = Formats.ans;
			IChipDataElementFormatter ansTrim = Formats.ans_trim;
			// Tags that get this formatter always display the same fixed sentence, whatever bytes
			// the element holds.
			IChipDataElementFormatter secret = ItsASecretToEverybody.Instance;

			// The two-argument overload stores a null formatter, so a caller of GetTagInfo gets a
			// ChipTagInfo with no formatter for tags like this one.
			RegisterKnownTag(AcquirerIdentifier, "Acquirer Identifier");
			RegisterKnownTag(AdditionalTerminalCapabilities, "Additional Terminal Capabilities");
			RegisterKnownTag(AmountAuthorisedBinary, "Amount, Authorised (Binary)", bin);
			RegisterKnownTag(AmountAuthorisedNumeric, "Amount, Authorised (Numeric)", n12);
			RegisterKnownTag(AmountOtherBinary, "Amount, Other (Binary)", bin);
			RegisterKnownTag(AmountOtherNumeric, "Amount, Other (Numeric)", n12);
			RegisterKnownTag(AmountReferenceCurrency, "Amount, Reference Currency");
			RegisterKnownTag(ApplicationCryptogram, "Application Cryptogram", bin);
			RegisterKnownTag(ApplicationCurrencyCode, "Application Currency Code", n3);
			RegisterKnownTag(ApplicationCurrencyExponent, "Application Currency Exponent");
			RegisterKnownTag(ApplicationDiscretionaryData, "Application Discretionary Data");
			RegisterKnownTag(ApplicationEffectiveDate, "Application Effective Date");
			RegisterKnownTag(ApplicationExpirationDate, "Application Expiration Date", n6);
			RegisterKnownTag(ApplicationFileLocatorAFL, "Application File Locator (AFL)");
			RegisterKnownTag(ApplicationIdentifierAIDcard, "Application Identifier (AID) - card", bin);
			RegisterKnownTag(ApplicationIdentifierAIDterminal, "Application Identifier (AID) - terminal", bin);
			RegisterKnownTag(ApplicationInterchangeProfile, "Application Interchange Profile", bin);
			RegisterKnownTag(ApplicationLabel, "Application Label", ans);
			RegisterKnownTag(ApplicationPreferredName, "Application Preferred Name", ans);
			// The account number is registered with the fixed-text formatter, so its digits are
			// never rendered through this table.
			RegisterKnownTag(ApplicationPrimaryAccountNumberPAN, "Application Primary Account Number (PAN)", secret);
			RegisterKnownTag(ApplicationPrimaryAccountNumberPANSequenceNumber, "Application Primary Account Number (PAN) Sequence Number", n2);
			RegisterKnownTag(ApplicationPriorityIndicator, "Application Priority Indicator");
			RegisterKnownTag(ApplicationReferenceCurrency, "Application Reference Currency", n3);
			RegisterKnownTag(ApplicationReferenceCurrencyExponent, "Application Reference Currency Exponent");
			RegisterKnownTag(ApplicationTemplate, "Application Template");
			RegisterKnownTag(ApplicationTransactionCounterATC, "Application Transaction Counter (ATC)", bin);
			RegisterKnownTag(ApplicationUsageControl, "Application Usage Control");
			RegisterKnownTag(ApplicationVersionNumber1, "Application Version Number (1)", bin);
			RegisterKnownTag(ApplicationVersionNumber2, "Application Version Number (2)", bin);
			RegisterKnownTag(AuthorisationCode, "Authorisation Code");
			RegisterKnownTag(AuthorisationResponseCode, "Authorisation Response Code", an2);
			RegisterKnownTag(BankIdentifierCodeBIC, "Bank Identifier Code (BIC)");
			RegisterKnownTag(CardRiskManagementDataObjectList1CDOL1, "Card Risk Management Data Object List 1 (CDOL1)");
			RegisterKnownTag(CardRiskManagementDataObjectList2CDOL2, "Card Risk Management Data Object List 2 (CDOL2)");
			RegisterKnownTag(CardholderName, "Cardholder Name", ansTrim);
			RegisterKnownTag(CardholderNameExtended, "Cardholder Name Extended", ansTrim);
			RegisterKnownTag(CardholderVerificationMethodCVMList, "Cardholder Verification Method (CVM) List");
			RegisterKnownTag(CardholderVerificationMethodCVMResults, "Cardholder Verification Method (CVM) Results", bin);
			RegisterKnownTag(CertificationAuthorityPublicKeyIndex1, "Certification Authority Public Key Index (1)");
			RegisterKnownTag(CertificationAuthorityPublicKeyIndex2, "Certification Authority Public Key Index (2)");
			RegisterKnownTag(CommandTemplate, "Command Template");
			// This tag is registered from a literal, because no named constant exists for it.
			RegisterKnownTag(0x9F53, "Consecutive Transaction Limit (International)");
			RegisterKnownTag(CryptogramInformationData, "Cryptogram Information Data", bin);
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
			RegisterKnownTag(IssuerActionCodeDefault, "Issuer Action Code - Default", bin);
			RegisterKnownTag(IssuerActionCodeDenial, "Issuer Action Code - Denial", bin);
			RegisterKnownTag(IssuerActionCodeOnline, "Issuer Action Code - Online", bin);
			RegisterKnownTag(IssuerApplicationData, "Issuer Application Data", bin);
			RegisterKnownTag(IssuerAuthenticationData, "Issuer Authentication Data");
			RegisterKnownTag(IssuerCodeTableIndex, "Issuer Code Table Index");
			RegisterKnownTag(IssuerCountryCode, "Issuer Country Code", n3);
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
			RegisterKnownTag(ServiceCode, "Service Code", n3);
			RegisterKnownTag(ShortFileIdentifierSFI, "Short File Identifier (SFI)");
			RegisterKnownTag(SignedDynamicApplicationData, "Signed Dynamic Application Data");
			RegisterKnownTag(SignedStaticApplicationData, "Signed Static Application Data");
			RegisterKnownTag(StaticDataAuthenticationTagList, "Static Data Authentication Tag List");
			RegisterKnownTag(TerminalCapabilities, "Terminal Capabilities");
			RegisterKnownTag(TerminalCountryCode, "Terminal Country Code", n3);
			RegisterKnownTag(TerminalFloorLimit, "Terminal Floor Limit", bin);
			RegisterKnownTag(TerminalIdentification, "Terminal Identification");
			RegisterKnownTag(TerminalRiskManagementData, "Terminal Risk Management Data");
			RegisterKnownTag(TerminalType, "Terminal Type");
			RegisterKnownTag(TerminalVerificationResults, "Terminal Verification Results", bin);
			RegisterKnownTag(Track1DiscretionaryData, "Track 1 Discretionary Data");
			RegisterKnownTag(Track2DiscretionaryData, "Track 2 Discretionary Data");
			// Track 2 data also gets the fixed-text formatter, not Track2EquivalentFormatter, so
			// the table never shows its contents.
			RegisterKnownTag(Track2EquivalentData, "Track 2 Equivalent Data", secret);
			RegisterKnownTag(TransactionCertificateTCHashValue, "Transaction Certificate (TC) Hash Value");
			RegisterKnownTag(TransactionCertificateDataObjectListTDOL, "Transaction Certificate Data Object List (TDOL)");
			RegisterKnownTag(TransactionCurrencyCode, "Transaction Currency Code", n3);
			// The exponent is shown as hex through the binary formatter. For example, a single
			// byte 0x02 displays as the hex of that byte rather than as a decimal digit.
			RegisterKnownTag(TransactionCurrencyExponent, "Transaction Currency Exponent", bin);
			RegisterKnownTag(TransactionDate, "Transaction Date", n6);
			RegisterKnownTag(TransactionPersonalIdentificationNumberPINData, "Transaction Personal Identification Number (PIN) Data");
			RegisterKnownTag(TransactionReferenceCurrencyCode, "Transaction Reference Currency Code", n3);
			RegisterKnownTag(TransactionReferenceCurrencyExponent, "Transaction Reference Currency Exponent", bin);
			// The sequence counter has no fixed digit count, so it uses the variable-length BCD
			// formatter, which works out the length from the bytes themselves.
			RegisterKnownTag(TransactionSequenceCounter, "Transaction Sequence Counter", nvar);
			RegisterKnownTag(TransactionStatusInformation, "Transaction Status Information", bin);
			RegisterKnownTag(TransactionTime, "Transaction Time");
			RegisterKnownTag(TransactionType, "Transaction Type", n2);
			RegisterKnownTag(UnpredictableNumber, "Unpredictable Number", bin);
			RegisterKnownTag(UpperConsecutiveOfflineLimit, "Upper Consecutive Offline Limit");
			// The private overload writes through the dictionary indexer. A tag registered twice
			// keeps whichever call comes last.
			RegisterKnownTag(ApplicationSelectionFlag, "Application Selection Flag");
			RegisterKnownTag(IssuerScriptResults, "Issuer Script Results");
		}

		/// <summary>
		/// Builds the list of tags that ShouldSendToFreeway accepts. Order within the literal does
		/// not matter, because the array is sorted before it is returned.
		/// </summary>
		private static int[] GetFreewayTags()
		{
			int[] tags = new int[] {
			             	IssuerScriptTemplate1,
							IssuerScriptTemplate2,
							ApplicationInterchangeProfile,
			             	DedicatedFileDFName,
			             	AuthorisationResponseCode,
			             	IssuerAuthenticationData,
			             	TerminalVerificationResults,
			             	TransactionDate,
			             	TransactionType,
			             	ApplicationExpirationDate,
			             	TransactionCurrencyCode,
			             	ApplicationPrimaryAccountNumberPANSequenceNumber,
			             	AmountAuthorisedNumeric,
			             	AmountOtherNumeric,
			             	ApplicationVersionNumber2,
			             	IssuerApplicationData,
			             	TerminalCountryCode,
			             	InterfaceDeviceIFDSerialNumber,
			             	ApplicationCryptogram,
			             	CryptogramInformationData,
			             	TerminalCapabilities,
			             	CardholderVerificationMethodCVMResults,
			             	TerminalType,
			             	ApplicationTransactionCounterATC,
			             	UnpredictableNumber,
			             	AdditionalTerminalCapabilities,
							TransactionSequenceCounter,
							IssuerScriptResults,
			             };

			// Sorting puts, for example, 0x57-range one-byte tags such as 0x71 and 0x72 before
			// every 0x9Fxx tag. This ascending order is what Array.BinarySearch requires.
			Array.Sort(tags);

			return tags;
		}

		/// <summary>
		/// Holds one shared instance of each standard formatter, plus a helper that turns padded
		/// BCD bytes into ASCII digit bytes.
		/// </summary>
		public static class Formats
		{
			/// <summary>
			/// Returns ASCII digit bytes, not a string: each input byte gives up to two digits,
			/// high nibble first, and output stops at the first low nibble equal to 0xF. For
			/// example, bytes 0x12 0x3F give a count of 3 and return the bytes for "123". A null
			/// element returns null.
			/// </summary>
			public static byte[] Decode_cn(ChipDataElement el)
			{
				if (el == null)
				{
					return null;
				}

				byte[] values = el.Value;
				// Starts from two digits per byte and drops one when the final low nibble is the
				// 0xF pad. This decides the length of buf before any digit is written.
				int count = values.Length * 2;

				// Only the last byte's low nibble is checked here. The loop below applies the same
				// 0xF test to every byte it visits.
				if ((values[values.Length - 1] & 0x0F) == 0x0F)
				{
					--count;
				}

				byte[] buf = new byte[count];
				int cursor = 0;

				foreach (byte b in el.Value)
				{
					byte nybble = (byte)((b >> 4) & 0x0F);

					// OR-ing a nibble into '0' (0x30) gives '0' to '9' for values 0 to 9. For
					// values 10 to 15 it gives the characters ':' to '?', and no check rejects
					// them here.
					buf[cursor++] = (byte)('0' | nybble);

					nybble = (byte)(b & 0x0F);

					// A low nibble of 0xF ends the digits, so anything after it in the value is
					// ignored.
					if (nybble == 0x0F)
					{
						break;
					}

					buf[cursor++] = (byte)('0' | nybble);
				}

				return buf;
			}
			
			/// <summary>
			/// Each BcdFormatter is built with its digit count. For example, _n12 expects 12 digits
			/// packed into 6 bytes.
			/// </summary>
			private static readonly BcdFormatter _n2 = new BcdFormatter(2);
			private static readonly BcdFormatter _n3 = new BcdFormatter(3);
			private static readonly BcdFormatter _n6 = new BcdFormatter(6);
			private static readonly BinFormatter _b = new BinFormatter();
			private static readonly BcdFormatter _n12 = new BcdFormatter(12);
			private static readonly BcdVarFormatter _nvar = new BcdVarFormatter();
			/// <summary>
			/// _an2 and _ans are set up identically, ASCII with no trimming. They are still
			/// separate instances, so a check on object identity would tell them apart.
			/// </summary>
			private static readonly TextFormatter _an2 = new TextFormatter(Encoding.ASCII);
			private static readonly TextFormatter _ans = new TextFormatter(Encoding.ASCII);
			/// <summary>
			/// This instance trims whitespace from both ends, which is why the cardholder name tags
			/// use it.
			/// </summary>
			private static readonly TextFormatter _ans_trim = new TextFormatter(Encoding.ASCII, true);

			/// <summary>
			/// Each property returns the same cached instance on every call. Formatters are
			/// therefore shared across every tag that registers them.
			/// </summary>
			public static IChipDataElementFormatter n2
			{
				get { return _n2; }
			}

			public static IChipDataElementFormatter n3
			{
				get { return _n3; }
			}

			public static IChipDataElementFormatter n6
			{
				get { return _n6; }
			}

			public static IChipDataElementFormatter b
			{
				get { return _b; }
			}

			public static IChipDataElementFormatter n12
			{
				get { return _n12; }
			}

			public static IChipDataElementFormatter nvar
			{
				get { return _nvar; }
			}

			public static IChipDataElementFormatter an2
			{
				get { return _an2; }
			}

			public static IChipDataElementFormatter ans
			{
				get { return _ans; }
			}

			public static IChipDataElementFormatter ans_trim
			{
				get { return _ans_trim; }
			}
			
		}

		/// <summary>
		/// Maps a tag id to its registered info. All access goes through lock (_tagNames), because
		/// the public RegisterKnownTag can change the table after the static constructor has
		/// finished.
		/// </summary>
		private static readonly Dictionary<int, ChipTagInfo> _tagNames = new Dictionary<int, ChipTagInfo>();

		/// <summary>
		/// Renders an element's bytes as text in the given encoding, with optional whitespace
		/// trimming, and reports its class as Text.
		/// </summary>
		public sealed class TextFormatter : IChipDataElementFormatter
		{
			private readonly Encoding _encoding;
			private readonly bool _trim;

			public TextFormatter(Encoding encoding) : this(encoding, false)
			{
			}

			/// <summary>
			/// A null encoding is rejected here, so GetStringValue never has to check it.
			/// </summary>
			public TextFormatter(Encoding encoding, bool trim)
			{
				if (encoding == null)
				{
					throw new ArgumentNullException("encoding");
				}

				_encoding = encoding;
				_trim = trim;
			}

			#region IChipDataElementFormatter Members

			public string GetStringValue(ChipDataElement element)
			{
				if (element == null)
				{
					throw new ArgumentNullException("element");
				}

				byte[] values = element.Value;

				// Decodes the whole Value array. With ASCII, bytes above 0x7F do not keep their
				// value in the result.
				string retVal = _encoding.GetString(values, 0, values.Length);

				if (_trim)
				{
					// String.Trim removes leading and trailing whitespace, so a name padded with
					// spaces, such as "SMITH  ", comes back as "SMITH".
					retVal = retVal.Trim();
				}

				return retVal;
			}

			public ChipDataElementFormatClass FormatClass
			{
				get { return ChipDataElementFormatClass.Text; }
			}

			#endregion
		}

		/// <summary>
		/// Formatter that ignores the element and returns one constant sentence. Its class is
		/// Unknown, and a single shared Instance is used.
		/// </summary>
		internal sealed class ItsASecretToEverybody : IChipDataElementFormatter
		{
			public static readonly ItsASecretToEverybody Instance = new ItsASecretToEverybody();

			public ChipDataElementFormatClass FormatClass
			{
				get { return ChipDataElementFormatClass.Unknown; }
			}

			public string GetStringValue(ChipDataElement element)
			{
				// The element is not read or checked for null, so even a null argument returns
				// this text.
				return "IT'S A SECRET TO EVERYBODY.";
			}
		}
		/// <summary>
		/// Decodes fixed-length packed BCD into a decimal string of exactly _len digits. It throws
		/// if the byte count is wrong, if any nibble is above 9, or if an odd-length value carries
		/// a nonzero pad nibble.
		/// </summary>
		public sealed class BcdFormatter : IChipDataElementFormatter
		{
			/// <summary>
			/// The number of decimal digits expected. The byte length is derived from it when a
			/// value is formatted.
			/// </summary>
			private readonly int _len;

			public BcdFormatter(int len)
			{
				_len = len;
			}

			private static void ThrowNonDecimalDigit()
			{
				throw new Exception("Non-decimal digit in BCD string");
			}

			private static char GetFirstDigit(byte b)
			{
				// Takes the high nibble and maps it to a character by OR-ing it with '0'. A result
				// above '9' shows the nibble was not a decimal digit.
				char retVal = (char)('0' | ((b >> 4) & 0x0F));

				return retVal;
			}

			private static char GetSecondDigit(byte b)
			{
				char retVal = (char)('0' | (b & 0x0F));

				return retVal;
			}

			#region IChipDataElementFormatter Members

			public string GetStringValue(ChipDataElement element)
			{
				if (element == null)
				{
					throw new ArgumentNullException("element");
				}

				byte[] values = element.Value;
				// Rounds up to whole bytes. For example, n3 gives (3 + 1) / 2 = 2 bytes, n6 gives
				// 3 bytes and n2 gives 1 byte.
				int expectedLen = (_len + 1) / 2;

				// Any length mismatch throws before a single digit is read, so a 3-byte value
				// passed to an n3 formatter fails with the byte counts in the message.
				if (expectedLen != values.Length)
				{
					throw new InvalidOperationException("Expected value to be " + expectedLen + " bytes, got " + values.Length + " bytes!");
				}

				StringBuilder sb = new StringBuilder(_len);
				int i = 0;

				// With an odd digit count, the first byte carries only one digit, in its low
				// nibble. For example, n3 with bytes 0x08 0x40 yields "8" here and then "40",
				// giving "840".
				if ((_len & 1) != 0)
				{
					byte b = values[0];

					// A first byte above 0x0F has a nonzero high nibble, which would be an extra
					// digit for an odd-length value, so it is rejected.
					if (b > 0x0F)
					{
						throw new InvalidOperationException("Length value is odd, but upper nybble of first byte is nonzero");
					}

					char digit = GetSecondDigit(b);

					if (digit > '9')
					{
						ThrowNonDecimalDigit();
						return null;
					}

					sb.Append(digit);
					++i;
				}

				// Every byte from here on holds two digits, high nibble first. Together with the
				// odd-length step, this gives exactly _len characters.
				while (i < values.Length)
				{
					byte b = values[i];

					char digit = GetFirstDigit(b);

					if (digit > '9')
					{
						ThrowNonDecimalDigit();
						return null;
					}

					sb.Append(digit);

					digit = GetSecondDigit(b);

					if (digit > '9')
					{
						ThrowNonDecimalDigit();
						return null;
					}

					sb.Append(digit);
					++i;
				}

				return sb.ToString();
			}

			public ChipDataElementFormatClass FormatClass
			{
				get { return ChipDataElementFormatClass.Bcd; }
			}

			#endregion
		}

		/// <summary>
		/// Decodes packed BCD of any length, allowing a single trailing 0xF pad. Nibbles above 9
		/// anywhere else throw.
		/// </summary>
		public sealed class BcdVarFormatter : IChipDataElementFormatter
		{
			public BcdVarFormatter()
			{
			}

			private static void ThrowNonDecimalDigit()
			{
				throw new Exception("Non-decimal digit in BCD string");
			}

			private static char GetFirstDigit(byte b)
			{
				char retVal = (char)('0' | ((b >> 4) & 0x0F));

				return retVal;
			}

			private static char GetSecondDigit(byte b)
			{
				char retVal = (char)('0' | (b & 0x0F));

				return retVal;
			}

			#region IChipDataElementFormatter Members

			public string GetStringValue(ChipDataElement element)
			{
				if (element == null)
				{
					throw new ArgumentNullException("element");
				}

				byte[] values = element.Value;
				// Expects two digits per byte, or one fewer when the last low nibble is 0xF. For
				// example, bytes 0x00 0x12 0x3F give 5 digits, "00123".
				int expectedLen = values.Length * 2;

				// An empty Value makes this index -1, and that throws before any digit is
				// produced.
				if ((values[values.Length - 1] & 0x0F) == 0x0F)
				{
					--expectedLen;
				}

				StringBuilder sb = new StringBuilder(expectedLen);

				for (int i = 0; i < values.Length; ++i)
				{
					byte b = values[i];

					char digit = GetFirstDigit(b);

					if (digit > '9')
					{
						ThrowNonDecimalDigit();
						return null;
					}

					sb.Append(digit);

					digit = GetSecondDigit(b);

					// A low nibble of 0xF maps to '?' (0x3F). It is accepted only when the builder
					// already holds the expected digit count, which happens only at the final byte
					// of a padded value. Everywhere else it falls through to the throw.
					if (digit == '?' && sb.Length == expectedLen)
					{
						break;
					}

					if (digit > '9')
					{
						ThrowNonDecimalDigit();
						return null;
					}

					sb.Append(digit);
				}

				return sb.ToString();
			}

			public ChipDataElementFormatClass FormatClass
			{
				get { return ChipDataElementFormatClass.Bcd; }
			}

			#endregion
		}

		/// <summary>
		/// Shows the element's bytes as hex through HexUtil.HexFromBytes and reports its class as
		/// Binary.
		/// </summary>
		public sealed class BinFormatter : IChipDataElementFormatter
		{
			public BinFormatter()
			{
			}

			#region IChipDataElementFormatter Members

			public string GetStringValue(ChipDataElement element)
			{
				if (element == null)
				{
					throw new ArgumentNullException("element");
				}

				byte[] values = element.Value;

				return HexUtil.HexFromBytes(values);
			}

			public ChipDataElementFormatClass FormatClass
			{
				get { return ChipDataElementFormatClass.Binary; }
			}

			#endregion
		}

		/// <summary>
		/// Renders Track 2 equivalent bytes as characters two nibbles per byte, through a single
		/// shared Instance.
		/// </summary>
		public sealed class Track2EquivalentFormatter : IChipDataElementFormatter
		{
			public static readonly IChipDataElementFormatter Instance = new Track2EquivalentFormatter();

			private static string FormatTrack2Equivalent(ChipDataElement el)
			{
				StringBuilder sb = new StringBuilder();

				foreach (byte b in el.Value)
				{
					// No nibble is validated here. A separator nibble 0xD becomes '=' (0x3D), and
					// a 0xF pad becomes '?', through the same '0' OR mapping.
					sb.Append((char)('0' | ((b >> 4) & 0x0F)));
					sb.Append((char)('0' | (b & 0x0F)));
				}

				// Removes one trailing '?' unless the text starts with ';' (nibble 0xB). For
				// example, bytes 0x12 0x3F give "123?", which becomes "123". An empty value is
				// returned unchanged.
				if (sb.Length > 0 && sb[0] != ';' && sb[sb.Length - 1] == '?')
				{
					--sb.Length;
				}

				return sb.ToString();
			}

			#region IChipDataElementFormatter Members

			public string GetStringValue(ChipDataElement element)
			{
				if (element == null)
				{
					throw new ArgumentNullException("element");
				}

				return FormatTrack2Equivalent(element);
			}

			public ChipDataElementFormatClass FormatClass
			{
				get { return ChipDataElementFormatClass.Track2; }
			}

			#endregion
		}

		/// <summary>
		/// Returns true only for tags in the sorted FreewayTags array. Any tag that is missing,
		/// including registered ones, returns false.
		/// </summary>
		internal static bool ShouldSendToFreeway(int tagId)
		{
			return Array.BinarySearch(FreewayTags, tagId) >= 0;
		}

		/// <summary>
		/// Registration without a formatter, for use by the static constructor, storing null in its
		/// place.
		/// </summary>
		private static void RegisterKnownTag(int tagId, string tagName)
		{
			RegisterKnownTag(tagId, tagName, null);
		}

		/// <summary>
		/// Unconditionally overwrites any existing entry for tagId under the table lock.
		/// </summary>
		private static void RegisterKnownTag(int tagId, string tagName, IChipDataElementFormatter formatter)
		{
			lock (_tagNames)
			{
				_tagNames[tagId] = new ChipTagInfo(tagId, tagName, formatter);
			}
		}

		/// <summary>
		/// Registers a tag name and optional formatter with the system.
		/// </summary>
		/// <param name="tagId">The tag id to register.</param>
		/// <param name="tagName">The name to refer to this tag by.</param>
		/// <param name="formatter">An optional formatter to use when displaying the element.</param>
		/// <param name="replace"><c>true</c> to replace any existing tag registration, <c>false</c> to leave it.</param>
		/// <returns><c>true</c> if there was an existing tag registration, <c>false</c> otherwise.</returns>
		public static bool RegisterKnownTag(int tagId, string tagName, IChipDataElementFormatter formatter, bool replace)
		{
			// The lookup and the conditional write happen inside one lock, so no other
			// registration can slip in between the check and the store.
			ChipTagInfo oldTag;
			bool retVal;

			lock (_tagNames)
			{
				retVal = _tagNames.TryGetValue(tagId, out oldTag);

				// A new tag is always stored. An existing tag is overwritten only when replace is
				// true, and the return value still reports that it existed either way.
				if (!retVal || replace)
				{
					_tagNames[tagId] = new ChipTagInfo(tagId, tagName, formatter);
				}
			}

			return retVal;
		}

		/// <summary>
		/// Returns the registered info for tagId. For an unknown tag it returns a new ChipTagInfo
		/// with null name and formatter when synth is true, and null otherwise.
		/// </summary>
		public static ChipTagInfo GetTagInfo(int tagId, bool synth)
		{
			ChipTagInfo info;

			lock (_tagNames)
			{
				// When TryGetValue fails it sets info to null, so with synth false the method
				// returns null.
				if (_tagNames.TryGetValue(tagId, out info))
				{
					return info;
				}
			}

			// The synthesized entry is not added to the table, so each call for an unknown tag
			// builds a new object.
			if (synth)
			{
				info = new ChipTagInfo(tagId, null, null);
			}

			return info;
		}

		/// <summary>
		/// Passes synth as false, so an unregistered tag gives null rather than a synthesized
		/// entry.
		/// </summary>
		public static string GetTagName(int tagId)
		{
			ChipTagInfo info = GetTagInfo(tagId, false);

			// A null here means the tag was never registered. A registered tag's name is returned
			// as stored.
			if (info != null)
			{
				return info.TagName;
			}

			return null;
		}
	}
}
