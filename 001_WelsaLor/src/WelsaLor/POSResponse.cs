using System;
using System.ComponentModel;
using System.Xml.Serialization;
using WelsaLor.Meta;

namespace WelsaLor
{
    /// <summary>
    /// Unified POS response. Contains the most common fields used in standard authorization
    /// and token operations. 
    /// </summary>
    [Serializable]
    [MessageStructure("POS_RSP")]
    public class POSResponse : ResponseBase
    {
        /// <summary>
        /// Optional propagation of GUID from request.
        /// </summary>
        [FieldName("requestGuid")]
        public Guid? RequestGuid { get; set; }

        /// <summary>
        /// Indicates whether the <see cref="RequestGuid"/> should be serialized (for
        /// simplified POS implementations).
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeRequestGuid()
        {
            // Returning false leaves requestGuid out of the serialized message altogether, so
            // simpler POS clients never see a null GUID element.
            return RequestGuid.HasValue;
        }

        /// <summary>
        /// Transaction ID (list of allowed characters and maximal length are MMS specific).
        /// </summary>
        [FieldName("transactionId")]
        public string TransactionId { get; set; }

        /// <summary>
        /// RID of authorization transaction.
        /// <remarks>
        /// Required for Token requests, in the case of linked operations and also
        /// for follow-up capture request for Mastercard purchase card transaction.
        /// </remarks>
        /// </summary>
        [FieldName("requestId")]
        public string RequestId { get; set; }

        /// <summary>
        /// When the request id will be changed after performing the request, the 'prevRequestId'
        /// will contain the previous request id. The purpose is to still be able to reference
        /// previous transaction using the same request id even if it changed (i.e. follow-up).
        /// </summary>
        [FieldName("prevRequestId")]
        public string PrevRequestId { get; set; }

        /// <summary>
        /// Returned value on Balance Inquiries of debit cards.
        /// </summary>
        [FieldName("accountBalance")]
        public decimal? AccountBalance { get; set; }

        /// <summary>
        /// Indicates whether the <see cref="AccountBalance"/> should be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeAccountBalance()
        {
            // The serializer finds this method by its ShouldSerialize name pattern. Renaming
            // either the property or the method quietly breaks the link, and a null balance would
            // then be written out.
            return AccountBalance.HasValue;
        }


        /// <summary>
        ///  Amount approved in transaction (with '.' decimal point).
        /// <remarks>
        /// This amount may be lower than the amount that was requested, in which case
        /// remaining part should be collected using alternative payment method. 
        /// </remarks>
        /// </summary>
        [FieldName("approvedAmount")]
        public decimal ApprovedAmount { get; set; }

        /// <summary>
        /// Approval code received from processor.
        /// <remarks>
        /// Alphanumerical indication of approval status of the authorization.
        /// </remarks>
        /// </summary>
        [FieldName("approvalCode")]
        public string ApprovalCode { get; set; }

        /// <summary>
        ///  Token related to a certain credit card.
        /// <remarks>
        /// Token can be received as an output of this request as requested by POS or received as
        /// input if Token action is specified. 48 characters max.
        /// </remarks>
        /// </summary>
        [FieldName("token")]
        public string Token { get; set; }

        /// <summary>
        /// Card number as received from processor (may be masked).
        /// </summary>
        [FieldName("maskedCardNumber")]
        public string MaskedCardNumber { get; set; }

        /// <summary>
        /// Card brand name "VISA", "MasterCard", "JCB", "DinerClub", "AmericanExpress", "China UnionPay"
        /// </summary>
        [FieldName("cardType")]
        public string CardType { get; set; }

        /// <summary>
        /// Card holder's name as received from card magnetic stripe.
        /// </summary>
        [FieldName("nameOnCard")]
        public string NameOnCard { get; set; }

        /// <summary>
        /// Obsolete.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("IssuerName")]
        public string IssuerName { get; set; }

        /// <summary>
        /// Card expiration date returned from processor.
        /// <remarks>
        /// For DCC enquiry, this contains error reason code, i.e. "0001".. "0010" or blank.
        /// </remarks>
        /// </summary>
        [FieldName("expiryDate")]
        public string ExpiryDate { get; set; }

        /// <summary>
        /// POS provided reference code for transaction (i.e. table no).
        /// </summary>
        [FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode { get; set; }

        /// <summary>
        /// EMV related tags as a single string.
        /// </summary>
        [FieldName("emvTagData")]
        [Browsable(false)]
        public string EmvTagData { get; set; }

        /// <summary>
        /// Exchange rate.
        /// </summary>
        [FieldName("exchangeRate")]
        public string ExchangeRate { get; set; }

        /// <summary>
        /// Foreign currency alpha code.
        /// </summary>
        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }

