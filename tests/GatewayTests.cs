using System.Collections.Specialized;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Util;
using Xunit;

namespace Tests
{
    public class GatewayTests
    {
        static TransactionResponse Sale(decimal amount)
        {
            var dispatcher = new FigaroFreewayDispatcher(new ConfigHelper(new NameValueCollectionConfigProvider(new NameValueCollection())), NullMsrLogger.NullLogger);
            return dispatcher.AuthorizePayment(new TransactionRequest
            {
                StoreId = "S1", TerminalId = "T1", CardNumber = "4111111111111111", ExpiryDate = "1229",
                TransactionAmount = amount, TransactionType = TransactionType.Purchase, TransactionMode = TransactionMode.SaleMode
            });
        }

        [Fact]
        public void SoapClientApprovesASaleAndDeclinesByItsRule()
        {
            var approved = Sale(10.00m);
            Assert.Equal("A", approved.Decision);
            Assert.Equal(10.00m, approved.ApprovedAmount);
            Assert.Equal("1229", approved.ExpiryDate);
            Assert.Equal("R", Sale(10.13m).Decision);

            // A hotel sale whose rate lookup runs offline goes on without DCC.
            var offline = new FigaroFreewayDispatcher(new ConfigHelper(new NameValueCollectionConfigProvider(new NameValueCollection())), NullMsrLogger.NullLogger).AuthorizePayment(new TransactionRequest
            {
                StoreId = "S1", TerminalId = "T1", CardNumber = "4111111111111111", ExpiryDate = "1229", MaskedCardNumber = "411111XXXXXX1111", TransactionAmount = 10.00m,
                TransactionType = TransactionType.Purchase, TransactionMode = TransactionMode.SaleMode, UseDcc = true, IndustryDataType = "hotel", ForceOffline = true
            });
            Assert.False(offline.DccElected);
        }
    }
}
