using Atlas.Utilities;
using WelsaLor.Utilities;
using WelsaLor;
using FCC.v9.Configuration;
using System.Data.SqlClient;
using WelsaLor.DTO;
using OpLib.Logging;

using QueryType   = Atlas.Utilities.ReceiptQueryHelper.QueryType;
using Amount      = FC.Core.Protocols.UnifiedAmount;
using FC.Core.Shared.IO;
using FC.Core.TerminalProtocol;
using FC.Core.TerminalProtocol.Receipt;
using FC.Core.Iso8583.MessageIO;

namespace OperaServiceLibrary.ReceiptData
{
    public interface IReceiptResponseFormatter
    {
        /// <summary>
        /// Fills receipt fields on the POS response from the original request and the host
        /// transaction pair. All four objects describe one transaction and are expected to be
        /// present.
        /// </summary>
        void PopulateReceiptData(POSRequest preq, POSResponse prsp, TransactionRequest treq, TransactionResponse trsp);
    }
}
