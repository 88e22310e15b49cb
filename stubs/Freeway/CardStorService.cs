// Stands in for the gateway's card storage and tokenize web services (outside code): plain stand-ins
// that never contact a network. CardStorService "create" issues the token derived from the card (as
// SoapClient does); "update" and "refresh" answer for a token issued earlier, and decline an unknown one.
// FreewayService.Tokenize derives its token from the card data it is given.
using System;

namespace Freeway.Clients.SoapWebReference
{
    public class CardStorService
    {
        public string Url { get; set; }

        public CardStorResponse Submit(CardStorRequest request)
        {
            TokenInformation ti = null;
            string pan = null;
            if (request.operation == "create")
                ti = SoapClient.TokenInformationOf(request.card, request.pos);
            else
                ti = SoapClient.Token(request.token, out pan);
            if (ti != null && request.operation == "update" && request.card != null)
            {
                ti.cardExpirationMonth = request.card.expirationMonth ?? ti.cardExpirationMonth;
                ti.cardExpirationYear = request.card.expirationYear ?? ti.cardExpirationYear;
                SoapClient.Keep(ti, pan);
            }
            return new CardStorResponse
            {
                decision = ti == null ? "REJECT" : "ACCEPT",
                reasonCode = ti == null ? SoapClient.Declined : SoapClient.Approved,
                requestId = SoapClient.NewRequestId(),
                tokenInformation = ti
            };
        }
    }

    public class FreewayService
    {
        public string Url { get; set; }

        public TokenizeResult Tokenize(string clientId, string merchantId, string terminalId, string cardData)
        {
            bool success = !String.IsNullOrEmpty(cardData);
            return new TokenizeResult
            {
                Success = success,
                PanToken = success ? SoapClient.DigitsOf(cardData, 16) : null,
                ResponseCode = success ? SoapClient.Approved : SoapClient.Declined
            };
        }
    }

    [Serializable]
    public class TokenizeResult
    {
        public bool Success { get; set; }
        public string PanToken { get; set; }
        public string ResponseCode { get; set; }
    }
}
