/*
 * Turns incoming XML payment messages into POSRequest objects, sends them through the inherited
 * RunRequest, and converts each POSResponse back into an XML reply. DoIt deserializes the message
 * and dispatches on its runtime type. An OpiRequest goes through ProcessOpiRequest: translate,
 * check IsRedundantTransaction, then run the host call or answer an inquiry from a stored
 * response, and build the OpiResponse with receipt text. An OpiTokenRequest goes through
 * ProcessOpiTokenRequest, which tokenizes or detokenizes each card entry in turn. Rows in
 * OpiDatabase link follow-up transactions to the first one: a row id, padded to twelve digits, is
 * handed out as the RRN and later parsed back to recover the stored RequestId, token and amounts.
 * Settings are read per instance in the constructor, and exceptions raised while a message is
 * processed come back as a FormatError reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using MsrLib.Logging;
using MsrLib.Utility;
using WelsaLor.Hosts.Fcc;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// One instance handles one message. It logs through the inherited context (its Logger and
    /// entry) and reaches the host only through the inherited RunRequest. The constructor fills the
    /// setting properties before any processing method reads them.
    /// </summary>
    internal class OpiMessage : InputBase
    {
        // Application Setting

        public string MerchantNameShort { get; set; }

        public string MerchantName { get; set; }

        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public string Footer { get; set; }

        /// <summary>
        /// Line ending handed to the receipt formatter. When the key is missing,
        /// GetReceiptFormatter uses "\n".
        /// </summary>
        public string LineTerminator { get; set; }

        /// <summary>
        /// Written once after the footer of each receipt copy, so a non-hotel reply, which holds
        /// two copies, carries it twice.
        /// </summary>
        public string PageTerminator { get; set; }

        /// <summary>
        /// Kept as text and parsed by GetReceiptFormatter. A missing or non-numeric value gives 40
        /// columns.
        /// </summary>
        public string PageWidth { get; set; }

        /// <summary>
        /// Left margin in columns, parsed by GetReceiptFormatter. A missing or non-numeric value
        /// gives 0. The margin is added to the width, not taken out of it.
        /// </summary>
        public string PageMargin { get; set; }

        /// <summary>
        /// Compared against the exact, case-sensitive text "true". It decides UseDCC on
        /// authorization, sale and refund requests, and whether DCCIndicator is set on approved
        /// replies.
        /// </summary>
        public string OpiDccEnabled { get; set; }

        /// <summary>
        /// Copied unchanged into TokenType on both the transaction and the tokenize POS requests.
        /// </summary>
        public string OpiTokenType { get; set; }

        /// <summary>
        /// When the key exists, this value replaces the request's SiteId everywhere a store or
        /// merchant id is sent or printed. Only a missing key, which gives null, falls back to
        /// SiteId, because every use goes through the ?? operator.
        /// </summary>
        public string OpiStoreIdOverride { get; set; }

        /// <summary>
        /// Replaces POSInfo as ClientEnvironment in every outgoing POS request when the key exists.
        /// As with the store id, only a missing key falls back.
        /// </summary>
        public string OpiClientEnvironmentOverride { get; set; }

        /// <summary>
        /// When set to exactly "true", card entries that failed tokenizing or detokenizing are
        /// still returned in the token reply instead of being dropped.
        /// </summary>
        public string DisplayEmptyCardInfo { get; set; }

        internal OpiMessage(HttpRequestContext context)
            : base(context)
        {
            // Every setting is read here, once per instance. A key that is missing from the
            // configuration leaves its property null, and the later null checks and ?? fallbacks
            // rely on that.
            MerchantNameShort = System.Configuration.ConfigurationManager.AppSettings["merchantNameShort"];
            MerchantName = System.Configuration.ConfigurationManager.AppSettings["merchantName"];
            Address1 = System.Configuration.ConfigurationManager.AppSettings["address1"];
            Address2 = System.Configuration.ConfigurationManager.AppSettings["address2"];
            Footer = System.Configuration.ConfigurationManager.AppSettings["footer"];
            LineTerminator = System.Configuration.ConfigurationManager.AppSettings["lineTerminator"];
            PageTerminator = System.Configuration.ConfigurationManager.AppSettings["pageTerminator"];
            PageWidth = System.Configuration.ConfigurationManager.AppSettings["pageWidth"];
            PageMargin = System.Configuration.ConfigurationManager.AppSettings["pageMargin"];
            OpiDccEnabled = System.Configuration.ConfigurationManager.AppSettings["opiDccEnabled"];
            OpiTokenType = System.Configuration.ConfigurationManager.AppSettings["opiTokenType"];
            OpiStoreIdOverride = System.Configuration.ConfigurationManager.AppSettings["opiStoreIdOverride"];
            OpiClientEnvironmentOverride = System.Configuration.ConfigurationManager.AppSettings["opiClientEnvironmentOverride"];
            DisplayEmptyCardInfo = System.Configuration.ConfigurationManager.AppSettings["opiDisplayEmptyCardInfo"];
        }

        /// <summary>
        /// A single serializer knows both request root types, so DoIt can learn from the XML itself
        /// which kind of request arrived. LogMaskedOpiTokenRequest reuses it to parse a second copy
        /// of a token request.
        /// </summary>
        private static readonly MultiTypeXmlSerializer RequestSerializer = new MultiTypeXmlSerializer(typeof(OpiRequest), typeof(OpiTokenRequest));
        /// <summary>
        /// Turns the POSResponse XML stored in a database row by GetRRNFromDatabaseAdd back into an
        /// object for transaction inquiries.
        /// </summary>
        private static readonly MultiTypeXmlSerializer ResponseSerializer = new MultiTypeXmlSerializer(typeof(POSResponse));
        /// <summary>
        /// Invariant culture keeps date, number and expiry formatting the same whatever the
        /// server's regional settings are.
        /// </summary>
        private static readonly IFormatProvider OpiCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Produces the XML text used both for replies and for log entries. Formatting is
        /// controlled by the namespace and writer choices below.
        /// </summary>
        private string Serialize<T>(T obj)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Registering an empty prefix with an empty namespace stops XmlSerializer from adding
            // the xsi and xsd namespace declarations to the root element.
            ns.Add("", "");

            // A plain StringWriter reports UTF-16, which XmlSerializer then writes into the XML
            // declaration. This subclass makes the declaration say utf-8 instead.
            StringWriter sw = new Utf8StringWriter();
            XmlSerializer xs = new XmlSerializer(typeof(T));

            xs.Serialize(sw, obj, ns);
            return sw.ToString();
        }

        /// <summary>
        /// Records a processed transaction and returns its RRN. TranslateToOpiResponse calls this
        /// only when the host returned a RequestId, and always before it builds receipt text,
        /// because the receipt prints the RRN this method returns.
        /// </summary>
        public string GetRRNFromDatabaseAdd(OpiRequest opiRequest, POSRequest posRequest, POSResponse posResponse)
        {
            // OriginalRRN may already have been filled in by UpdatePosRequestFromOriginalRequest,
            // which is how a follow-up row points to the first transaction. TransAmount arrives in
            // minor units, so 12550 is stored as 125.50 and a null is stored as 0. The POSResponse
            // is serialized here, before GetCardType and the issuer lookups change its IssuerName
            // and CardType, so the stored XML keeps the host's own values. A non-numeric
            // SequenceNo or OriginalRRN makes int.Parse throw, and the caller turns that into a
            // FormatError reply.
            OpiDataRow d = new OpiDataRow
            {
                originalId = !string.IsNullOrEmpty(opiRequest.OriginalRRN) ? int.Parse(opiRequest.OriginalRRN) : 0,
                sequenceNo = int.Parse(opiRequest.SequenceNo),
                dateUtc = DateTime.UtcNow,
                amount = (opiRequest.TransAmount ?? 0) / (decimal)100,
                authorizedAmount = posResponse.ApprovedAmount,
                opiTransType = opiRequest.TransType.ToString(),
                opiCheckInDate = opiRequest.CheckInDate,
                token = posResponse.Token,
                freewayRequestId = posResponse.RequestId,
                posResponse = Serialize(posResponse),
                allowIncrAuth = false
            };

            // Uses the same test TranslateToPOSRequest uses when it copies GuestNo into
            // Hotel_FolioNumber, so a folio is stored exactly for the requests that were sent as
            // hotel transactions.
            if (opiRequest.IndustryCode == "1" || !string.IsNullOrEmpty(opiRequest.GuestNo))
            {
                d.folioNumber = posRequest.Hotel_FolioNumber;
            }

            // Authorization types are marked as allowing incremental authorization. Sale types
            // record the approved amount as captured, and IsRedundantTransaction later compares
            // against that value. Every other type keeps allowIncrAuth false and leaves
            // capturedAmount at its default.
            switch (opiRequest.TransType)
            {
                case TransType.PreAuthorization:
                case TransType.ManualAuthorization:
                case TransType.TopupAuthorization:
                case TransType.ReleaseAuthorization:
                    d.allowIncrAuth = true;
                    break;

                case TransType.SaleAndCash:
                case TransType.Purchase:
                case TransType.SaleAdjustment:
                    d.capturedAmount = posResponse.ApprovedAmount;
                    break;
            }

            int id = OpiDatabase.Add(d);

            // Pads the new row id to twelve digits, so id 42 becomes "000000000042". Later
            // int.Parse calls on OriginalRRN turn this back into 42.
            return $"{id:D12}";
        }

        /// <summary>
        /// Finds the stored row for the transaction this request follows up and copies its host
        /// RequestId, folio, root RRN and token onto the two request objects. It also turns a
        /// top-up or release amount into the new authorization total. It changes opiRequest, so
        /// code that runs later, such as IsRedundantTransaction and GetRRNFromDatabaseAdd, sees the
        /// filled-in OriginalRRN and TransToken.
        /// </summary>
        public void UpdatePosRequestFromOriginalRequest(POSRequest posRequest, OpiRequest opiRequest)
        {
            OpiDataRow d;

            // The lookup keys are tried in a fixed order: the original RRN first, then the
            // sequence number (for inquiries only), then guest number together with token, and
            // finally the guest number alone as a folio.
            if (!string.IsNullOrEmpty(opiRequest.OriginalRRN))
            {
                d = OpiDatabase.GetLastByOriginalId(int.Parse(opiRequest.OriginalRRN));
            }
            else if (opiRequest.TransType == TransType.TransInq && !string.IsNullOrEmpty(opiRequest.SequenceNo))
            {
                d = OpiDatabase.GetLastBySequenceNo(int.Parse(opiRequest.SequenceNo));
            }
            else if (!string.IsNullOrEmpty(opiRequest.GuestNo) && !string.IsNullOrEmpty(opiRequest.TransToken))
            {
                d = OpiDatabase.GetLastByValues(opiRequest.GuestNo, opiRequest.TransToken);
            }
            else
            {
                // This fallback runs even when GuestNo is empty. The caller only reaches it for a
                // refund that has a guest number and no token, because the other conditions it
                // checks are all handled by the branches above.
                d = OpiDatabase.Opi_GetLastByFolio(opiRequest.GuestNo);
            }

            // A row id of 0 means nothing matched, and then neither request is changed.
            if (d.id != 0)
            {
                // Carrying the stored RequestId makes the host call refer to the earlier
                // transaction rather than start a new one.
                posRequest.RequestId = d.freewayRequestId;
                if (string.IsNullOrEmpty(posRequest.Hotel_FolioNumber))
                {
                    posRequest.Hotel_FolioNumber = d.folioNumber;
                }
                // Points the request at the root of the chain rather than the latest row. For
                // example, if the first authorization is row 42 and a top-up is row 43 with
                // originalId 42, a lookup that returns row 43 still sets OriginalRRN to "42".
                if (string.IsNullOrEmpty(opiRequest.OriginalRRN))
                {
                    opiRequest.OriginalRRN = (d.originalId != 0 ? d.originalId : d.id).ToString();
                }
                if (string.IsNullOrEmpty(opiRequest.TransToken))
                {
                    opiRequest.TransToken = d.token;
                }

                // Top-up and release requests carry only the change. For example, a stored
                // authorized amount of 100.00 with a request of 25.00 gives 125.00 for a top-up
                // and 75.00 for a release. TranslateToPOSRequest tests this adjusted amount
                // afterwards, so releasing the whole 100.00 gives 0 and turns the request into a
                // Void.
                switch (opiRequest.TransType)
                {
                    case TransType.TopupAuthorization:
                        posRequest.ChargeAmount = d.authorizedAmount + posRequest.ChargeAmount;
                        break;

                    case TransType.ReleaseAuthorization:
                        posRequest.ChargeAmount = d.authorizedAmount - posRequest.ChargeAmount;
                        break;
                }
            }
        }

        /// <summary>
        /// Voids the host transaction named by posRequest.RequestId so that a corrected
        /// authorization or capture can follow. It builds a separate Void request and does not
        /// change posRequest.
        /// </summary>
        public void VoidPriorRequest(POSRequest posRequest, OpiRequest opiRequest)
        {
            // Copies the identifying and amount fields from the current request. The store and
            // client-environment overrides are applied again here, so they win over whatever
            // posRequest holds.
            POSRequest req = new POSRequest
            {
                RequestId = posRequest.RequestId,
                StoreId = OpiStoreIdOverride ?? posRequest.StoreId,
                TerminalId = posRequest.TerminalId,
                WorkstationId = posRequest.WorkstationId,
                ChargeAmount = posRequest.ChargeAmount,
                TaxAmount = posRequest.TaxAmount,
                ClientEnvironment = OpiClientEnvironmentOverride ?? posRequest.ClientEnvironment,
                MerchantReferenceCode = posRequest.MerchantReferenceCode,
                CardNumber = posRequest.CardNumber,
                AllowPartial = posRequest.AllowPartial,
                ClerkId = posRequest.ClerkId,
                InvoiceNumber = posRequest.InvoiceNumber,
                InvoiceDate = posRequest.InvoiceDate,
                Currency = posRequest.Currency,
                RequestType = POSRequestType.Void
            };

            if (!string.IsNullOrEmpty(posRequest.ExpiryDate))
            {
                req.ExpiryDate = posRequest.ExpiryDate.Substring(2, 2) + posRequest.ExpiryDate.Substring(0, 2);
            }

            // Sent straight to the host. The result is checked only for approval, and nothing from
            // it is stored.
            POSResponse res = RunRequest(req);

            //247 is the status value return when there is already a void pending.
            if (res.Decision != "A" && res.ErrorCode != "247")
            {
                // The exception propagates out of IsRedundantTransaction to ProcessOpiRequest,
                // which turns the message into a FormatError reply. The replacement request is
                // then never sent.
                throw new Exception("Unable to void off capture in order to correct the transaction amount");
            }
        }

        /// <summary>
        /// Returns true when a stored row shows that this same transaction was already approved for
        /// the same amount, and the caller then answers without calling the host. On an amount
        /// mismatch it voids the stored transaction and prepares posRequest for a fresh call. It
        /// must run after TranslateToPOSRequest, because the RequestId it voids and often the
        /// OriginalRRN it looks up were filled in there.
        /// </summary>
        public bool IsRedundantTransaction(POSRequest posRequest, OpiRequest opiRequest)
        {
            //For TransactionRecovery to work properly, please make sure CheckInDate has value in all request types

            if (!string.IsNullOrEmpty(opiRequest.OriginalRRN) ||
                (!string.IsNullOrEmpty(opiRequest.GuestNo) &&
                 !string.IsNullOrEmpty(opiRequest.CheckInDate) &&
                 !string.IsNullOrEmpty(opiRequest.TransToken)))
            {
                OpiDataRow d;

                // OriginalRRN is tried first. It is often present even when the terminal did not
                // send it, because UpdatePosRequestFromOriginalRequest may already have copied it
                // from the stored row.
                if (!string.IsNullOrEmpty(opiRequest.OriginalRRN))
                {
                    d = OpiDatabase.GetLastByOriginalId(int.Parse(opiRequest.OriginalRRN));
                }
                else
                {
                    d = OpiDatabase.GetLastByValues(opiRequest.GuestNo, opiRequest.TransToken);
                }

                // No matching row means there is nothing to compare, so the request runs normally.
                if (d.id != 0)
                {
                    // A pre-authorization whose stored row has nothing captured is a repeat of an
                    // open authorization. A pre-authorization whose row has a capture falls
                    // through to the last branch.
                    if (opiRequest.TransType == TransType.PreAuthorization && d.capturedAmount == 0)
                    {
                        if (d.authorizedAmount == posRequest.ChargeAmount)
                        {
                            //There is an existing approved auth that matches. It is redundant.
                            return true;
                        }
                        else
                        {
                            //There is an existing approved auth that does not match by amount
                            VoidPriorRequest(posRequest, opiRequest);
                            // The prior authorization has just been voided. Clearing the RequestId
                            // means the new authorization is sent as a fresh transaction and not
                            // as a follow-up to the voided one.
                            posRequest.RequestId = null;
                            return false;
                        }

                    }
                    else if (opiRequest.TransType == TransType.SaleCompletion && d.capturedAmount != 0)
                    {
                        // A completion whose stored row already shows a capture counts as a repeat
                        // only when the captured amount equals the new amount.
                        if (d.capturedAmount == posRequest.ChargeAmount)
                        {
                            //There is an existing approved completion that matches. It is redundant.
                            return true;
                        }
                        else
                        {
                            //There is an existing approved completion that does not match by amount
                            VoidPriorRequest(posRequest, opiRequest);

                            // After the mismatched capture is voided, the capture must attach to
                            // the authorization instead. Without an OriginalRRN the code starts
                            // from an empty row, whose id is 0, so the search falls through to the
                            // guest-and-token lookup. The same fallback runs when the original-id
                            // search finds nothing.
                            d = !string.IsNullOrEmpty(opiRequest.OriginalRRN)
                                ? OpiDatabase.GetLastNonCaptureByOriginalId(int.Parse(opiRequest.OriginalRRN))
                                : new OpiDataRow();
                            if (d.id == 0)
                            {
                                d = OpiDatabase.GetLastNonCaptureByValues(opiRequest.GuestNo, opiRequest.TransToken);
                            }
                            if (d.id != 0)
                            {
                                // Points the new capture at the authorization's host RequestId.
                                // The folio and OriginalRRN are filled only when they are still
                                // empty.
                                posRequest.RequestId = d.freewayRequestId;
                                if (string.IsNullOrEmpty(posRequest.Hotel_FolioNumber))
                                {
                                    posRequest.Hotel_FolioNumber = d.folioNumber;
                                }
                                if (string.IsNullOrEmpty(opiRequest.OriginalRRN))
                                {
                                    opiRequest.OriginalRRN = d.originalId.ToString();
                                }
                            }

                            // Returning false lets the capture run again with the corrected amount
                            // against the authorization found above.
                            return false;
                        }
                    }
                    else
                    {
                        // Any authorization type whose stored authorized amount equals the new
                        // amount counts as a repeat. For a top-up or release, ChargeAmount is the
                        // adjusted total here, so it is compared with the total stored on the last
                        // row.
                        switch (opiRequest.TransType)
                        {
                            case TransType.PreAuthorization:
                            case TransType.ManualAuthorization:
                            case TransType.TopupAuthorization:
                            case TransType.ReleaseAuthorization:
                                if (d.authorizedAmount == posRequest.ChargeAmount)
                                {
                                    //There is an existing approved authorization that matches. It is redundant.
                                    return true;
                                }
                                break;
                        }
                    }
                }
            }

            // Requests with no original RRN, and no complete guest, check-in and token set, are
            // never treated as repeats.
            return false;
        }

        /// <summary>
        /// Builds the host request from a transaction message. It fills in the hotel fields, pulls
        /// in data from the stored original transaction, sets the floor limit and picks the request
        /// type. It also changes opiRequest: IndustryCode, OriginalRRN and TransToken may be filled
        /// in.
        /// </summary>
        private POSRequest TranslateToPOSRequest(OpiRequest opiRequest)
        {
            // Used as the floor limit whenever the terminal sends no AuthCode.
            int floorLimit = -2;

            // TerminalId is always "1" and the workstation number becomes the workstation and
            // clerk id. Amounts are divided by 100, so TaxAmount 825 becomes 8.25. A
            // PartialAuthFlag of exactly "1" maps to "Y", and any other value maps to "N".
            // InvoiceDate uses the universal sortable "u" pattern, which formats the value as
            // given without converting it to UTC.
            POSRequest posRequest = new POSRequest
            {
                StoreId = OpiStoreIdOverride ?? opiRequest.SiteId,
                TerminalId = "1",
                WorkstationId = opiRequest.WSNo,
                ChargeAmount = (decimal)(opiRequest.TransAmount ?? 0) / (decimal)100,
                TaxAmount = (decimal)(opiRequest.TaxAmount ?? 0) / (decimal)100,
                ClientEnvironment = OpiClientEnvironmentOverride ?? opiRequest.POSInfo,
                MerchantReferenceCode = opiRequest.SequenceNo,
                CardNumber = opiRequest.TransToken,
                AllowPartial = (opiRequest.PartialAuthFlag == "1") ? "Y" : "N",
                ClerkId = opiRequest.WSNo,
                InvoiceNumber = opiRequest.GuestNo,
                InvoiceDate = opiRequest.TransDateTime.ToString("u", OpiCulture),
                Currency = opiRequest.TransCurrency.ToString(),
                TokenType = OpiTokenType
            };

            if (!string.IsNullOrEmpty(opiRequest.ExpiryDate))
            {
                // Swaps the two halves of the four-character expiry, so "ABCD" is sent as "CDAB".
                // A non-empty value shorter than four characters makes Substring throw, and the
                // caller returns a FormatError reply.
                posRequest.ExpiryDate = opiRequest.ExpiryDate.Substring(2, 2) + opiRequest.ExpiryDate.Substring(0, 2);
            }

            // A guest number alone is enough to send the request as a hotel transaction.
            if (opiRequest.IndustryCode == "1" || !string.IsNullOrEmpty(opiRequest.GuestNo))
            {
                // Forcing the code to "1" makes TranslateToPrintData choose the hotel receipt
                // layout for requests that sent a guest number under another industry code.
                opiRequest.IndustryCode = "1";

                posRequest.IndustryType = "hotel";
                posRequest.Hotel_RoomRate = opiRequest.RoomRate;
                DateTime dt;
                // Check-in and check-out dates are expected as yyyyMMdd and are sent in the
                // invariant short-date pattern, MM/dd/yyyy. A missing or unparseable date leaves
                // its hotel field unset and does not fail the request.
                if (DateTime.TryParseExact(opiRequest.CheckInDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    posRequest.Hotel_CheckInDate = dt.ToString("d", OpiCulture);
                }
                if (DateTime.TryParseExact(opiRequest.CheckOutDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    posRequest.Hotel_CheckOutDate = dt.ToString("d", OpiCulture);
                }
                posRequest.Hotel_FolioNumber = opiRequest.GuestNo;

                // The guest number now travels as the folio number, so it is removed from
                // InvoiceNumber.
                posRequest.InvoiceNumber = null;
            }

            // These conditions match the branches of UpdatePosRequestFromOriginalRequest. The last
            // condition covers a refund that has a guest number but no token, which can only be
            // matched through the folio lookup.
            if (!string.IsNullOrEmpty(opiRequest.OriginalRRN) ||
                (opiRequest.TransType == TransType.TransInq && !string.IsNullOrEmpty(opiRequest.SequenceNo)) ||
                (!string.IsNullOrEmpty(opiRequest.GuestNo) && !string.IsNullOrEmpty(opiRequest.TransToken)) ||
                (opiRequest.TransType == TransType.Refund && !string.IsNullOrEmpty(opiRequest.GuestNo) && string.IsNullOrEmpty(opiRequest.TransToken)))
            {
                UpdatePosRequestFromOriginalRequest(posRequest, opiRequest);
            }

            if (!string.IsNullOrEmpty(opiRequest.AuthCode))
            {
                // A terminal-supplied AuthCode raises the floor limit just above the charge, so
                // 125.50 gives 126.50. This runs after the stored-transaction lookup because
                // ChargeAmount may have been adjusted there for a top-up or release.
                posRequest.FloorLimit = posRequest.ChargeAmount + (decimal)1.0;
            }
            else
            {
                posRequest.FloorLimit = floorLimit;
            }

            // Maps the message type to a host request type. Types without a case keep RequestType
            // unset, while BalanceInq and GetTokenBulk are listed explicitly and left unset too.
            // Only authorization, sale and refund types set UseDCC.
            switch (opiRequest.TransType)
            {
                case TransType.PreAuthorization:
                case TransType.ManualAuthorization:
                    posRequest.RequestType = POSRequestType.Authorization;
                    posRequest.UseDCC = (OpiDccEnabled == "true") ? "Y" : "N";
                    break;

                case TransType.TopupAuthorization:
                    // Top-ups, releases and completions clear VerbalAuthCode before they are sent.
                    posRequest.VerbalAuthCode = null;
                    posRequest.RequestType = POSRequestType.Authorization;
                    posRequest.UseDCC = (OpiDccEnabled == "true") ? "Y" : "N";
                    break;

                case TransType.ReleaseAuthorization:
                    posRequest.VerbalAuthCode = null;
                    // A release that leaves nothing authorized, such as 100.00 minus 100.00, is
                    // sent as a Void of the stored transaction instead of a zero authorization.
                    if (posRequest.ChargeAmount == (decimal)0.00)
                    {
                        posRequest.RequestType = POSRequestType.Void;
                    }
                    else
                    {
                        posRequest.RequestType = POSRequestType.Authorization;
                        posRequest.UseDCC = (OpiDccEnabled == "true") ? "Y" : "N";
                    }
                    break;

                case TransType.Purchase:
                case TransType.SaleAndCash:
                case TransType.SaleAdjustment:
                    posRequest.RequestType = POSRequestType.AuthorizationAndCapture;
                    posRequest.UseDCC = (OpiDccEnabled == "true") ? "Y" : "N";
                    break;

                case TransType.SaleCompletion:
                    posRequest.VerbalAuthCode = null;
                    posRequest.RequestType = POSRequestType.Capture;
                    break;

                case TransType.Void:
                case TransType.VoidOfRefund:
                case TransType.Reversal:
                    posRequest.RequestType = POSRequestType.Void;
                    break;

                case TransType.Refund:
                    posRequest.RequestType = POSRequestType.Refund;
                    posRequest.UseDCC = (OpiDccEnabled == "true") ? "Y" : "N";
                    break;

                case TransType.TransInq:
                    posRequest.RequestType = POSRequestType.Inquiry;
                    break;

                case TransType.GetToken:
                    posRequest.RequestType = POSRequestType.BankCardTokenize;
                    break;

                case TransType.GetPAN:
                    posRequest.RequestType = POSRequestType.BankCardDetokenize;
                    break;

                case TransType.Settlement:
                    posRequest.RequestType = POSRequestType.VerifyAndClose;
                    break;

                // Neither type sets a request type here. GetTokenBulk normally arrives as an
                // OpiTokenRequest and is handled per card by the other TranslateToPOSRequest
                // overload.
                case TransType.BalanceInq:
                case TransType.GetTokenBulk:
                    break;
            }

            return posRequest;
        }

        /// <summary>
        /// Builds the receipt formatter from the page settings, using a 40-column width and no
        /// margin when those settings are missing or not numeric.
        /// </summary>
        private ReceiptData.ReceiptFormatter GetReceiptFormatter()
        {
            int pageMargin, pageWidth;
            if (!int.TryParse(PageMargin, out pageMargin))
            {
                pageMargin = 0;
            }
            if (!int.TryParse(PageWidth, out pageWidth))
            {
                pageWidth = 40;
            }

            int marginSize = pageMargin;
            int receiptLineWidth = pageWidth;
            string lineTerminator = LineTerminator ?? "\n";

            ReceiptData.ReceiptFormatter formatter = new ReceiptData.ReceiptFormatter
            {
                EOL = lineTerminator
            };
            // The margin is added to the usable width. For example, a width of 40 and a margin of
            // 2 give a print width of 42 with 2 columns of margin.
            formatter.SetPrintWidth(receiptLineWidth + marginSize, marginSize);

            return formatter;
        }

        private string LookupIssuerName(string bin)
        {
            // If GetBinMap returns null, or no prefix matches, the null-conditional chain returns
            // null instead of throwing.
            var x = WelsaLor.Utilities.BinMapManager.GetBinMap(context.Logger);
            var y = x?.LookupPrefix(bin);
            return y?.IssuerName;
        }

        private string LookupCardType(string bin)
        {
            var x = WelsaLor.Utilities.BinMapManager.GetBinMap(context.Logger);
            var y = x?.LookupPrefix(bin);
            return y?.CardType;
        }

        /// <summary>
        /// Works out the card-type label printed on receipts. It also writes the looked-up
        /// IssuerName and CardType back into posResponse and turns a CardType of "token" into
        /// "credit". Later code in TranslateToOpiResponse relies on those written-back values.
        /// </summary>
        private string GetCardType(POSResponse posResponse)
        {
            string cardType = "";

            if (string.IsNullOrEmpty(posResponse.IssuerName))
            {
                // Only the masked card number is available here, so the BIN lookup runs on it as a
                // prefix.
                posResponse.IssuerName = LookupIssuerName(posResponse.MaskedCardNumber);
            }
            if (string.IsNullOrEmpty(posResponse.CardType))
            {
                posResponse.CardType = LookupCardType(posResponse.MaskedCardNumber);
            }
            else if (posResponse.CardType == "token")
            {
                posResponse.CardType = "credit";
            }

            // Only the listed issuers get a label, and any other issuer or a null name leaves it
            // empty. A CardType other than "credit", including a null left by a failed lookup,
            // gives the debit label for the issuers that have one.
            switch (posResponse.IssuerName)
            {
                case "DINERSCLUB":
                    cardType = "Diners Club";
                    break;
                case "MASTERCARD":
                    cardType = posResponse.CardType == "credit" ? "MasterCard" : "MasterCard Debit";
                    break;
                case "AMEX":
                    cardType = "American Express";
                    break;
                case "JCB":
                    cardType = "JCB";
                    break;
                case "VISA":
                    cardType = posResponse.CardType == "credit" ? "VISA" : "VISA Debit";
                    break;
                case "DISCOVER":
                    cardType = "Discover";
                    break;
                case "CHINAUNIONPAY":
                    cardType = posResponse.CardType == "credit" ? "CUP" : "CUP Debit";
                    break;
            }

            return cardType;
        }

        /// <summary>
        /// Writes one full receipt copy: merchant header, transaction details, result text, footer
        /// and page terminator. A type of 1 gives the merchant copy. Any other value gives the
        /// customer copy.
        /// </summary>
        private void GetPrintDataBody(ReceiptData.ReceiptFormatter rf, OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse, string cardType, int type)
        {
            rf.WriteLine(null, MerchantNameShort);
            rf.WriteLine(null, MerchantName);
            rf.WriteLine(null, Address1);
            rf.WriteLine(null, Address2);
            if (type == 1)
            {
                rf.WriteLine(null, "Merchant Copy");
            }
            else
            {
                rf.WriteLine(null, "Customer Copy");
            }
            rf.WriteBlankLine();
            rf.Write2Col("Merchant ID", (OpiStoreIdOverride ?? opiRequest.SiteId));
            rf.Write2Col("Terminal ID", opiRequest.WSNo);
            // The masked last four digits are followed by C for credit or token cards and by D for
            // anything else.
            rf.Write2Col("Card No.", posResponse.MaskedLastFour + "(" + (((posResponse.CardType == "credit") || (posResponse.CardType == "token")) ? "C" : "D") + ")");
            rf.Write2Col("Expiry Date", posResponse.ExpiryDate);
            rf.Write2Col("Card Type", cardType);
            rf.Write2Col("Trans Type", opiRequest.TransType.ToString());
            rf.Write2Col("Trans Time", opiRequest.TransDateTime.ToString());
            rf.Write2Col("RRN", opiResponse.RRN);
            rf.Write2Col("Auth Code", posResponse.ApprovalCode);
            // The application label and AID lines are printed only for the two chip entry modes.
            if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
            {
                rf.Write2Col("App Label", posResponse.Tag50);
                rf.Write2Col("AID", posResponse.emvAID);
            }
            rf.Write2Col("AMOUNT", "US" + posResponse.ApprovedAmount);

            rf.WriteBlankLine();
            rf.WriteBlankLine();

            // A decline is reported first. An approval with ErrorCode "3021" prints as offline,
            // and every other response counts as approved.
            if (posResponse.Decision == "R")
            {
                rf.WriteLine(null, "TRANSACTION DECLINED");
            }
            else if (posResponse.ErrorCode == "3021")
            {
                rf.WriteLine(null, "Offline Approved");
                rf.WriteBlankLine();
                // Only the merchant copy gets a signature line, with extra blank lines above it.
                // The customer copy prints a note instead.
                if (type == 1)
                {
                    rf.WriteBlankLine();
                    rf.WriteBlankLine();
                    rf.WriteLine("Signature: ____________________");
                }
                else
                {
                    rf.WriteLine(null, "Offline Approved with Signature");
                }
            }
            else
            {
                // The PIN check is an exact text match, so any other verification text leads to
                // the signature wording.
                if (posResponse.CVMMethod == "Verified by PIN")
                {
                    rf.WriteLine(null, "Approved with PIN");
                }
                else
                {
                    rf.WriteLine(null, "Approved");
                    rf.WriteBlankLine();
                    if (type == 1)
                    {
                        rf.WriteBlankLine();
                        rf.WriteBlankLine();
                        rf.WriteLine("Signature: ____________________");
                    }
                    else
                    {
                        rf.WriteLine(null, "Approved with Signature");
                    }
                }
            }

            rf.WriteBlankLine();
            rf.WriteBlankLine();

            rf.WriteLine(null, Footer);
            rf.WriteLine(PageTerminator);
        }

        /// <summary>
        /// Builds the receipt text for an approved transaction. Hotel requests get a compact block
        /// with no page framing, and other requests get a merchant copy followed by a customer
        /// copy.
        /// </summary>
        private string TranslateToPrintData(OpiRequest opiRequest, OpiResponse opiResponse, POSResponse posResponse)
        {
            var rf = GetReceiptFormatter();
            // This must run before any receipt line is written. It fills IssuerName and turns
            // "token" into "credit", and the card-type label and the C or D marker both depend on
            // that.
            string cardType = GetCardType(posResponse);

            // IndustryCode is "1" whenever the request had a guest number, because
            // TranslateToPOSRequest forces it. The hotel layout masks the expiry as XX/XX.
            if (opiRequest.IndustryCode == "1")
            {
                rf.WriteLine(MerchantNameShort + " " + MerchantName + " " + Address1 + " " + Address2 + " Merchant ID: " + (OpiStoreIdOverride ?? opiRequest.SiteId) + " Terminal ID: " + opiRequest.WSNo);
                rf.WriteLine("Card No: " + posResponse.MaskedLastFour + "(" + (((posResponse.CardType == "credit") || (posResponse.CardType == "token")) ? "C" : "D") + ")" + " Expiry Date: XX/XX" + " Card Type: " + cardType + " Trans Type: " + opiRequest.TransType);
                rf.WriteLine("Trans Time: " + opiRequest.TransDateTime + " RRN: " + opiResponse.RRN + " Auth Code: " + posResponse.ApprovalCode + " AMOUNT: US" + posResponse.ApprovedAmount);
                if (posResponse.EntryMode == "icc" || posResponse.EntryMode == "ricc")
                {
                    rf.WriteLine("App Label: " + posResponse.Tag50 + " AID: " + posResponse.emvAID);
                }
                // Currency-conversion details are printed only in the hotel layout.
                if (posResponse.DCCAccepted)
                {
                    rf.WriteLine("Exchange Rate: " + posResponse.ExchangeRate + string.Format(" Rate includes {0}% margin", posResponse.Margin) + " Transaction Currency: " + posResponse.ForeignCurrencyAlpha + " " + posResponse.ForeignAmount);
                }
            }
            else
            {
                // Both copies go into the same formatter one after the other, so the reply holds
                // them as a single text.
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 1);
                GetPrintDataBody(rf, opiRequest, opiResponse, posResponse, cardType, 2);
            }

            return rf.ToString();
        }

        /// <summary>
        /// Builds the reply for a transaction message from the host or synthetic response. On the
        /// way it stores the transaction row that gives the RRN. For approvals it also sets the
        /// entry mode, token, receipt, issuer and currency-conversion fields. For declines it maps
        /// the host error code to a reply code.
        /// </summary>
        private OpiResponse TranslateToOpiResponse(OpiRequest opiRequest, POSRequest posRequest, POSResponse posResponse)
        {
            // The approved amount goes back to minor units, and decimal.ToInt32 cuts off any
            // fraction. For example, 125.505 times 100 is 12550.5, which is sent as 12550.
            OpiResponse opiResponse = new OpiResponse
            {
                SequenceNo = opiRequest.SequenceNo,
                TransType = opiRequest.TransType,
                TransAmount = decimal.ToInt32(posResponse.ApprovedAmount * 100),
                PAN = posResponse.MaskedLastFour,
                AuthCode = posResponse.ApprovalCode,
                MerchantId = (OpiStoreIdOverride ?? opiRequest.SiteId),
                TerminalId = opiRequest.WSNo,
                RespText = posResponse.Decision + "-" + posResponse.ErrorCode + " : " + posResponse.Message,
                OfflineFlag = "N"
            };

            if (!string.IsNullOrEmpty(posResponse.ExpiryDate))
            {
                // Applies the same four-character half swap used on the way in, so a non-empty
                // expiry must be at least four characters long.
                opiResponse.ExpiryDate = posResponse.ExpiryDate.Substring(2, 2) + posResponse.ExpiryDate.Substring(0, 2);
            }

            if (!string.IsNullOrEmpty(posResponse.RequestId))
            {
                // No row is written and no RRN is returned when the response has no RequestId.
                // This covers the synthetic redundant response and an inquiry that found no stored
                // response.
                opiResponse.RRN = GetRRNFromDatabaseAdd(opiRequest, posRequest, posResponse);
            }

            if (posResponse.Decision == "A")
            {
                switch (posResponse.ErrorCode)
                {
                    // For a redundant transaction, ProcessOpiRequest sets ApprovedAmount to
                    // ChargeAmount, so this check reports a full approval. A real host approval
                    // for less than the charge, such as 80.00 against 100.00, reports a partial
                    // approval.
                    case "100":
                        //Handles failed void - Transaction not found
                        if (opiRequest.TransType == TransType.Void)
                        {
                            opiResponse.RespCode = ResponseCode.TransactionApproved;
                            opiResponse.RespText = "Transaction Approved";
                        }
                        else
                        {
                            opiResponse.RespCode = (posRequest.ChargeAmount != posResponse.ApprovedAmount) ? ResponseCode.ApprovedForPartialAmount : ResponseCode.TransactionApproved;
                            opiResponse.RespText = (posRequest.ChargeAmount != posResponse.ApprovedAmount) ? "Approved for Partial Amount" : "Transaction Approved";
                        }
                        break;
                    // This code counts as an approval but is reported to the terminal as host
                    // unavailable, with the offline flag set to Y.
                    case "3021":
                        opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
                        opiResponse.RespText = "Host or Switch Unavailable";
                        opiResponse.OfflineFlag = "Y";
                        break;
                    default:
                        opiResponse.RespCode = ResponseCode.TransactionApproved;
                        opiResponse.RespText = "Transaction Approved";
                        break;
                }

                opiResponse.TransToken = posResponse.Token;

                // Only swiped and chip entry look at PinVerified. Contactless gets its own mode,
                // and every other entry mode, including "ricc", is reported as Others.
                switch (posResponse.EntryMode)
                {
                    case "swiped":
                        opiResponse.EntryMode = (posResponse.PinVerified == true) ? EntryMode.SwipingWithPIN : EntryMode.SwipingWithoutPIN;
                        break;
                    case "icc":
                        opiResponse.EntryMode = (posResponse.PinVerified == true) ? EntryMode.EMVWithOnlinePIN : EntryMode.EMVWithoutPIN;
                        break;
                    case "rfid":
                        opiResponse.EntryMode = EntryMode.ProximityViaMagneticStripe;
                        break;
                    default:
                        opiResponse.EntryMode = EntryMode.Others;
                        break;
                }

                if (opiRequest.TransType == TransType.TopupAuthorization || opiRequest.TransType == TransType.ReleaseAuthorization)
                {
                    // Top-ups and releases echo the requested change, not the new total the host
                    // approved, and they get no receipt. Token requests get no receipt either.
                    opiResponse.TransAmount = opiRequest.TransAmount;
                }
                else if (opiRequest.TransType != TransType.GetToken)
                {
                    opiResponse.PrintData = TranslateToPrintData(opiRequest, opiResponse, posResponse);
                }

                // When a receipt was just built, GetCardType has already filled these fields, so
                // the lookups run only for replies without a receipt.
                if (string.IsNullOrEmpty(posResponse.IssuerName))
                {
                    posResponse.IssuerName = LookupIssuerName(posResponse.MaskedCardNumber);
                }
                if (string.IsNullOrEmpty(posResponse.CardType))
                {
                    posResponse.CardType = LookupCardType(posResponse.MaskedCardNumber);
                }
                else if (posResponse.CardType == "token")
                {
                    posResponse.CardType = "credit";
                }

                // Issuers outside this list leave IssuerId unset in the reply.
                switch (posResponse.IssuerName)
                {
                    case "DINERSCLUB":
                        opiResponse.IssuerId = IssuerId.DinersClub;
                        break;
                    case "MASTERCARD":
                        opiResponse.IssuerId = (posResponse.CardType == "credit") ? IssuerId.MasterCardCredit : IssuerId.MasterCardDebit;
                        break;
                    case "AMEX":
                        opiResponse.IssuerId = IssuerId.AmericanExpress;
                        break;
                    case "JCB":
                        opiResponse.IssuerId = IssuerId.JCB;
                        break;
                    case "VISA":
                        opiResponse.IssuerId = (posResponse.CardType == "credit") ? IssuerId.VisaCredit : IssuerId.VisaDebit;
                        break;
                    case "DISCOVER":
                        opiResponse.IssuerId = IssuerId.Discover;
                        break;
                    case "CHINAUNIONPAY":
                        opiResponse.IssuerId = (posResponse.CardType == "credit") ? IssuerId.ChinaUnionPayCredit : IssuerId.ChinaUnionPayDebit;
                        break;
                }

                // When currency conversion is enabled, an accepted conversion gives indicator "1"
                // with the foreign amount and currency. A declined offer gives "2". When
                // conversion is disabled, the indicator is left unset.
                if (OpiDccEnabled == "true")
                {
                    if (posResponse.DCCAccepted)
                    {
                        opiResponse.DCCIndicator = "1";
                        opiResponse.BillingAmount = posResponse.ForeignAmount;
                        opiResponse.BillingCurrency = posResponse.ForeignCurrency;
                    }
                    else
                    {
                        opiResponse.DCCIndicator = "2";
                    }
                }
            }
            else
            {
                // Every non-approved decision lands here, including the "E" produced by an inquiry
                // that found nothing. A null or unlisted ErrorCode falls to the default and
                // becomes a generic Error.
                switch (posResponse.ErrorCode)
                {
                    case "3120":
                        opiResponse.RespCode = ResponseCode.DeviceNotRegistered;
                        opiResponse.RespText = "Device Not Registered";
                        break;
                    case "3003":
                        opiResponse.RespCode = ResponseCode.DeviceNotRegistered;
                        opiResponse.RespText = "Device Not Registered";
                        break;
                    case "3029":
                        opiResponse.RespCode = ResponseCode.DeviceNotRegistered;
                        opiResponse.RespText = "Device Not Registered";
                        break;
                    case "3022":
                        opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
                        opiResponse.RespText = "Host or Switch Unavailable";
                        break;
                    case "3133":
                        opiResponse.RespCode = ResponseCode.UserCancel;
                        opiResponse.RespText = "User Cancel";
                        break;
                    case "3134":
                        opiResponse.RespCode = ResponseCode.ReadCardError;
                        opiResponse.RespText = "Read Card Error";
                        break;
                    case "101":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "102":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "103":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "104":
                        opiResponse.RespCode = ResponseCode.DuplicateTransaction;
                        opiResponse.RespText = "Duplicate Transaction";
                        break;
                    case "111":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "112":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "150":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "151":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "152":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "153":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "154":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "161":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "201":
                        opiResponse.RespCode = ResponseCode.ReferToIssuer;
                        opiResponse.RespText = "Refer To Issuer";
                        break;
                    case "202":
                        opiResponse.RespCode = ResponseCode.ExpiredCard;
                        opiResponse.RespText = "Expired Card";
                        break;
                    case "203":
                        opiResponse.RespCode = ResponseCode.ReferToIssuerSpecial;
                        opiResponse.RespText = "Refer To Issuer, Special";
                        break;
                    case "204":
                        opiResponse.RespCode = ResponseCode.InsufficientFunds;
                        opiResponse.RespText = "Insufficient Funds";
                        break;
                    case "205":
                        opiResponse.RespCode = ResponseCode.LostCard;
                        opiResponse.RespText = "Lost Card";
                        break;
                    case "206":
                        opiResponse.RespCode = ResponseCode.StolenCard;
                        opiResponse.RespText = "Stolen Card";
                        break;
                    case "207":
                        opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
                        opiResponse.RespText = "Host Or Switch Unavailable";
                        break;
                    case "208":
                        opiResponse.RespCode = ResponseCode.FunctionNotSupported;
                        opiResponse.RespText = "Function Not Supported";
                        break;
                    case "209":
                        opiResponse.RespCode = ResponseCode.IncorrectPIN;
                        opiResponse.RespText = "Incorrect PIN";
                        break;
                    case "210":
                        opiResponse.RespCode = ResponseCode.ExceedsWithdrawalLimit;
                        opiResponse.RespText = "Exceeds Withdrawal Limit";
                        break;
                    case "211":
                        opiResponse.RespCode = ResponseCode.CVVValidationError;
                        opiResponse.RespText = "CVV Validation Error";
                        break;
                    case "212":
                        opiResponse.RespCode = ResponseCode.IncorrectPIN;
                        opiResponse.RespText = "Incorrect PIN";
                        break;
                    case "213":
                        opiResponse.RespCode = ResponseCode.InvalidTransaction;
                        opiResponse.RespText = "Invalid Transaction";
                        break;
                    case "214":
                        opiResponse.RespCode = ResponseCode.InvalidCardNumber;
                        opiResponse.RespText = "Invalid Card Number";
                        break;
                    case "220":
                        opiResponse.RespCode = ResponseCode.ReferToIssuer;
                        opiResponse.RespText = "Refer To Issuer";
                        break;
                    case "221":
                        opiResponse.RespCode = ResponseCode.ReferToIssuer;
                        opiResponse.RespText = "Refer To Issuer";
                        break;
                    case "222":
                        opiResponse.RespCode = ResponseCode.ReferToIssuer;
                        opiResponse.RespText = "Refer To Issuer";
                        break;
                    case "229":
                        opiResponse.RespCode = ResponseCode.SystemError;
                        opiResponse.RespText = "System Error";
                        break;
                    case "231":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "232":
                        opiResponse.RespCode = ResponseCode.SystemError;
                        opiResponse.RespText = "System Error";
                        break;
                    case "233":
                        opiResponse.RespCode = ResponseCode.InvalidTransaction;
                        opiResponse.RespText = "Invalid Transaction";
                        break;
                    case "234":
                        opiResponse.RespCode = ResponseCode.SystemError;
                        opiResponse.RespText = "System Error";
                        break;
                    case "235":
                        opiResponse.RespCode = ResponseCode.ReferToIssuer;
                        opiResponse.RespText = "Refer To Issuer";
                        break;
                    case "236":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "237":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "238":
                        opiResponse.RespCode = ResponseCode.AlreadyPaid;
                        opiResponse.RespText = "Already Paid";
                        break;
                    case "239":
                        opiResponse.RespCode = ResponseCode.ReferToIssuer;
                        opiResponse.RespText = "Refer To Issuer";
                        break;
                    case "241":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "242":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "243":
                        opiResponse.RespCode = ResponseCode.AlreadyPaid;
                        opiResponse.RespText = "Already Paid";
                        break;
                    case "245":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "246":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "247":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "248":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "250":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    case "251":
                        opiResponse.RespCode = ResponseCode.InvalidTransaction;
                        opiResponse.RespText = "Invalid Transaction";
                        break;
                    case "252":
                        opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
                        opiResponse.RespText = "Host Or Switch Unavailable";
                        break;
                    case "253":
                        opiResponse.RespCode = ResponseCode.InvalidTransaction;
                        opiResponse.RespText = "Invalid Transaction";
                        break;
                    case "254":
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                    default:
                        opiResponse.RespCode = ResponseCode.Error;
                        opiResponse.RespText = "Error";
                        break;
                }
            }

            return opiResponse;
        }

        /// <summary>
        /// Wraps the per-card results in a token reply. ProcessOpiTokenRequest sets Decision to "A"
        /// only when every card succeeded, and any other decision is reported as a partial approval
        /// rather than a failure.
        /// </summary>
        private OpiTokenResponse TranslateToOpiResponse(OpiTokenRequest opiTokenRequest, List<OpiTokenResponseCardInfo> opiTokenResponseCardInfo, POSResponse posResponse)
        {
            OpiTokenResponse opiTokenResponse = new OpiTokenResponse
            {
                SequenceNo = opiTokenRequest.SequenceNo,
                TransType = opiTokenRequest.TransType,
                RespCode = (posResponse.Decision == "A") ? ResponseCode.TransactionApproved : ResponseCode.ApprovedForPartialAmount,
                RespText = (posResponse.Decision == "A") ? "Transaction Approved" : "Approved for Partial Amount",
                CardInfo = opiTokenResponseCardInfo.ToArray()
            };

            return opiTokenResponse;
        }

        /// <summary>
        /// Builds one card entry from a tokenize response, keeping the caller's Record number so
        /// entries can be matched to request entries.
        /// </summary>
        private OpiTokenResponseCardInfo TranslateToOpiTokenResponseCardInfo(OpiTokenRequestCardInfo opiTokenRequestCardInfo, POSResponse posResponse)
        {
            // The PAN field carries the masked last four digits, upper-cased, and MaskedLastFour
            // being null leaves it null.
            OpiTokenResponseCardInfo opiTokenResponseCardInfo = new OpiTokenResponseCardInfo
            {
                Record = opiTokenRequestCardInfo.Record,
                PAN = posResponse.MaskedLastFour?.ToUpper(),
                TransToken = posResponse.Token
            };

            //Translating Issuer
            if (string.IsNullOrEmpty(posResponse.IssuerName))
            {
                posResponse.IssuerName = LookupIssuerName(posResponse.MaskedCardNumber);
            }
            if (string.IsNullOrEmpty(posResponse.CardType))
            {
                posResponse.CardType = LookupCardType(posResponse.MaskedCardNumber);
            }
            else if (posResponse.CardType == "token")
            {
                posResponse.CardType = "credit";
            }

            // The same issuer value is written to both IssuerId and IssuerID. Issuers outside the
            // list leave both unset.
            switch (posResponse.IssuerName)
            {
                case "DINERSCLUB":
                    opiTokenResponseCardInfo.IssuerId = IssuerId.DinersClub;
                    opiTokenResponseCardInfo.IssuerID = IssuerId.DinersClub;
                    break;
                case "MASTERCARD":
                    opiTokenResponseCardInfo.IssuerId = (posResponse.CardType == "credit") ? IssuerId.MasterCardCredit : IssuerId.MasterCardDebit;
                    opiTokenResponseCardInfo.IssuerID = (posResponse.CardType == "credit") ? IssuerId.MasterCardCredit : IssuerId.MasterCardDebit;
                    break;
                case "AMEX":
                    opiTokenResponseCardInfo.IssuerId = IssuerId.AmericanExpress;
                    opiTokenResponseCardInfo.IssuerID = IssuerId.AmericanExpress;
                    break;
                case "JCB":
                    opiTokenResponseCardInfo.IssuerId = IssuerId.JCB;
                    opiTokenResponseCardInfo.IssuerID = IssuerId.JCB;
                    break;
                case "VISA":
                    opiTokenResponseCardInfo.IssuerId = (posResponse.CardType == "credit") ? IssuerId.VisaCredit : IssuerId.VisaDebit;
                    opiTokenResponseCardInfo.IssuerID = (posResponse.CardType == "credit") ? IssuerId.VisaCredit : IssuerId.VisaDebit;
                    break;
                case "DISCOVER":
                    opiTokenResponseCardInfo.IssuerId = IssuerId.Discover;
                    opiTokenResponseCardInfo.IssuerID = IssuerId.Discover;
                    break;
                case "CHINAUNIONPAY":
                    opiTokenResponseCardInfo.IssuerId = (posResponse.CardType == "credit") ? IssuerId.ChinaUnionPayCredit : IssuerId.ChinaUnionPayDebit;
                    opiTokenResponseCardInfo.IssuerID = (posResponse.CardType == "credit") ? IssuerId.ChinaUnionPayCredit : IssuerId.ChinaUnionPayDebit;
                    break;
            }

            return opiTokenResponseCardInfo;
        }

        /// <summary>
        /// Builds a tokenize request for one card entry. A PAN is used when present, and otherwise
        /// the existing token is sent as the card number. No amounts or workstation fields are set.
        /// </summary>
        private POSRequest TranslateToPOSRequest(OpiTokenRequest opiTokenRequest, OpiTokenRequestCardInfo opiTokenRequestCardInfo)
        {
            POSRequest posRequest = new POSRequest
            {
                StoreId = (OpiStoreIdOverride ?? opiTokenRequest.SiteId),
                TerminalId = "1",
                ClientEnvironment = OpiClientEnvironmentOverride ?? opiTokenRequest.POSInfo,
                CardNumber = opiTokenRequestCardInfo.PAN ?? opiTokenRequestCardInfo.TransToken,
                RequestType = POSRequestType.BankCardTokenize,
                TokenType = OpiTokenType
            };

            if (!string.IsNullOrEmpty(opiTokenRequestCardInfo.ExpiryDate))
            {
                // Uses the same half swap as the transaction path, so a non-empty expiry must be
                // at least four characters long.
                posRequest.ExpiryDate = opiTokenRequestCardInfo.ExpiryDate.Substring(2, 2) + opiTokenRequestCardInfo.ExpiryDate.Substring(0, 2);
            }

            return posRequest;
        }

        /// <summary>
        /// Answers a transaction inquiry from the response stored for the given sequence number
        /// instead of calling the host. When nothing is found, or the request is not a proper
        /// inquiry, it returns a bare "E" decision, which the reply maps to a generic Error.
        /// </summary>
        private POSResponse GetPosResponseFromOpiTableForTransInq(OpiRequest opiRequest)
        {
            POSResponse posResponse = new POSResponse
            {
                Decision = "E"
            };

            if (opiRequest.TransType == TransType.TransInq && !string.IsNullOrEmpty(opiRequest.SequenceNo))
            {
                OpiDataRow d = OpiDatabase.GetLastBySequenceNo(int.Parse(opiRequest.SequenceNo));

                if (d.id != 0)
                {
                    // The stored XML was written by GetRRNFromDatabaseAdd, and DeserializeXml
                    // returns it as an object, so it is cast back to POSResponse.
                    posResponse = (POSResponse)ResponseSerializer.DeserializeXml(d.posResponse);
                }
            }

            return posResponse;
        }

        /// <summary>
        /// Detokenizes one card entry through TardisLib and returns the full PAN, an expiry and an
        /// issuer id. On any failure it returns an entry with only Record set and a null PAN, which
        /// ProcessOpiTokenRequest counts as a failed card.
        /// </summary>
        internal OpiTokenResponseCardInfo RunTardisRequest(OpiTokenRequest opiTokenRequest, OpiTokenRequestCardInfo opiTokenRequestCardInfo)
        {
            OpiTokenResponseCardInfo opiTokenResponseCardInfo = new OpiTokenResponseCardInfo
            {
                Record = opiTokenRequestCardInfo.Record
            };

            // An entry without a token is not sent and comes back with only its Record number.
            if (!string.IsNullOrEmpty(opiTokenRequestCardInfo.TransToken))
            {
                TardisLib.TardisDecryptRequest tardisDecryptionRequest = new TardisLib.TardisDecryptRequest
                {
                    ClientId = "",
                    StoreId = OpiStoreIdOverride ?? opiTokenRequest.SiteId,
                    TerminalId = "1",
                    Token = opiTokenRequestCardInfo.TransToken,
                    ReferenceId = opiTokenRequest.SequenceNo
                };

                try
                {
                    // The service URL is read from configuration on every call, and a new manager
                    // is built for each card entry.
                    TardisLib.TardisServiceParameters parms = new TardisLib.TardisServiceParameters
                    {
                        ServiceUrl = WelsaLor.Utilities.ConfigurationManagerEx.GetStringSetting("decryptionServiceUrl", ""),
                        KeyContainerName = "FCCTardisKey",
                        ValidationPassword = "Encypted Value"
                    };

                    TardisLib.TardisManager tardisManager = new TardisLib.TardisManager(parms);
                    TardisLib.TardisResponseData tardisDecryptionResponse = (TardisLib.TardisResponseData)tardisManager.DecryptToken(tardisDecryptionRequest);

                    opiTokenResponseCardInfo.PAN = tardisDecryptionResponse.accountNumber;
                    // Builds a YYMM expiry. The year keeps its last two digits and both parts are
                    // zero-padded, so month 7 becomes "07".
                    opiTokenResponseCardInfo.ExpiryDate = (tardisDecryptionResponse.expYear % 100).ToString("00", OpiCulture) + tardisDecryptionResponse.expMonth.ToString("00", OpiCulture);

                    // These lookups use the full detokenized PAN, unlike the response paths, which
                    // only have the masked number.
                    string IssuerName = LookupIssuerName(opiTokenResponseCardInfo.PAN);
                    string CardType = LookupCardType(opiTokenResponseCardInfo.PAN);

                    switch (IssuerName)
                    {
                        case "DINERSCLUB":
                            opiTokenResponseCardInfo.IssuerId = IssuerId.DinersClub;
                            opiTokenResponseCardInfo.IssuerID = IssuerId.DinersClub;
                            break;
                        case "MASTERCARD":
                            opiTokenResponseCardInfo.IssuerId = (CardType == "credit") ? IssuerId.MasterCardCredit : IssuerId.MasterCardDebit;
                            opiTokenResponseCardInfo.IssuerID = (CardType == "credit") ? IssuerId.MasterCardCredit : IssuerId.MasterCardDebit;
                            break;
                        case "AMEX":
                            opiTokenResponseCardInfo.IssuerId = IssuerId.AmericanExpress;
                            opiTokenResponseCardInfo.IssuerID = IssuerId.AmericanExpress;
                            break;
                        case "JCB":
                            opiTokenResponseCardInfo.IssuerId = IssuerId.JCB;
                            opiTokenResponseCardInfo.IssuerID = IssuerId.JCB;
                            break;
                        case "VISA":
                            opiTokenResponseCardInfo.IssuerId = (CardType == "credit") ? IssuerId.VisaCredit : IssuerId.VisaDebit;
                            opiTokenResponseCardInfo.IssuerID = (CardType == "credit") ? IssuerId.VisaCredit : IssuerId.VisaDebit;
                            break;
                        case "DISCOVER":
                            opiTokenResponseCardInfo.IssuerId = IssuerId.Discover;
                            opiTokenResponseCardInfo.IssuerID = IssuerId.Discover;
                            break;
                        case "CHINAUNIONPAY":
                            opiTokenResponseCardInfo.IssuerId = (CardType == "credit") ? IssuerId.ChinaUnionPayCredit : IssuerId.ChinaUnionPayDebit;
                            opiTokenResponseCardInfo.IssuerID = (CardType == "credit") ? IssuerId.ChinaUnionPayCredit : IssuerId.ChinaUnionPayDebit;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged and not rethrown. Fields set before the failure stay
                    // set, so a PAN that was already filled still counts as a success.
                    context.entry.LogMessage(e);
                }
            }

            return opiTokenResponseCardInfo;
        }

        /// <summary>
        /// Handles one transaction message from start to finish and always returns XML. Any
        /// exception, from parsing, translation, the void of a prior transaction or the host call,
        /// becomes a FormatError reply carrying the exception message.
        /// </summary>
        internal string ProcessOpiRequest(OpiRequest opiRequest)
        {
            try
            {
                // The request is logged before translation. TranslateToPOSRequest and the
                // stored-row lookup change IndustryCode, OriginalRRN and TransToken on this same
                // object.
                context.entry.LogMessage("opiRequest", Serialize(opiRequest), false, true);

                POSRequest posRequest = TranslateToPOSRequest(opiRequest);

                POSResponse posResponse;

                // When the transaction was already approved, a synthetic approval with code "100"
                // and the charge amount replaces the host call. A null ChargeAmount becomes 0.00.
                // It has no RequestId, so TranslateToOpiResponse writes no row and returns no RRN.
                if (IsRedundantTransaction(posRequest, opiRequest))
                {
                    posResponse = new POSResponse
                    {
                        Decision = "A",
                        ErrorCode = "100",
                        Message = "RedundantTransaction",
                        ApprovalCode = "99999",
                        ApprovedAmount = posRequest.ChargeAmount ?? 0.00M
                    };
                }
                else
                {
                    if (opiRequest.TransType == TransType.TransInq)
                    {
                        // Inquiries never reach the host and are answered from the response stored
                        // for their sequence number.
                        posResponse = GetPosResponseFromOpiTableForTransInq(opiRequest);
                    }
                    else
                    {
                        posResponse = RunRequest(posRequest);
                    }
                }

                OpiResponse opiResponse = TranslateToOpiResponse(opiRequest, posRequest, posResponse);

                string response = Serialize(opiResponse);

                context.entry.LogMessage("opiResponse", response, false, true);

                return response;
            }
            catch (Exception e)
            {
                return OpiResponseLogAndReturnFormatError(e.Message);
            }
        }

        /// <summary>
        /// Handles a bulk tokenize or a detokenize message card by card and builds one reply. A
        /// card failure marks the whole reply as partial instead of stopping the loop. The raw
        /// message is passed in so that a separate masked copy can be logged.
        /// </summary>
        internal string ProcessOpiTokenRequest(OpiTokenRequest opiTokenRequest, object message)
        {
            try
            {
                // The raw message is parsed again into a second object and masked there, so the
                // request being processed keeps its real PANs and tokens.
                LogMaskedOpiTokenRequest(message);

                List<OpiTokenResponseCardInfo> opiTokenResponseCardInfo = new List<OpiTokenResponseCardInfo>();

                POSResponse posResponse = new POSResponse();

                // Starts true and turns false as soon as any card fails. Three cards with one
                // failure give a partial-approval reply holding two entries, or three when
                // DisplayEmptyCardInfo is "true". An empty card list leaves it true and gives an
                // approved reply with no entries.
                bool condition = true;

                foreach (OpiTokenRequestCardInfo i in opiTokenRequest.CardInfo)
                {
                    // The type is checked inside the loop, so an unsupported type returns a
                    // FormatError reply when the first card is reached. With no cards, the loop
                    // never runs and the reply is an approval.
                    if (opiTokenRequest.TransType == TransType.GetTokenBulk)
                    {
                        POSRequest posRequest = TranslateToPOSRequest(opiTokenRequest, i);

                        posResponse = RunRequest(posRequest);

                        if (posResponse.Decision == "A")
                        {
                            opiTokenResponseCardInfo.Add(TranslateToOpiTokenResponseCardInfo(i, posResponse));
                        }
                        else
                        {
                            if (DisplayEmptyCardInfo == "true")
                            {
                                opiTokenResponseCardInfo.Add(TranslateToOpiTokenResponseCardInfo(i, posResponse));
                            }
                            condition = false;
                        }
                    }
                    else if (opiTokenRequest.TransType == TransType.GetPAN)
                    {
                        OpiTokenResponseCardInfo tardisValues = RunTardisRequest(opiTokenRequest, i);

                        if (!string.IsNullOrEmpty(tardisValues.PAN))
                        {
                            opiTokenResponseCardInfo.Add(tardisValues);
                        }
                        else
                        {
                            if (DisplayEmptyCardInfo == "true")
                            {
                                opiTokenResponseCardInfo.Add(tardisValues);
                            }
                            condition = false;
                        }
                    }
                    else
                    {
                        return OpiTokenResponseLogAndReturnFormatError(null);
                    }
                }

                // Only Decision is read from this object when the reply is built. In the bulk path
                // it still holds the last card's host response.
                posResponse.Decision = condition ? "A" : "E";

                OpiTokenResponse opiTokenResponse = TranslateToOpiResponse(opiTokenRequest, opiTokenResponseCardInfo, posResponse);

                // Serializing before masking is needed. LogMaskedOpiTokenResponse masks the card
                // entries in place, and masking first would send masked PANs and tokens back to
                // the terminal.
                string response = Serialize(opiTokenResponse);

                LogMaskedOpiTokenResponse(opiTokenResponse);

                return response;
            }
            catch (Exception e)
            {
                return OpiTokenResponseLogAndReturnFormatError(e.Message);
            }
        }

        /// <summary>
        /// Masks the PAN and token of every entry on the reply object itself and then logs it. It
        /// must therefore run after the reply text has been produced.
        /// </summary>
        internal void LogMaskedOpiTokenResponse(OpiTokenResponse opiTokenResponse)
        {
            foreach (var i in opiTokenResponse.CardInfo)
            {
                if (!string.IsNullOrEmpty(i.PAN))
                {
                    i.PAN = MaskUtil.GetMaskedPan(i.PAN, 'X', 6, 4);
                }
                if (!string.IsNullOrEmpty(i.TransToken))
                {
                    i.TransToken = MaskUtil.GetMaskedPan(i.TransToken, 'X', 6, 4);
                }
            }

            context.entry.LogMessage("opiTokenResponse", Serialize(opiTokenResponse), false, true);
        }

        /// <summary>
        /// Parses the raw message into a separate object and masks every PAN and token before
        /// logging. A message whose CardInfo is missing throws here, inside the caller's try, and
        /// produces a FormatError reply.
        /// </summary>
        internal void LogMaskedOpiTokenRequest(object message)
        {
            OpiTokenRequest d = (OpiTokenRequest)RequestSerializer.DeserializeXml(message.ToString());

            foreach (var i in d.CardInfo)
            {
                if (!string.IsNullOrEmpty(i.PAN))
                {
                    i.PAN = MaskUtil.GetMaskedPan(i.PAN, 'X', 6, 4);
                }
                if (!string.IsNullOrEmpty(i.TransToken))
                {
                    i.TransToken = MaskUtil.GetMaskedPan(i.TransToken, 'X', 6, 4);
                }
            }

            context.entry.LogMessage("opiTokenRequest", Serialize(d), false, true);
        }

        /// <summary>
        /// Builds, logs and returns a token reply with FormatError and the given text. The text may
        /// be null, as it is for an unsupported token type.
        /// </summary>
        internal string OpiTokenResponseLogAndReturnFormatError(string RespText)
        {
            OpiTokenResponse opiTokenResponse = new OpiTokenResponse
            {
                RespCode = ResponseCode.FormatError,
                RespText = RespText
            };

            string response = Serialize(opiTokenResponse);

            context.entry.LogMessage("opiTokenResponse", response, false, true);

            return response;
        }

        /// <summary>
        /// Builds, logs and returns a transaction reply with FormatError and the given text. It is
        /// the fallback for every exception caught in DoIt and ProcessOpiRequest.
        /// </summary>
        internal string OpiResponseLogAndReturnFormatError(string RespText)
        {
            OpiResponse opiResponse = new OpiResponse
            {
                RespCode = ResponseCode.FormatError,
                RespText = RespText
            };

            string response = Serialize(opiResponse);

            context.entry.LogMessage("opiResponse", response, false, true);

            return response;
        }

        /// <summary>
        /// Entry point for one raw message. The message's text form is deserialized as either
        /// request type, and XML that cannot be parsed becomes a FormatError reply.
        /// </summary>
        internal string DoIt(object message)
        {
            try
            {
                object request = RequestSerializer.DeserializeXml(message.ToString());

                // The exact runtime type is compared, so a subclass of either request type would
                // fall through to the format error.
                if (request.GetType() == typeof(OpiRequest))
                {
                    return ProcessOpiRequest(request as OpiRequest);
                }
                else if (request.GetType() == typeof(OpiTokenRequest))
                {
                    return ProcessOpiTokenRequest(request as OpiTokenRequest, message);
                }
                else
                {
                    return OpiResponseLogAndReturnFormatError(null);
                }
            }
            catch (Exception e)
            {
                return OpiResponseLogAndReturnFormatError(e.Message);
            }
        }
        /// <summary>
        /// StringWriter whose reported encoding is UTF-8 without a byte order mark. XmlSerializer
        /// writes that encoding into the XML declaration of every serialized reply and log entry.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => new UTF8Encoding(false);
        }
    }
}