        /// <summary>
        /// Foreign currency ISO number.
        /// </summary>
        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        /// <summary>
        /// Foreign amount.
        /// </summary>
        [FieldName("foreignAmount")]
        public string ForeignAmount { get; set; }

        /// <summary>
        /// Margin.
        /// </summary>
        [FieldName("margin")]
        public string Margin { get; set; }

        /// <summary>
        /// Rate source.
        /// </summary>
        [FieldName("rateSource")]
        public string RateSource { get; set; }

        /// <summary>
        /// Rete lifetime.
        /// </summary>
        [FieldName("rateLifetime")]
        public string RateLifetime { get; set; }

        /// <summary>
        /// Signature data.
        /// </summary>
        [XmlIgnore]
        public SerializedSignatureData SerializedSignatureData
        {
            // The getter builds a new wrapper on every read, so changes made to the returned
            // object are not stored. Assign the whole property to change the format or the data.
            get { return new SerializedSignatureData(SignatureFormat, Signature); }
            set
            {
                // The setter dereferences value, so assigning null throws NullReferenceException.
                // Format and data are stored in the two serialized fields that follow.
                SignatureFormat = value.Format;
                Signature = value.Data;
            }
        }

        /// <summary>
        /// Signature format.
        /// </summary>
        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }

        /// <summary>
        /// Determines whether the <see cref="SignatureFormat"/> property should be serialized.
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeSignatureFormat()
        {
            // The format element is left out of the output when it is None, so responses without a
            // signature carry no format field.
            return SignatureFormat != SignatureFormatType.None;
        }

        /// <summary>
        /// Base64 encoded signature.
        /// </summary>
        [FieldName("signature")]
        public string Signature { get; set; }

        /// <summary>
        /// Expiration time of the provided Token..
        /// </summary>
        [FieldName("tokenExpiration")]
        public string TokenExpiration { get; set; }

        /// <summary>
        /// Reserved for custom parameters.
        /// <remarks>
        /// Should be a serialized string.
        /// The processor could return this string back in its response.
        /// It is often used for custom accounting purposes to identify POS/store or to encode special text.
        /// </remarks>
        /// </summary>
        [FieldName("userData")]
        [Browsable(false)]
        public string UserData { get; set; }

        /// <summary>
        /// 1-character indication of the result of Address Verification (AVS)
        /// check for a card installed within the US or Canada.
        /// </summary>
        [FieldName("avsCode")]
        public string AvsCode { get; set; }

        /// <summary>
        /// 1-character indication of the result of CVC or CVC2 check for
        /// installed label.
        /// </summary>
        [FieldName("cvCode")]
        public string CvCode { get; set; }

        /// <summary>
        /// Raw AVS code from host (Heartland only).
        /// </summary>
        [FieldName("avsCodeRaw")]
        public string AvsCodeRaw { get; set; }

        /// <summary>
        /// Raw CVV2 code from host (Heartland only).
        /// </summary>
        [FieldName("cvCodeRaw")]
        public string CvCodeRaw { get; set; }

        /// <summary>
        /// Indicates that cardholder accepted dcced amount.
        /// </summary>
        [FieldName("dccAccepted")]
        public bool DCCAccepted { get; set; }

        /// <summary>
        /// Mode of card entry (C - chip, K - keyed, M - magnetic, w - wallet).
        /// </summary>
        [FieldName("entryMode")]
        public string EntryMode { get; set; }

        /// <summary>
        /// Whether partial transaction is allowed (1 or 0).
        /// </summary>
        [FieldName("allowPartial")]
        public string AllowPartial { get; set; }

        /// <summary>
        /// for IIAS processing. Mark transaction accordingly to R for based on healthcare and S for after the fact.
        /// </summary>
        [FieldName("network")]
        public string Network { get; set; }

        /// <summary>
        /// EMV - Application Id in card (hex).
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvAID")]
        public string emvAID { get; set; }

        /// <summary>
        /// EMV - TVR tag (hex).
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvTVR")]
        public string emvTVR { get; set; }

        /// <summary>
        /// EMV - IAD tag (hex).
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvIAD")]
        public string emvIAD { get; set; }

        /// <summary>
        /// EMV - TSI tag (hex).
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvTSI")]
        public string emvTSI { get; set; }

