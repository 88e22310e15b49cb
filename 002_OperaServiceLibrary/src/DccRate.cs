/*
 * Asks the service for currency-conversion data for a card range and amount. It writes the
 * response's rate source, exchange rate, margin, foreign currency codes, foreign amount, rate
 * lifetime and request id as "[FS]"-separated fields after the header, type and return code.
 */
using System;
using System.Net.Sockets;
using WelsaLor.Utilities;
using WelsaLor;   



namespace OperaServiceLibrary
{
    public class DccRate : Request
    {
        public string CardBin
        {
            get;
            set;
        }

        public string TransactionAmount
        {
            get;
            set;
        }
        public override string ProcessMessage(InputBase ib)
        {
            // A null TransactionAmount converts to 0, and non-numeric text throws FormatException
            // before any request is sent; a fresh GUID serves as the merchant reference on every
            // call.
            POSRequest request = new POSRequest
            {
                StoreId = StoreId,
                TerminalId = TerminalId,
                ClientEnvironment = ClientEnvironment,
                RequestType = POSRequestType.GetDCCData,
                ChargeAmount = System.Convert.ToDecimal(TransactionAmount),
                CardNumber = CardBin,
                MerchantReferenceCode = System.Guid.NewGuid().ToString()
            };


            POSResponse response = ib.RunRequest(request);
            string strResponseMessage;
            strResponseMessage = GetHeader();
            strResponseMessage = strResponseMessage + Type + "[FS]";
            strResponseMessage += MakeReturnCode(response);
            strResponseMessage = strResponseMessage + response.Message + "[FS]";
            strResponseMessage = strResponseMessage + response.RateSource + "[FS]";
            strResponseMessage = strResponseMessage + response.ExchangeRate + "[FS]";
            strResponseMessage = strResponseMessage + response.Margin + "[FS]";
            strResponseMessage = strResponseMessage + response.ForeignCurrency + "[FS]";
            strResponseMessage = strResponseMessage + response.ForeignCurrencyAlpha + "[FS]";
            strResponseMessage = strResponseMessage + response.ForeignAmount + "[FS]";
            strResponseMessage = strResponseMessage + response.RateLifetime + "[FS]";
            strResponseMessage = strResponseMessage + response.RequestId + "[FS]";
            return TerminateReponse(strResponseMessage);
        }

    }
}
