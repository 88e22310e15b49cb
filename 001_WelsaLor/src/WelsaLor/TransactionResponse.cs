/*
 * Holds one transaction response as public properties, most tagged with a FieldName key, plus the
 * hooks XmlSerializer uses when writing it as XML. ReceiptChipData is not written directly.
 * _Xml_ReceiptChipData writes it as Base64 through SerializeReceiptChipData, and
 * DeserializeReceiptChipData turns such text back into a ChipData. The ShouldSerialize methods and
 * the DefaultValue on ChipDecline drop elements that carry no value. Clone gives a shallow copy
 * that shares referenced objects with the original.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using WelsaLor.Meta;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using WelsaLor;

namespace WelsaLor
{
    [MessageStructure("POITRANS_RSP")]
    [Serializable]
    public class TransactionResponse : ResponseBase
    {
        /// <summary>
        /// These backing fields are read and written only through their matching properties, which
        /// add no checks or conversion.
        /// </summary>
        private string _merchantReferenceCode;
        private string _checkNumber;
        private decimal? _partialApproval;
        private decimal? _accountBalance;

        /// <summary>
        /// A public field, not a property: XmlIgnore keeps it out of XML and Browsable(false) hides
        /// it from property grids. Clone copies only the reference, so both copies share the same
        /// object.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public MsrLib.ISigCapData SigCapDataObject = null;

        /// <summary>
        /// XmlIgnore leaves this out of XML output, so its value does not survive an XML round
        /// trip.
        /// </summary>
        [XmlIgnore]
        public bool IsFromSynolix;

        public TransactionResponse()
        {
        }

        [FieldName("requestId")]
        public string RequestId { get; set; }

        [FieldName("prevRequestId")]
        public string PrevRequestId { get; set; }

        [FieldName("accountBalance")]
        public decimal? AccountBalance
        {
            get { return _accountBalance; }
            set { _accountBalance = value; }
        }

        [FieldName("partialApproval")]
        public decimal? PartialApproval
        {
            get { return _partialApproval; }
            set { _partialApproval = value; }
        }

        [FieldName("partialAmount")]
        public string PartialAmount { get; set; }

        [FieldName("amount")]
        public decimal ApprovedAmount { get; set; }

        [FieldName("maskedCard")]
        public string MaskedCardNumber { get; set; }

        [FieldName("authCode")]
        public string ApprovalCode { get; set; }

        [FieldName("cardType")]
        public int CardTypeCode { get; set; }

        [FieldName("token")]
        public string Token { get; set; }

        [FieldName("cardExp")]
        public string ExpiryDate { get; set; }

        [FieldName("useDcc")]
        public bool DccElected { get; set; }

        [FieldName("authAndCaptureOnly")]
        public bool authAndCaptureOnly { get; set; }

        [FieldName("exchangeRate")]
        public string ExchangeRate { get; set; }

        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }

        [FieldName("foreignAmount")]
        public string ForeignAmount { get; set; }

        [FieldName("margin")]
        public string Margin { get; set; }

        [FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode
        {
            get { return _merchantReferenceCode; }
            set { _merchantReferenceCode = value; }
        }

        /// <summary>
        /// Tagged with the key invoiceNumber rather than a key matching the property's own name.
        /// </summary>
        [FieldName("invoiceNumber")]
        public string CheckNumber
        {
            get { return _checkNumber; }
            set { _checkNumber = value; }
        }

        [FieldName("sigCaptured")]
        public bool SigCaptured { get; set; }

        [FieldName("entryMode")]
        public string EntryMode { get; set; }

        [FieldName("originalchipData")]
        public string OriginalChipData { get; set; }

        [FieldName("chipData")]
        public string ChipData { get; set; }

        [FieldName("signature")]
        public string Signature { get; set; }

        [FieldName("network")]
        public string Network { get; set; }

        [FieldName("requestType")]
        public string RequestType { get; set; }

        [FieldName("batchNumOrBusinessDate")]
        public string BatchNumOrBusinessDate { get; set; }

        [FieldName("printFlag")]
        public string PrintFlag { get; set; }

        [FieldName("promptMessage")]
        public string PromptMessage { get; set; }

        /// <summary>
        /// The two method names are plain strings that must match the static methods below, so
        /// renaming either method means changing them here too. XmlIgnore stops XmlSerializer from
        /// writing the ChipData object itself, and _Xml_ReceiptChipData writes it in its place.
        /// </summary>
        [FieldName("receiptChipData", SerializeMethod = "SerializeReceiptChipData", DeserializeMethod = "DeserializeReceiptChipData")]
        [XmlIgnore]
        public ChipData ReceiptChipData { get; set; }

        /// <summary>
        /// XmlSerializer writes only public properties that have both get and set, so the empty
        /// setter lets the getter's Base64 text appear under receiptChipData. On reading, the value
        /// passed in is discarded and ReceiptChipData is left as it was.
        /// </summary>
        [XmlElement("receiptChipData")]
        public string _Xml_ReceiptChipData
        {
            get { return SerializeReceiptChipData(ReceiptChipData); }
            set { }
        }

        public static string SerializeReceiptChipData(ChipData value)
        {
            // Casting to object makes this a plain reference check that bypasses any == overload
            // on ChipData. A null or empty ChipData yields null, and XmlSerializer omits a null
            // string rather than writing an empty element.
            if ((object)value == null || value.Count == 0)
                return null;

            // For example, serialized bytes 01 02 03 come out as "AQID".
            byte[] data = value.Serialize();
            return Convert.ToBase64String(data);
        }

        public static bool DeserializeReceiptChipData(string value, out ChipData result)
        {
            // Null input means no chip data, so result is null and the call still reports success.
            if (value == null)
            {
                result = null;
                return true;
            }

            // Text that is not valid Base64 makes FromBase64String throw FormatException instead
            // of returning false, so every path that completes returns true.
            byte[] data = Convert.FromBase64String(value);
            result = new ChipData(data);
            return true;
        }

        [FieldName("nameOnCard")]
        public string NameOnCard { get; set; }

        /// <summary>
        /// Unlike its neighbours, this property has no FieldName key.
        /// </summary>
        public string CardIssuerName { get; set; }

        [FieldName("cardData")]
        public string CardData { get; set; }

        [FieldName("tokenExpiration")]
        public string TokenExpiration { get; set; }

        [FieldName("avsCode")]
        public string AvsCode { get; set; }

        [FieldName("avsCodeRaw")]
        public string AvsCodeRaw { get; set; }

        [FieldName("cvCode")]
        public string CvCode { get; set; }

        [FieldName("cvCodeRaw")]
        public string CvCodeRaw { get; set; }

        [FieldName("dCCDisclaimer")]
        public string DCCDisclaimer { get; set; }

        [FieldName("EncMode")]
        public string EncMode { get; set; }

        [FieldName("MsrType")]
        public string MsrType { get; set; }

        [FieldName("Track1")]
        public string Track1 { get; set; }

        [FieldName("Track1e")]
        public string Track1e { get; set; }

        [FieldName("Track1m")]
        public string Track1m { get; set; }

        [FieldName("Track1len")]
        public string Track1len { get; set; }

        [FieldName("Track2")]
        public string Track2 { get; set; }

        [FieldName("Track2e")]
        public string Track2e { get; set; }

        [FieldName("Track2m")]
        public string Track2m { get; set; }

        [FieldName("Track2len")]
        public string Track2len { get; set; }

        [FieldName("Tracke")]
        public string Tracke { get; set; }

        [FieldName("TrackKsn")]
        public string TrackKsn { get; set; }

        [FieldName("receiptMessage")]
        public string ReceiptMessage { get; set; }

        /// <summary>
        /// XmlSerializer omits a value equal to its DefaultValue, so false is never written and
        /// only true appears in output.
        /// </summary>
        [FieldName("chipaac")]
        [DefaultValue(false)]
        public bool ChipDecline { get; set; }

        [FieldName("tacdn")]
        public string TACDenial { get; set; }

        [FieldName("taco")]
        public string TACOnline { get; set; }

        [FieldName("tacdf")]
        public string TACDefault { get; set; }

        [FieldName("pinVerified")]
        public bool? PinVerified { get; set; }
        /// <summary>
        /// XmlSerializer calls ShouldSerializeX before writing X. This method and the nullable ones
        /// below return HasValue, so a null is left out instead of written as an empty element.
        /// </summary>
        public bool ShouldSerializePinVerified() { return PinVerified.HasValue; }

        [FieldName("sigRequired")]
        public bool? SignatureRequired { get; set; }
        /// <summary>
        /// EditorBrowsable Never hides this helper from IntelliSense, but it stays public so
        /// XmlSerializer can still find it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeSignatureRequired() { return SignatureRequired.HasValue; }

        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeTipAmount() { return TipAmount.HasValue; }

        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeCashBackAmount() { return CashBackAmount.HasValue; }

        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }
        /// <summary>
        /// The element is left out only when the format is RawSignatureData; any other value is
        /// written.
        /// </summary>
        public bool ShouldSerializeSignatureFormat() { return SignatureFormat != SignatureFormatType.RawSignatureData; }

        public TransactionResponse Clone()
        {
            // MemberwiseClone copies each field one for one. Value fields and immutable strings
            // end up independent, but ReceiptChipData and SigCapDataObject point at the same
            // objects in both copies, so changing their contents shows in both.
            return (TransactionResponse)MemberwiseClone();
        }
    }
}