        /// <summary>
        /// EMV ARC - EMV issuing authentication code.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvARC")]
        public string emvARC { get; set; }

        /// <summary>
        /// Reserved for Chip Card last transaction data.
        /// <remarks>
        /// Returned only in America Express chip card reply.
        /// </remarks>
        /// </summary>
        [FieldName("chipData")]
        public string ChipData { get; set; }

        /// <summary>
        /// Data will be returned only when:
        ///      1. Signature of EMV data ATM supports it
        ///      2. The EMV transaction terminated before the
        ///          decision making process(attributes TC or ARQC are not returned)
        /// </summary>
        [FieldName("sigData")]
        public string SigData { get; set; }

        /// <summary>
        /// Application Label.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag50")]
        public string Tag50 { get; set; }

        /// <summary>
        /// Currency code for merchant (ISO).
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag5F2A")]
        public string Tag5F2A { get; set; }

        /// <summary>
        /// EMV - "Application Primary Account Number (PAN)" sequence tag. Returned from ATM in hex value.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag5F34")]
        public string Tag5F34 { get; set; }

        /// <summary>
        /// Information about the Application Interchange Profile [AIP]. 
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag82")]
        public string Tag82 { get; set; }

        /// <summary>
        /// Terminal verification results [TVR]. 
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag95")]
        public string Tag95 { get; set; }

        /// <summary>
        /// Transaction date as defined by the POS system. Format YYMMDD.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9A")]
        public string Tag9A { get; set; }

        /// <summary>
        /// Type of transaction as defined by the POS system.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9C")]
        public string Tag9C { get; set; }

        /// <summary>
        /// Amount, Authorized (Numeric).
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F02")]
        public string Tag9F02 { get; set; }

        /// <summary>
        /// Amount, Other (Numeric).
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F03")]
        public string Tag9F03 { get; set; }

        /// <summary>
        /// Application Usage Control.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F07")]
        public string Tag9F07 { get; set; }

        /// <summary>
        /// Issuer Action Code - Default.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F0D")]
        public string Tag9F0D { get; set; }

        /// <summary>
        /// Issuer Action Code - Denial.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F0E")]
        public string Tag9F0E { get; set; }

        /// <summary>
        /// Issuer Action Code - Online.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F0F")]
        public string Tag9F0F { get; set; }

        /// <summary>
        /// Issuer Application Data.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F10")]
        public string Tag9F10 { get; set; }

        /// <summary>
        /// Application Preferred Name.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F12")]
        public string Tag9F12 { get; set; }

        /// <summary>
        /// Terminal Country Code.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F1A")]
        public string Tag9F1A { get; set; }

        /// <summary>
        /// Application Cryptogram.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F26")]
        public string Tag9F26 { get; set; }

        /// <summary>
        /// Cryptogram Information Data.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F27")]
        public string Tag9F27 { get; set; }

        /// <summary>
        /// Cardholder Verification Method Result.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F34")]
        public string Tag9F34 { get; set; }

        /// <summary>
        /// Application Transaction Counter.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F36")]
        public string Tag9F36 { get; set; }

        /// <summary>
        /// Unpredictable Number.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F37")]
        public string Tag9F37 { get; set; }

        /// <summary>
        /// Former Tag 9F10 for Mastercard.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tagDF03")]
        public string TagDF03 { get; set; }

        /// <summary>
        /// Former Tag 9F36.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tagDF04")]
        public string TagDF04 { get; set; }

        /// <summary>
        /// Input Data used to generate 9F37.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tagDF05")]
        public string TagDF05 { get; set; }

        /// <summary>
        /// DCC-related disclaimer text.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("dCCDisclaimer")]
        public string DCCDisclaimer { get; set; }

        /// <summary>
        /// DCC-related CVM Method.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("cVMMethod")]
        public string CVMMethod { get; set; }

        /// <summary>
        /// 01 - plaintext. 02 - P2PE encrypted.
        /// </summary>
        [FieldName("EncMode")]
        public string EncMode { get; set; }

        /// <summary>
        /// Identify type of the card (MSR Track data) 
        /// DATA_CC (1) - Credit card card; PIN_DBC (2) - Debit card with PIN;
        /// DATA_PAN (3) - PAN card; DATA_TRK (4) - Generic card with an additional data
        /// </summary>
        [FieldName("MsrType")]
        public string MsrType { get; set; }

