// Stands in for the payment gateway's SOAP data types (outside code, not available): plain
// serializable classes holding the members that the callers and the Synolix codecs use. Every member
// is a public read/write property (the codecs bind properties by name); scalar values are strings.
using System;
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class AdminReply
    {
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class AdminService
    {
        public string run { get; set; }
        public string serviceType { get; set; }
        public string termCaps { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class AutoRentalData
    {
        public string agreementNumber { get; set; }
        public string checkinDate { get; set; }
        public string checkoutDate { get; set; }
        public string expectedDuration { get; set; }
        public string extraChargeNotified { get; set; }
        public string extraChargeTotal { get; set; }
        public string extraChargeTypes { get; set; }
        public string noShow { get; set; }
        public string rentalClassId { get; set; }
        public string rentalRate { get; set; }
        public string rentalRateUnit { get; set; }
        public string renterName { get; set; }
        public string returnCity { get; set; }
        public string returnCountry { get; set; }
        public string returnLocationId { get; set; }
        public string returnState { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class BillTo
    {
        public string city { get; set; }
        public string company { get; set; }
        public string country { get; set; }
        public string customerID { get; set; }
        public string dateOfBirth { get; set; }
        public string driversLicenseNumber { get; set; }
        public string driversLicenseState { get; set; }
        public string email { get; set; }
        public string faxNumber { get; set; }
        public string firstName { get; set; }
        public string ipAddress { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public string phoneNumber { get; set; }
        public string postalCode { get; set; }
        public string ssn { get; set; }
        public string state { get; set; }
        public string street1 { get; set; }
        public string street2 { get; set; }
        public string street3 { get; set; }
        public string street4 { get; set; }
        public string suffix { get; set; }
        public string title { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CCAuthReply
    {
        public string accountBalance { get; set; }
        public string amount { get; set; }
        public string authorizationCode { get; set; }
        public string avsCode { get; set; }
        public string avsCodeRaw { get; set; }
        public string chipData { get; set; }
        public string cvCode { get; set; }
        public string cvCodeRaw { get; set; }
        public string partialAmount { get; set; }
        public string processorResponseCode { get; set; }
        public string processorResponseMessage { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CCAuthService
    {
        public string allowPartial { get; set; }
        public string authType { get; set; }
        public string billPayment { get; set; }
        public string cavv { get; set; }
        public string commerceIndicator { get; set; }
        public string enableAVS { get; set; }
        public string estimated { get; set; }
        public string industryDatatype { get; set; }
        public string installmentCount { get; set; }
        public string installmentNumber { get; set; }
        public string lastPaymentFlag { get; set; }
        public string offline { get; set; }
        public string offlineCode { get; set; }
        public string origAuthAmount { get; set; }
        public string partialPaymentId { get; set; }
        public string recurring { get; set; }
        public string returnBalance { get; set; }
        public string run { get; set; }
        public string transType { get; set; }
        public string verbalAuthCode { get; set; }
        public string xid { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CCCaptureReply
    {
        public string amount { get; set; }
        public string partialAmount { get; set; }
        public string processorResponseCode { get; set; }
        public string processorResponseMessage { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CCCaptureService
    {
        public string businessDate { get; set; }
        public string industryDatatype { get; set; }
        public string isSplitTransaction { get; set; }
        public string lastPaymentFlag { get; set; }
        public string partialPaymentId { get; set; }
        public string purchasingLevel { get; set; }
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CCCreditReply
    {
        public string accountBalance { get; set; }
        public string amount { get; set; }
        public string authorizationCode { get; set; }
        public string chipData { get; set; }
        public string processorResponseCode { get; set; }
        public string processorResponseMessage { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CCCreditService
    {
        public string billPayment { get; set; }
        public string businessDate { get; set; }
        public string commerceIndicator { get; set; }
        public string industryDatatype { get; set; }
        public string lastPaymentFlag { get; set; }
        public string offlineCode { get; set; }
        public string partialPaymentId { get; set; }
        public string recurring { get; set; }
        public string returnBalance { get; set; }
        public string run { get; set; }
        public string transType { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CCFollowupService
    {
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class Card
    {
        public string accountNumber { get; set; }
        public string accountType { get; set; }
        public string cardType { get; set; }
        public string cvIndicator { get; set; }
        public string cvNumber { get; set; }
        public string expirationMonth { get; set; }
        public string expirationYear { get; set; }
        public string issueNumber { get; set; }
        public string issuer { get; set; }
        public string nameOnCard { get; set; }
        public string pass { get; set; }
        public string pinBlock { get; set; }
        public string pinKsn { get; set; }
        public string plData1 { get; set; }
        public string plData2 { get; set; }
        public string serviceRestrictionCode { get; set; }
        public string startMonth { get; set; }
        public string startYear { get; set; }
        public string subtype { get; set; }
        public string tokenSubtype { get; set; }
        public string voucherNumber { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CardStorRequest
    {
        public Card card { get; set; }
        public string dynExp { get; set; }
        public string operation { get; set; }
        public Pos pos { get; set; }
        public string storeId { get; set; }
        public string terminalId { get; set; }
        public string token { get; set; }
        public string type { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class CardStorResponse
    {
        public string decision { get; set; }
        public string reasonCode { get; set; }
        public string requestId { get; set; }
        public TokenInformation tokenInformation { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class DccInfo
    {
        public string enabled { get; set; }
        public string exchangeRate { get; set; }
        public string foreignAmount { get; set; }
        public string foreignCurrency { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class DccReply
    {
        public string foreignAmount { get; set; }
        public string foreignCurrency { get; set; }
        public string foreignCurrencyAlpha { get; set; }
        public string margin { get; set; }
        public string rate { get; set; }
        public string rateLifetime { get; set; }
        public string rateSource { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class DccService
    {
        public string amount { get; set; }
        public string bin { get; set; }
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class DiscountService
    {
        public string options { get; set; }
        public string run { get; set; }
        public string scenarioCode { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class EIDDetail
    {
        public string code { get; set; }
        public string discountKey { get; set; }
        public string offset { get; set; }
        public string qty { get; set; }
        public string totalAmount { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class EfvOptions
    {
        public string force { get; set; }
        public string forceCode { get; set; }
        public string forceMessage { get; set; }
        public string options { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class EodService
    {
        public string groupCode { get; set; }
        public string level { get; set; }
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class FleetData
    {
        public string cashBack { get; set; }
        public string custom1 { get; set; }
        public string custom2 { get; set; }
        public string dept { get; set; }
        public string dlName { get; set; }
        public string dlNum { get; set; }
        public string dlState { get; set; }
        public string dob { get; set; }
        public string driverId { get; set; }
        public string hubo { get; set; }
        public string invoiceNum { get; set; }
        public string jobNum { get; set; }
        public string maintId { get; set; }
        public string misc1 { get; set; }
        public string misc2 { get; set; }
        public string odo { get; set; }
        public string poNumber { get; set; }
        public string tractorNum { get; set; }
        public string trailerHours { get; set; }
        public string trailerNum { get; set; }
        public string tripNum { get; set; }
        public string unitNum { get; set; }
        public string userId { get; set; }
        public string vehicleId { get; set; }
        public string vehicleTag { get; set; }
        public string vin { get; set; }
        public string zip { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class HealthcareDataWeb
    {
        public string clinic { get; set; }
        public string dental { get; set; }
        public string rx { get; set; }
        public string totalAmount { get; set; }
        public string vision { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class HotelData
    {
        public string checkinDate { get; set; }
        public string checkoutDate { get; set; }
        public string expectedDuration { get; set; }
        public string extraChargeTotal { get; set; }
        public string extraChargeTypes { get; set; }
        public string folioNumber { get; set; }
        public string noShow { get; set; }
        public string programCode { get; set; }
        public string renterName { get; set; }
        public string roomRate { get; set; }
        public string roomRateUnit { get; set; }
        public string roomTax { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class InquiryService
    {
        public string fields { get; set; }
        public string run { get; set; }
        public string verifyMode { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class InvoiceHeader
    {
        public string customerPO { get; set; }
        public string eidIndicator { get; set; }
        public string goodsIndicator { get; set; }
        public string invoiceDate { get; set; }
        public string invoiceNumber { get; set; }
        public string merchantDescriptor { get; set; }
        public string merchantDescriptorContact { get; set; }
        public string merchantDescriptorUrl { get; set; }
        public string productCodeStandard { get; set; }
        public string purchaserCode { get; set; }
        public string purchaserOrderDate { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class Item
    {
        public string allocCode { get; set; }
        public string commodityCode { get; set; }
        public string custom1 { get; set; }
        public string custom2 { get; set; }
        public string custom3 { get; set; }
        public string custom4 { get; set; }
        public string custom5 { get; set; }
        public string custom6 { get; set; }
        public string custom7 { get; set; }
        public string custom8 { get; set; }
        public string custom9 { get; set; }
        public string customerAssetId { get; set; }
        public string customFormatId { get; set; }
        public string discountAmount { get; set; }
        public string discountFlag { get; set; }
        public EIDDetail[] eidDetail { get; set; }
        public string eidIndicator { get; set; }
        public string freightAmount { get; set; }
        public string id { get; set; }
        public string origTotalAmount { get; set; }
        public string origUnitPrice { get; set; }
        public string payAlloc { get; set; }
        public string productCode { get; set; }
        public string productDescription { get; set; }
        public string productMake { get; set; }
        public string productModel { get; set; }
        public string productName { get; set; }
        public string productPartNumber { get; set; }
        public string productSerial1 { get; set; }
        public string productSerial2 { get; set; }
        public string productSerial3 { get; set; }
        public string productSKU { get; set; }
        public string productUPC { get; set; }
        public string productYear { get; set; }
        public string promoCode { get; set; }
        public string quantity { get; set; }
        public string saleCode { get; set; }
        public string tag { get; set; }
        public string taxAmount { get; set; }
        public TaxDetailItem[] taxDetail { get; set; }
        public string taxIncludedFlag { get; set; }
        public string totalAmount { get; set; }
        public string unitOfMeasure { get; set; }
        public string unitPrice { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class LoyaltyService
    {
        public string appId { get; set; }
        public string cardNumber { get; set; }
        public string cardType { get; set; }
        public string idBlock { get; set; }
        public string idKsn { get; set; }
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class MerchantDefinedData
    {
        public string field1 { get; set; }
        public string field10 { get; set; }
        public string field11 { get; set; }
        public string field12 { get; set; }
        public string field13 { get; set; }
        public string field14 { get; set; }
        public string field15 { get; set; }
        public string field16 { get; set; }
        public string field17 { get; set; }
        public string field18 { get; set; }
        public string field19 { get; set; }
        public string field2 { get; set; }
        public string field20 { get; set; }
        public string field3 { get; set; }
        public string field4 { get; set; }
        public string field5 { get; set; }
        public string field6 { get; set; }
        public string field7 { get; set; }
        public string field8 { get; set; }
        public string field9 { get; set; }
        public string formatId { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class MessageService
    {
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class MobileService
    {
        public string acceptTip { get; set; }
        public string appliedDiscountAmount { get; set; }
        public string barData { get; set; }
        public string barType { get; set; }
        public string checkId { get; set; }
        public string confirmPaySeq { get; set; }
        public string featureFlags1 { get; set; }
        public string featureFlags2 { get; set; }
        public string functionCode { get; set; }
        public string mhaCallbackKey { get; set; }
        public string openTab { get; set; }
        public string paymentSessionId { get; set; }
        public string paySeq { get; set; }
        public string qrseq { get; set; }
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class NetworkCustomData
    {
        public string code { get; set; }
        public string[] data { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class NetworkData
    {
        public string aci { get; set; }
        public string authSource { get; set; }
        public NetworkCustomData[] customData { get; set; }
        public string cvcError { get; set; }
        public string dataError { get; set; }
        public string downgradeCode { get; set; }
        public string fieldKey { get; set; }
        public string fleetPrompts { get; set; }
        public string hostControlData { get; set; }
        public string mac { get; set; }
        public string macKey { get; set; }
        public string merchantAdvice { get; set; }
        public string network { get; set; }
        public string pcode { get; set; }
        public string pinKey { get; set; }
        public string posSeqNum { get; set; }
        public string productId { get; set; }
        public string programId { get; set; }
        public string responseCode { get; set; }
        public string serviceOption { get; set; }
        public string stan { get; set; }
        public string tdcc { get; set; }
        public string transDate { get; set; }
        public string transTime { get; set; }
        public string vcode { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class Pos
    {
        public string caps { get; set; }
        public string cardPresent { get; set; }
        public string chipData { get; set; }
        public string encMode { get; set; }
        public string entryMode { get; set; }
        public string fallbackReason { get; set; }
        public string issuerScriptResults { get; set; }
        public string msrType { get; set; }
        public string paymentDate { get; set; }
        public string registerNumber { get; set; }
        public string sequenceNumber { get; set; }
        public string sigData { get; set; }
        public string track1 { get; set; }
        public string track1e { get; set; }
        public string track1len { get; set; }
        public string track2 { get; set; }
        public string track2e { get; set; }
        public string track2len { get; set; }
        public string track3 { get; set; }
        public string tracke { get; set; }
        public string trackKsn { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class PromoService
    {
        public string action { get; set; }
        public string forceCode { get; set; }
        public string forceMessage { get; set; }
        public string options { get; set; }
        public string programCode { get; set; }
        public string quickPromo { get; set; }
        public string run { get; set; }
        public string scenarioCode { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class PurchaseTotals
    {
        public string cashBackAmount { get; set; }
        public string chargeAmount { get; set; }
        public string currency { get; set; }
        public string debitSurcharge { get; set; }
        public string discountAmount { get; set; }
        public string discountTotal { get; set; }
        public string dutyAmount { get; set; }
        public string dutyTotal { get; set; }
        public string eidAmount { get; set; }
        public string freightAmount { get; set; }
        public string freightTotal { get; set; }
        public string grandTotalAmount { get; set; }
        public string invoiceTotal { get; set; }
        public string overtender { get; set; }
        public string taxAmount { get; set; }
        public TaxDetailItem[] taxDetail { get; set; }
        public string taxTotal { get; set; }
        public string tipAmount { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class ReplyMessage
    {
        public AdminReply adminReply { get; set; }
        public CCAuthReply ccAuthReply { get; set; }
        public CCCaptureReply ccCaptureReply { get; set; }
        public CCCreditReply ccCreditReply { get; set; }
        public DccReply dccReply { get; set; }
        public string decision { get; set; }
        public string merchantReferenceCode { get; set; }
        public NetworkData networkData { get; set; }
        public string reasonCode { get; set; }
        public string[] receiptMessages { get; set; }
        public string requestID { get; set; }
        public TokenCreateReply tokenCreateReply { get; set; }
        public TokenInformation tokenInformation { get; set; }
        public VoidReply voidReply { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class RequestMessage
    {
        public AdminService adminService { get; set; }
        public AutoRentalData autoRentalData { get; set; }
        public BillTo billTo { get; set; }
        public Card card { get; set; }
        public CCAuthService ccAuthService { get; set; }
        public CCCaptureService ccCaptureService { get; set; }
        public CCCreditService ccCreditService { get; set; }
        public CCFollowupService ccFollowupService { get; set; }
        public string clerkId { get; set; }
        public string clientApplication { get; set; }
        public string clientApplicationUser { get; set; }
        public string clientApplicationVersion { get; set; }
        public string clientDeviceId { get; set; }
        public string clientDeviceType { get; set; }
        public string clientEnvironment { get; set; }
        public string clientId { get; set; }
        public string clientLibrary { get; set; }
        public string clientLibraryVersion { get; set; }
        public string clientSecurityLibraryVersion { get; set; }
        public string comments { get; set; }
        public DccInfo dcc { get; set; }
        public DccService dccService { get; set; }
        public DiscountService discountService { get; set; }
        public EfvOptions efvOptions { get; set; }
        public EodService eodService { get; set; }
        public FleetData fleetData { get; set; }
        public HealthcareDataWeb healthcareData { get; set; }
        public HotelData hotelData { get; set; }
        public InquiryService inquiryService { get; set; }
        public EIDDetail[] invoiceDiscountDetail { get; set; }
        public InvoiceHeader invoiceHeader { get; set; }
        public Item[] items { get; set; }
        public string language { get; set; }
        public LoyaltyService loyaltyService { get; set; }
        public string magicCookie { get; set; }
        public string merchantBatchId { get; set; }
        public MerchantDefinedData merchantDefinedData { get; set; }
        public string merchantReferenceCode { get; set; }
        public MessageService messageService { get; set; }
        public MobileService mobileService { get; set; }
        public NetworkData networkData { get; set; }
        public string orderRequestID { get; set; }
        public string orderRequestToken { get; set; }
        public Pos pos { get; set; }
        public PromoService promoService { get; set; }
        public PurchaseTotals purchaseTotals { get; set; }
        public RestaurantData restaurantData { get; set; }
        public string sessionKey { get; set; }
        public SessionService sessionService { get; set; }
        public ShipFrom shipFrom { get; set; }
        public ShipTo shipTo { get; set; }
        public string storeId { get; set; }
        public string terminalId { get; set; }
        public TokenCreateService tokenCreateService { get; set; }
        public TORService torService { get; set; }
        public VendControlService vendControlService { get; set; }
        public VoidService voidService { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class RestaurantData
    {
        public string beverageSubtotal { get; set; }
        public string foodSubtotal { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class SessionService
    {
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class ShipFrom
    {
        public string city { get; set; }
        public string company { get; set; }
        public string country { get; set; }
        public string email { get; set; }
        public string faxNumber { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public string phoneNumber { get; set; }
        public string postalCode { get; set; }
        public string ssn { get; set; }
        public string state { get; set; }
        public string street1 { get; set; }
        public string street2 { get; set; }
        public string street3 { get; set; }
        public string street4 { get; set; }
        public string suffix { get; set; }
        public string title { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class ShipTo
    {
        public string city { get; set; }
        public string company { get; set; }
        public string country { get; set; }
        public string email { get; set; }
        public string faxNumber { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public string phoneNumber { get; set; }
        public string postalCode { get; set; }
        public string shippingCompany { get; set; }
        public string shippingMethod { get; set; }
        public string ssn { get; set; }
        public string state { get; set; }
        public string street1 { get; set; }
        public string street2 { get; set; }
        public string street3 { get; set; }
        public string street4 { get; set; }
        public string suffix { get; set; }
        public string title { get; set; }
        public string trackingNumber { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class TORService
    {
        public string run { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class TaxDetailItem
    {
        public string amount { get; set; }
        public string type { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class TokenCreateReply
    {
        public string reasonCode { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class TokenCreateService
    {
        public string disableVerification { get; set; }
        public string dynExp { get; set; }
        public string posData { get; set; }
        public string run { get; set; }
        public string type { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class TokenInformation
    {
        public string accountNumberMasked { get; set; }
        public string cardExpirationMonth { get; set; }
        public string cardExpirationYear { get; set; }
        public string cardIssuerName { get; set; }
        public string token { get; set; }
        public string tokenExpiration { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class VendControlService
    {
        public VendProductList products { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class VendProduct
    {
        public string id { get; set; }
        public string maxQty { get; set; }
        public string options { get; set; }
        public string priceCode { get; set; }
        public string productCode { get; set; }
        public string tag { get; set; }
        public string unitOfMeasure { get; set; }
        public string unitPrice { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class VendProductList
    {
        public string options { get; set; }
        public VendProduct[] product { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class VoidReply
    {
        public string prevRequestID { get; set; }
    }

    [Serializable, XmlType(Namespace = "http://freeway.pellaren.com/")]
    public class VoidService
    {
        public string reason { get; set; }
        public string run { get; set; }
    }
}
