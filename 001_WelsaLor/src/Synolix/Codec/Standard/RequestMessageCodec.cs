/*
 * Builds the top-level StandardStructCodec for RequestMessage by combining the codecs in this
 * folder. Plain members such as ids, client details and keys use AddField with names only. Each
 * nested struct member passes its type as a generic argument plus the matching codec's Instance.
 * items and invoiceDiscountDetail are arrays whose elements use ItemCodec and EIDDetailCodec.
 * Reading each Instance runs that class's static constructor if it has not yet run.
 */
#pragma warning disable IDE0008, SA1118, SA1200, SA1201
using Freeway.Clients.SoapWebReference;

namespace Synolix.Codec.Standard
{
    public static class RequestMessageCodec
    {
        /// <summary>
        /// Readonly, so only the static constructor below assigns it, and every nested codec it
        /// references is itself a static Instance field.
        /// </summary>
        public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.RequestMessage> Instance;

        static RequestMessageCodec()
        {
            // Because Instance is assigned first, code that reads it while this constructor is
            // still running gets the codec with only the fields added up to that point.
            StandardStructCodec<Freeway.Clients.SoapWebReference.RequestMessage> codec = Instance = new StandardStructCodec<Freeway.Clients.SoapWebReference.RequestMessage>();
            // clientId, storeId and terminalId are plain fields and come first in registration
            // order.
            codec.AddField("clientId", "clientId");
            codec.AddField("storeId", "storeId");
            codec.AddField("terminalId", "terminalId");
            codec.AddField<Freeway.Clients.SoapWebReference.AdminService>("adminService", "adminService", AdminServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.AutoRentalData>("autoRentalData", "autoRentalData", AutoRentalDataCodec.Instance);
            // Both name arguments are healthcareData while the type and codec are
            // HealthcareDataWeb, so a field name need not match its type.
            codec.AddField<Freeway.Clients.SoapWebReference.HealthcareDataWeb>("healthcareData", "healthcareData", HealthcareDataWebCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.BillTo>("billTo", "billTo", BillToCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.Card>("card", "card", CardCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.CCAuthService>("ccAuthService", "ccAuthService", CCAuthServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.CCCaptureService>("ccCaptureService", "ccCaptureService", CCCaptureServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.CCCreditService>("ccCreditService", "ccCreditService", CCCreditServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.CCFollowupService>("ccFollowupService", "ccFollowupService", CCFollowupServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.DccService>("dccService", "dccService", DccServiceCodec.Instance);
            // dcc holds DccInfo through DccInfoCodec, a different type from dccService just above.
            codec.AddField<Freeway.Clients.SoapWebReference.DccInfo>("dcc", "dcc", DccInfoCodec.Instance);
            // The client members from clientApplication through clientSecurityLibraryVersion are
            // all plain fields.
            codec.AddField("clerkId", "clerkId");
            codec.AddField("clientApplication", "clientApplication");
            codec.AddField("clientApplicationUser", "clientApplicationUser");
            codec.AddField("clientApplicationVersion", "clientApplicationVersion");
            codec.AddField("clientDeviceType", "clientDeviceType");
            codec.AddField("clientDeviceId", "clientDeviceId");
            codec.AddField("clientEnvironment", "clientEnvironment");
            codec.AddField("clientLibrary", "clientLibrary");
            codec.AddField("clientLibraryVersion", "clientLibraryVersion");
            codec.AddField("clientSecurityLibraryVersion", "clientSecurityLibraryVersion");
            codec.AddField("comments", "comments");
            // DiscountService, EfvOptions, FleetData, InquiryService and HotelData are nested
            // through the codecs defined in their own files.
            codec.AddField<Freeway.Clients.SoapWebReference.DiscountService>("discountService", "discountService", DiscountServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.EfvOptions>("efvOptions", "efvOptions", EfvOptionsCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.FleetData>("fleetData", "fleetData", FleetDataCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.InquiryService>("inquiryService", "inquiryService", InquiryServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.HotelData>("hotelData", "hotelData", HotelDataCodec.Instance);
            // An array of EIDDetail at request level, encoded element by element with the same
            // EIDDetailCodec.Instance that ItemCodec uses for each item's eidDetail.
            codec.AddArrayField<Freeway.Clients.SoapWebReference.EIDDetail>("invoiceDiscountDetail", "invoiceDiscountDetail", EIDDetailCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.InvoiceHeader>("invoiceHeader", "invoiceHeader", InvoiceHeaderCodec.Instance);
            // Each element of items is an Item handled by ItemCodec, which in turn nests EIDDetail
            // and TaxDetailItem arrays.
            codec.AddArrayField<Freeway.Clients.SoapWebReference.Item>("items", "items", ItemCodec.Instance);
            codec.AddField("language", "language");
            codec.AddField<Freeway.Clients.SoapWebReference.LoyaltyService>("loyaltyService", "loyaltyService", LoyaltyServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.MerchantDefinedData>("merchantDefinedData", "merchantDefinedData", MerchantDefinedDataCodec.Instance);
            codec.AddField("magicCookie", "magicCookie");
            codec.AddField("merchantReferenceCode", "merchantReferenceCode");
            codec.AddField("merchantBatchId", "merchantBatchId");
            codec.AddField<Freeway.Clients.SoapWebReference.MessageService>("messageService", "messageService", MessageServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.MobileService>("mobileService", "mobileService", MobileServiceCodec.Instance);
            // networkData brings in NetworkDataCodec and, through it, NetworkCustomDataCodec for
            // its customData array.
            codec.AddField<Freeway.Clients.SoapWebReference.NetworkData>("networkData", "networkData", NetworkDataCodec.Instance);
            codec.AddField("orderRequestID", "orderRequestID");
            codec.AddField("orderRequestToken", "orderRequestToken");
            codec.AddField<Freeway.Clients.SoapWebReference.Pos>("pos", "pos", PosCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.PromoService>("promoService", "promoService", PromoServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.PurchaseTotals>("purchaseTotals", "purchaseTotals", PurchaseTotalsCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.RestaurantData>("restaurantData", "restaurantData", RestaurantDataCodec.Instance);
            // sessionKey is a plain field, while sessionService just below is a nested struct with
            // its own codec.
            codec.AddField("sessionKey", "sessionKey");
            codec.AddField<Freeway.Clients.SoapWebReference.SessionService>("sessionService", "sessionService", SessionServiceCodec.Instance);
            // shipFrom and shipTo use separate codecs, and ShipTo registers the same address
            // fields as ShipFrom plus three shipping fields.
            codec.AddField<Freeway.Clients.SoapWebReference.ShipFrom>("shipFrom", "shipFrom", ShipFromCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.ShipTo>("shipTo", "shipTo", ShipToCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.TokenCreateService>("tokenCreateService", "tokenCreateService", TokenCreateServiceCodec.Instance);
            // vendControlService nests VendProductList, which nests an array of VendProduct, so
            // three codec levels sit under this member.
            codec.AddField<Freeway.Clients.SoapWebReference.VendControlService>("vendControlService", "vendControlService", VendControlServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.VoidService>("voidService", "voidService", VoidServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.TORService>("torService", "torService", TORServiceCodec.Instance);
            codec.AddField<Freeway.Clients.SoapWebReference.EodService>("eodService", "eodService", EodServiceCodec.Instance);
        }
    }
}