        /// <summary>
        /// Track 1 from card terminal if available - may be masked or encrypted.
        /// </summary>
        [FieldName("Track1")]
        public string Track1 { get; set; }

        /// <summary>
        /// Track 1 Equivalent from card terminal if available - may be masked or encrypted.
        /// </summary>
        [FieldName("Track1e")]
        public string Track1e { get; set; }

        /// <summary>
        /// Track 1 Masked - this field should only be masked if mode is P2PE (02) and plain text is provided in Track1.
        /// </summary>
        [FieldName("Track1m")]
        public string Track1m { get; set; }

        /// <summary>
        /// Track 1 Length.
        /// </summary>
        [FieldName("Track1len")]
        public string Track1len { get; set; }

        /// <summary>
        /// Clear text Track 2 from card terminal if available - may be masked.
        /// </summary>
        [FieldName("Track2")]
        public string Track2 { get; set; }

        /// <summary>
        /// Track 2 Equivalent from card terminal if available - may be masked or encrypted.
        /// </summary>
        [FieldName("Track2e")]
        public string Track2e { get; set; }

        /// <summary>
        /// Track 2 masked - this field should only be masked if mode is P2PE (02) and plain text is provided in Track2.
        /// </summary>
        [FieldName("Track2m")]
        public string Track2m { get; set; }

        /// <summary>
        /// Track 2 Length.
        /// </summary>
        [FieldName("Track2len")]
        public string Track2len { get; set; }

        /// <summary>
        /// Track 1 and Track 2 equivalent if decoded data is from other than track 2.
        /// </summary>
        [FieldName("Tracke")]
        public string Tracke { get; set; }

        /// <summary>
        /// Key Serial Number.
        /// </summary>
        [FieldName("TrackKsn")]
        public string TrackKsn { get; set; }

        /// <summary>
        /// Printable text version of the prepared receipt.
        /// </summary>
        [FieldName("receiptText")]
        public string ReceiptText { get; set; }

        /// <summary>
        /// Whether pin was verified.
        /// </summary>
        [FieldName("pinVerified")]
        public bool? PinVerified { get; set; }

        /// <summary>
        /// Indicates whether the <see cref="PinVerified"/> should be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializePinVerified()
        { return PinVerified.HasValue; }

        /// <summary>
        /// Whether the signature is required.
        /// <remarks>
        /// TRUE if the Terminal is enabled to request signature and the transaction meets
        /// the criteria for signature required (the card is valid, PIN is either not present or is verified, the Service Code is not 121 and the transaction cannot be confirmed through chip or contactless EMV signature).
        /// </remarks>
        /// </summary>
        [FieldName("sigRequired")]
        public bool? SignatureRequired { get; set; }

        /// <summary>
        /// Indicates whether the <see cref="SignatureRequired"/> should be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeSignatureRequired()
        { return SignatureRequired.HasValue; }

        /// <summary>
        /// Authorized tip amount.
        /// </summary>
        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }

        /// <summary>
        /// Indicates whether the <see cref="TipAmount"/> should be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeTipAmount()
        { return TipAmount.HasValue; }

        /// <summary>
        /// Cash back amount that was requested.
        /// </summary>
        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount { get; set; }

        /// <summary>
        /// Indicates whether the <see cref="CashBackAmount"/> should be serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeCashBackAmount()
        { return CashBackAmount.HasValue; }

        /// <summary>
        /// Kept out of XML serialization, so this value never reaches the till and is lost on any
        /// round trip through XML.
        /// </summary>
        [XmlIgnore]
        public string Sim2PMSData { get; set; }

        /// <summary>
        /// Shows only the last four characters of MaskedCardNumber, with an X for every character
        /// before them. For example, 4111111111111111 and 411111XXXXXX1111 both become XXXXXXXXXXXX1111.
        /// </summary>
        public string MaskedLastFour
        {
            get
            {
                // A non-null number of four characters or fewer is returned as it is.
                if (MaskedCardNumber != null)
                    return MaskedCardNumber.Length > 4
                        ? new string('X', MaskedCardNumber.Length - 4) + MaskedCardNumber.Substring(MaskedCardNumber.Length - 4)
                        : MaskedCardNumber;
                // A null card number gives a null result rather than a masked placeholder.
                return null;
            }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares string references with the
        /// original. Strings are immutable, so this is harmless for them, and nullable and value
        /// fields are copied outright.
        /// </summary>
        public POSResponse Clone()
        {
            return (POSResponse)this.MemberwiseClone();
        }

    }
}
