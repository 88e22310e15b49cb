using System;
using System.Globalization;
using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// An OPI transaction request as the PMS sends it.
    /// </summary>
    [Serializable]
    [XmlRoot("TransRequest")]
    public class OpiRequest
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        public int? TransAmount { get; set; }
        public int? TaxAmount { get; set; }
        public CurrencyCode TransCurrency { get; set; }

        /// <summary>
        /// On the wire as yyyyMMddHHmmss (TransDateTimeText).
        /// </summary>
        [XmlIgnore]
        public DateTime TransDateTime { get; set; }

        [XmlElement("TransDateTime")]
        public string TransDateTimeText
        {
            get { return TransDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture); }
            set { TransDateTime = DateTime.ParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture); }
        }

        public string SiteId { get; set; }
        public string WSNo { get; set; }
        public string GuestNo { get; set; }
        public string CheckInDate { get; set; }
        public string CheckOutDate { get; set; }
        public string RoomRate { get; set; }
        public string IndustryCode { get; set; }
        public string POSInfo { get; set; }
        public string OriginalRRN { get; set; }
        public string TransToken { get; set; }
        public string ExpiryDate { get; set; }
        public string PartialAuthFlag { get; set; }
        public string AuthCode { get; set; }
    }

    /// <summary>
    /// The reply to an OpiRequest.
    /// </summary>
    [Serializable]
    [XmlRoot("TransResponse")]
    public class OpiResponse
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        public int? TransAmount { get; set; }
        public string PAN { get; set; }
        public string ExpiryDate { get; set; }
        public string TransToken { get; set; }
        public EntryMode EntryMode { get; set; }
        public IssuerId IssuerId { get; set; }
        public string AuthCode { get; set; }
        public string RRN { get; set; }
        public string OfflineFlag { get; set; }
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string DCCIndicator { get; set; }
        public string BillingAmount { get; set; }
        public string BillingCurrency { get; set; }
        public string PrintData { get; set; }
        public ResponseCode RespCode { get; set; }
        public string RespText { get; set; }
    }

    /// <summary>
    /// A token request (GetTokenBulk, GetPAN) for one or more cards.
    /// </summary>
    [Serializable]
    [XmlRoot("TokenRequest")]
    public class OpiTokenRequest
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        public string SiteId { get; set; }
        public string POSInfo { get; set; }

        [XmlElement("CardInfo")]
        public OpiTokenRequestCardInfo[] CardInfo { get; set; }
    }

    [Serializable]
    public class OpiTokenRequestCardInfo
    {
        public string Record { get; set; }
        public string PAN { get; set; }
        public string TransToken { get; set; }
        public string ExpiryDate { get; set; }
    }

    [Serializable]
    [XmlRoot("TokenResponse")]
    public class OpiTokenResponse
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        public ResponseCode RespCode { get; set; }
        public string RespText { get; set; }

        [XmlElement("CardInfo")]
        public OpiTokenResponseCardInfo[] CardInfo { get; set; }
    }

    [Serializable]
    public class OpiTokenResponseCardInfo
    {
        public string Record { get; set; }
        public string PAN { get; set; }
        public string TransToken { get; set; }
        public string ExpiryDate { get; set; }
        public IssuerId IssuerId { get; set; }
        public IssuerId IssuerID { get; set; }
    }

    /// <summary>
    /// A row of the Opi table (Opi_* procedures).
    /// </summary>
    public class OpiDataRow
    {
        public int id;
        public int originalId;
        public int sequenceNo;
        public string folioNumber;
        public DateTime dateUtc;
        public string freewayRequestId;
        public bool allowIncrAuth;
        public decimal amount;
        public decimal authorizedAmount;
        public decimal capturedAmount;
        public string opiTransType;
        public string opiCheckInDate;
        public string token;
        public string posResponse;
    }
}
