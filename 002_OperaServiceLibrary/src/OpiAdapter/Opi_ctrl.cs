/*
 * Defines the OpiAdapter's coded values as enums that XmlSerializer writes and reads through fixed
 * short codes given by XmlEnum, plus a read-only set of transaction fields. The codes exist only
 * in those attributes. Each enum's integer values follow declaration order from Unknown at zero,
 * so a member's number and its code differ. When turning these values into codes, go through XML
 * serialization or member names, not integer casts. Deserializing a code that an enum does not
 * list fails.
 */
using WelsaLor;
using System;
using System.Xml.Serialization;

using OperaServiceLibrary.NordaRex;
using OperaServiceLibrary.ReceiptData;
using MsrLib.Logging;

using MPOSResponse     = WelsaLor.POSResponse;
using MTransactionRequest = WelsaLor.TransactionRequest;
using MTransactionResponse = WelsaLor.TransactionResponse;
using MMessage         = OperaServiceLibrary.NordaRex.IMessage;
using MLogEntry        = WelsaLor.Utilities.LogEntry;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// Unknown serializes as "X" and, being first, is the zero default, so an unset field is
    /// written as "X".
    /// </summary>
    [Serializable]
    public enum CardPresent
    {
        [XmlEnum("X")] Unknown,
        [XmlEnum("1")] CardPresent,
        [XmlEnum("2")] MOTO,
        [XmlEnum("3")] RecurringMOTO,
        [XmlEnum("4")] InstallmentMOTO,
    }

    /// <summary>
    /// XmlEnum values are three-digit ISO 4217 numeric codes, with "XXX" for Unknown. The integer
    /// values are positions, not those codes: USD is 16 but serializes as "840".
    /// </summary>
    [Serializable]
    public enum CurrencyCode
    {
        /// <summary>
        /// Unknown is the zero default, so an unset currency serializes as "XXX".
        /// </summary>
        [XmlEnum("XXX")] Unknown,
        [XmlEnum("036")] AUD,
        [XmlEnum("156")] CNY,
        [XmlEnum("124")] CAD,
        [XmlEnum("276")] DEM,
        [XmlEnum("978")] EUR,
        [XmlEnum("250")] FRF,
        [XmlEnum("344")] HKD,
        [XmlEnum("410")] KRW,
        [XmlEnum("446")] MOP,
        [XmlEnum("901")] TWD,
        [XmlEnum("554")] NZD,
        [XmlEnum("608")] PHP,
        [XmlEnum("702")] SGD,
        [XmlEnum("764")] THB,
        [XmlEnum("826")] GBP,
        [XmlEnum("840")] USD,
        [XmlEnum("484")] MXN,
    }

    /// <summary>
    /// Codes start at "00" while integers start at Unknown = 0, so each number is one past its
    /// code: Manual is 3 and serializes as "02".
    /// </summary>
    [Serializable]
    public enum EntryMode
    {
        [XmlEnum("XX")] Unknown,
        [XmlEnum("00")] EMVFallback,
        [XmlEnum("01")] SwipingWithoutPIN,
        [XmlEnum("02")] Manual,
        [XmlEnum("03")] SwipingWithPIN,
        [XmlEnum("04")] EMVWithoutPIN,
        [XmlEnum("05")] EMVWithOfflinePIN,
        [XmlEnum("06")] EMVWithOnlinePIN,
        [XmlEnum("07")] ProximityViaMagneticStripe,
        [XmlEnum("08")] ProximityViaICC,
        [XmlEnum("09")] Others,
    }

    /// <summary>
    /// Codes 14 and 15 are absent, so integers and codes drift apart: UKDM is 15 but serializes as
    /// "16". The aliases at the end carry the same integers as the members they name, so
    /// IssuerId.VisaCredit == IssuerId.VISA is true, and VisaDebit is VISADebit, integer 17,
    /// written "18".
    /// </summary>
    [Serializable]
    public enum IssuerId
    {
        [XmlEnum("XX")] Unknown,
        [XmlEnum("00")] LocalDebit,
        [XmlEnum("01")] VISA,
        [XmlEnum("02")] MasterCard,
        [XmlEnum("03")] AmericanExpress,
        [XmlEnum("04")] DinersClub,
        [XmlEnum("05")] JCB,
        [XmlEnum("06")] CUP,
        [XmlEnum("07")] PrivateLabelCard,
        [XmlEnum("08")] Others,
        [XmlEnum("09")] CUPDebit,
        [XmlEnum("10")] DebitSMS,
        [XmlEnum("11")] BankCard,
        [XmlEnum("12")] Discover,
        [XmlEnum("13")] PayPal,
        [XmlEnum("16")] UKDM,
        [XmlEnum("17")] VISAElectron,
        [XmlEnum("18")] VISADebit,
        [XmlEnum("19")] Maestro,
        [XmlEnum("20")] VPay,
        [XmlEnum("21")] Alliance,
        [XmlEnum("22")] ECChip,
        [XmlEnum("23")] GiroCard,
        [XmlEnum("24")] MasterCardDebit,
        // Credit/debit names the adapter uses for the codes above.
        MasterCardCredit = MasterCard,
        VisaCredit = VISA,
        VisaDebit = VISADebit,
        ChinaUnionPayCredit = CUP,
        ChinaUnionPayDebit = CUPDebit,
    }

    /// <summary>
    /// Codes have gaps, such as no "20" or "32", and end with the letter codes P2, P3 and PT.
    /// Integers are positions, so TransactionApproved is 1 while its code is "00".
    /// </summary>
    [Serializable]
    public enum ResponseCode
    {
        /// <summary>
        /// Unknown, written "XX", is what an unset response code serializes as.
        /// </summary>
        [XmlEnum("XX")] Unknown,
        [XmlEnum("00")] TransactionApproved,
        [XmlEnum("01")] ReferToIssuer,
        [XmlEnum("02")] ReferToIssuerSpecial,
        [XmlEnum("03")] NoMerchant,
        [XmlEnum("04")] PickUpCard,
        [XmlEnum("05")] DoNotHonor,
        [XmlEnum("06")] Error,
        [XmlEnum("07")] PickUpCardSpecial,
        [XmlEnum("08")] HonorWithIdentification,
        [XmlEnum("09")] RequestInProgress,
        [XmlEnum("10")] ApprovedForPartialAmount,
        [XmlEnum("11")] ApprovedVIP,
        [XmlEnum("12")] InvalidTransaction,
        [XmlEnum("13")] InvalidAmount,
        [XmlEnum("14")] InvalidCardNumber,
        [XmlEnum("15")] NoIssuer,
        [XmlEnum("16")] ApprovedUpdateTrack3,
        [XmlEnum("17")] DeviceNotRegistered,
        [XmlEnum("18")] UserNotFound,
        [XmlEnum("19")] ReenterLastTransaction,
        [XmlEnum("21")] NoActionTaken,
        [XmlEnum("22")] SuspectedMalfunction,
        [XmlEnum("23")] UnacceptableTransactionFee,
        [XmlEnum("24")] NoOpenCheckOnThisTable,
        [XmlEnum("25")] UnableToLocateRecordOnFile,
        [XmlEnum("26")] CheckIsOpened,
        [XmlEnum("27")] UserNotLoginYet,
        [XmlEnum("28")] AlreadyPaid,
        [XmlEnum("29")] NoPrivilegeToPerformRefund,
        [XmlEnum("30")] FormatError,
        [XmlEnum("31")] BankNotSupportedBySwitch,
        [XmlEnum("33")] ExpiredCardCapture,
        [XmlEnum("34")] SuspectedFraudRetainCard,
        [XmlEnum("35")] CardAcceptorContactAcquirerRetainCard,
        [XmlEnum("36")] RestrictedCardRetainCard,
        [XmlEnum("37")] ContactAcquirerSecurityDepartmentRetainCard,
        [XmlEnum("38")] PINTriesExceededCapture,
        [XmlEnum("39")] NoCreditAccount,
        [XmlEnum("40")] FunctionNotSupported,
        [XmlEnum("41")] LostCard,
        [XmlEnum("42")] NoUniversalAccount,
        [XmlEnum("43")] StolenCard,
        [XmlEnum("44")] NoInvestmentAccount,
        [XmlEnum("45")] PostingFailure,
        [XmlEnum("51")] InsufficientFunds,
        [XmlEnum("52")] NoCheckAccount,
        [XmlEnum("53")] NoSavingsAccount,
        [XmlEnum("54")] ExpiredCard,
        [XmlEnum("55")] IncorrectPIN,
        [XmlEnum("56")] NoCardRecord,
        [XmlEnum("57")] FunctionNotPermittedToCardholder,
        [XmlEnum("58")] FunctionNotPermittedToTerminal,
        [XmlEnum("59")] SuspectedFraud,
        [XmlEnum("60")] AcceptorContactAcquirer,
        [XmlEnum("61")] ExceedsWithdrawalLimit,
        [XmlEnum("62")] RestrictedCard,
        [XmlEnum("63")] SecurityViolation,
        [XmlEnum("64")] OriginalAmountIncorrect,
        [XmlEnum("66")] AcceptorContactAcquirerSecurity,
        [XmlEnum("67")] CaptureCard,
        [XmlEnum("75")] PINTriesExceeded,
        [XmlEnum("82")] CVVValidationError,
        [XmlEnum("90")] CutoffInProgress,
        [XmlEnum("91")] HostOrSwitchUnavailable,
        [XmlEnum("92")] UnableToRouteTransaction,
        [XmlEnum("93")] CannotCompleteViolationOfTheLAW,
        [XmlEnum("94")] DuplicateTransaction,
        [XmlEnum("96")] SystemError,
        [XmlEnum("P2")] ReadCardError,
        [XmlEnum("P3")] UserCancel,
        [XmlEnum("PT")] ReservedForTerminal,
    }

    /// <summary>
    /// Members are not in code order and integers follow declaration, so Purchase is 5 but
    /// serializes as "01".
    /// </summary>
    [Serializable]
    public enum TransType
    {
        [XmlEnum("XX")] Unknown,
        [XmlEnum("05")] PreAuthorization,
        [XmlEnum("37")] ManualAuthorization,
        [XmlEnum("06")] TopupAuthorization,
        [XmlEnum("16")] ReleaseAuthorization,
        [XmlEnum("01")] Purchase,
        [XmlEnum("02")] SaleAndCash,
        [XmlEnum("07")] SaleCompletion,
        [XmlEnum("12")] SaleAdjustment,
        [XmlEnum("03")] Refund,
        [XmlEnum("08")] Void,
        [XmlEnum("39")] VoidOfRefund,
        [XmlEnum("04")] Reversal,
        [XmlEnum("20")] TransInq,
        [XmlEnum("27")] BalanceInq,
        [XmlEnum("10")] Settlement,
        [XmlEnum("23")] GetToken,
        [XmlEnum("25")] GetTokenBulk,
        [XmlEnum("26")] GetPAN,
    }
}

namespace OperaServiceLibrary
{
    /// <summary>
    /// Read-only transaction fields. The amounts come as a string Authamount and a decimal
    /// FloorLimit, so comparing them needs parsing first.
    /// </summary>
    public interface IMicrosTransactionData
    {
        string MerchantId { get; }
        string RevenueCenterNumber { get; }
        string AuthCode { get; }
        string Authamount { get; }
        string CheckNumber { get; }
        string MicrosTokenCardNumber { get; }
        string ExpDate { get; }
        string Last4 { get; }
        string RequestID { get; }
        decimal FloorLimit { get; }
        BatchedStatus BatchStatus { get; }
    }
}
