using System;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Util;

namespace WelsaLor
{
    /// <summary>
    /// A token-only transaction (createTokenOnly): a card read on the request's lane, tokenized by
    /// SynolixAgentTokenRequestor.
    /// </summary>
    internal class GetTokenFromSynolix
    {
        public TransactionResponse GetToken(TransactionRequest req, IAuthorizeProcessor processor, IMsrLogger logger, ConfigHelper cfg)
        {
            var requestor = new SynolixAgentTokenRequestor(logger, cfg, req.TokenType, req);
            TransactionResponse rsp = RunCardRead(req, requestor.CardRead_Event);
            if (rsp != null)
                return rsp;
            rsp = ReadResponse(requestor.Result);
            rsp.Token = requestor.token;
            rsp.ErrorCode = requestor._errorcode;
            rsp.TokenExpiration = requestor._expiryDate;
            rsp.MaskedCardNumber = requestor._maskedCardNumber;
            rsp.NameOnCard = requestor._nameOnCard;
            if (requestor._cardExpMonth != null)
                rsp.ExpiryDate = requestor._cardExpMonth + requestor._cardExpYear;
            // The Freeway tokenizer answers "100", CardStor a masked number with its token.
            if (rsp.Decision == "A" && requestor._errorcode != "100" && requestor._maskedCardNumber == null)
            {
                rsp.Decision = "E";
                rsp.Message = "No token";
            }
            return rsp;
        }

        /// <summary>
        /// Reads one card on the request's lane, the handler seeing each event. Returns the error
        /// response when the lane has no device, else null once the read has ended.
        /// </summary>
        internal static TransactionResponse RunCardRead(TransactionRequest req, EventHandler<MsrOperationEventArgs> handler)
        {
            MsrDeviceLane lane = MsrLibKernel.GetLane(req.LaneId, false);
            IMsrDeviceInstance device = lane == null ? null : lane.Device;
            if (device == null)
                return new TransactionResponse { Decision = "E", Message = "No device", ErrorCode = "500" };
            using (IMsrCardReadOperation op = device.OpenCardReadOperation(new CardReadOptions()))
            {
                op.Event += handler;
                op.Begin();
                using (req.CancellationToken.Register(() => op.Abort("Connection Dropped")))
                    op.Run(null, -1, true);
            }
            return null;
        }

        /// <summary>
        /// "A" for a card read (the FPE driver posts its card read with no result), "E" for a
        /// cancelled or failed one.
        /// </summary>
        internal static TransactionResponse ReadResponse(MsrOperationResult? result)
        {
            var rsp = new TransactionResponse();
            if (result == MsrOperationResult.Success || result == null)
            {
                rsp.Decision = "A";
                return rsp;
            }
            rsp.Decision = "E";
            rsp.Message = result == MsrOperationResult.ReadCancelled ? "Card read cancelled" : "Card read failed";
            return rsp;
        }
    }

    /// <summary>
    /// A card-read-only transaction (cardRead): the tracks of a card read on the request's lane,
    /// taken by SynolixAgentTrackDataRequestor.
    /// </summary>
    internal class GetCardRead
    {
        public TransactionResponse GetTrackData(TransactionRequest req, IAuthorizeProcessor processor, IMsrLogger logger, ConfigHelper cfg)
        {
            var requestor = new SynolixAgentTrackDataRequestor(logger, cfg, req.TokenType, req);
            TransactionResponse rsp = GetTokenFromSynolix.RunCardRead(req, requestor.CardRead_Event);
            if (rsp != null)
                return rsp;
            rsp = GetTokenFromSynolix.ReadResponse(requestor.Result);
            rsp.ErrorCode = requestor._errorcode;
            rsp.NameOnCard = requestor._nameOnCard;
            rsp.EncMode = requestor._EncMode;
            rsp.EntryMode = requestor._EntryMode;
            rsp.MsrType = requestor._MsrType;
            rsp.Track1 = requestor._Track1;
            rsp.Track1e = requestor._Track1e;
            rsp.Track1m = requestor._Track1m;
            rsp.Track1len = requestor._Track1len;
            rsp.Track2 = requestor._Track2;
            rsp.Track2e = requestor._Track2e;
            rsp.Track2m = requestor._Track2m;
            rsp.Track2len = requestor._Track2len;
            rsp.Tracke = requestor._Tracke;
            rsp.TrackKsn = requestor._TrackKsn;
            return rsp;
        }
    }
}
