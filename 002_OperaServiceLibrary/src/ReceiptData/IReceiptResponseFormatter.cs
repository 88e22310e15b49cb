/*
 * Fills receipt data using a POS request and response together with the matching transaction
 * request and response.
 */
using Atlas.Utilities;
using WelsaLor.Utilities;
using WelsaLor;
using System.Data.SqlClient;


namespace OperaServiceLibrary.ReceiptData
{
    public interface IReceiptResponseFormatter
    {
        void PopulateReceiptData(POSRequest preq, POSResponse prsp, TransactionRequest treq, TransactionResponse trsp);
    }
}
