/*
 * Extends the ISL payment request with a verbal authorization code, copied into both the direct
 * and the reauthorization request when present. Parse fills the request from fixed positions of
 * the incoming field array, adding VerbalAuthCode, JsToken and CheckSum after CheckOpenTime.
 * Processing itself is inherited unchanged.
 */
using System;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    public class IslPay3Request : IslPay2Request
    {
        public string VerbalAuthCode { get; set; }

        /// <summary>
        /// An empty or null code leaves the VerbalAuthCode of the base request as it was built.
        /// </summary>
        protected override POSRequest CreateNonReauthPosRequest(string merchantReferenceCode, decimal floorLimit)
        {
            var request = base.CreateNonReauthPosRequest(merchantReferenceCode, floorLimit);
            if (!string.IsNullOrEmpty(VerbalAuthCode))
            {
                request.VerbalAuthCode = VerbalAuthCode;
            }
            return request;
        }

        protected override POSRequest CreateReauthPosRequest(string refCode, string requestID)
        {
            var request = base.CreateReauthPosRequest(refCode, requestID);
            if (!string.IsNullOrEmpty(VerbalAuthCode))
            {
                request.VerbalAuthCode = VerbalAuthCode;
            }
            return request;
        }

        /// <summary>
        /// Fields are read by fixed position. A short array throws partway through, and the error
        /// is logged and passed on to the caller, so no partly filled request is returned.
        /// </summary>
        public static Request Parse (string[] inputInformation, LogEntry log)
        {
            IslPay3Request request = new IslPay3Request ();
            try
            {
                int index = 0;
                request.Type = inputInformation[index++];
                request.MerchantId = inputInformation[index++];
                request.EntryMode = inputInformation[index++];
                request.Track2Data = inputInformation[index++];
                request.Track1Name = inputInformation[index++];
                request.MaskedCardNumber = inputInformation[index++];
                request.ExpMonthYear = inputInformation[index++];
                request.IssueNumber = inputInformation[index++];
                request.FloorLimitString = inputInformation[index++];
                decimal decTemp;
                // An unparsable amount becomes 0 rather than failing the parse.
                request.OriginalAmount = decimal.TryParse (inputInformation[index++], out decTemp) ? decTemp : 0M;
                int tempInteger;
                // Unparsable options become 0, which RequestType has no case for, so such a
                // message fails later when its request is built.
                request.Options = int.TryParse (inputInformation[index++], out tempInteger) ? tempInteger : 0;
                request.MicrosCheckRefId = inputInformation[index++];
                request.TransDate = inputInformation[index++];
                request.TransTime = inputInformation[index++];
                request.CardType = inputInformation[index++];
                request.TransType = inputInformation[index++];
                request.EmployeeId = inputInformation[index++];
                request.RevenueCenterNumber = inputInformation[index++];
                request.TipAmount = inputInformation[index++];
                request.TaxAmount = inputInformation[index++];
                request.CheckNumber = inputInformation[index++];
                request.QRSeq = inputInformation[index++];
                request.OrigAuthAmount = inputInformation[index++];
                // The EMSR block arrives encoded and is decoded here, so later code and
                // MaskedCloneForLog work on the [GS]/[RS] tag text.
                request.EMsrDataBlock = Ascii.FromBinary (inputInformation[index++], EncodeMode.ISLISODecode);
                request.CashBackAmount = inputInformation[index++];
                // Goes through the RequestID setter, storing the earlier transaction's ID in
                // _requestID for voids and reauthorizations.
                request.RequestID = inputInformation[index++];
                request.CheckOpenTime = inputInformation[index++];
                request.VerbalAuthCode = inputInformation[index++];
                request.JsToken = inputInformation[index++];
                request.CheckSum = inputInformation[index++];
            }
            catch (Exception error)
            {
                log.LogMessage (error);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            return request;
        }
    }
}
