using Freeway.Clients.SoapWebReference;
using MsrLib;

namespace WelsaLor
{
    /// <summary>
    /// The host a lane's transaction is authorized at (FreewayAuthorizeProcessor).
    /// </summary>
    public interface IAuthorizeProcessor
    {
        FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest treq, PaymentStateData psd, MsrOperationEventArgs e);
        ReplyMessage GetDCCInformation(TransactionRequest treq, PaymentStateData psd, MsrOperationEventArgs ev);
        ReplyMessage GetDCCInformation(TransactionRequest treq);
        void PerformFollowupRequest(PaymentStateData psd, MsrOperationEventArgs e);
        void ReverseAuthorization(PaymentStateData psd, MsrOperationEventArgs e);
        HostResponseData RequestKeyExchange(TransactionRequest treq, MsrOperationEventArgs e);
    }
}
