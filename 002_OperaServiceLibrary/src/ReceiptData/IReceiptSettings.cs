/*
 * Read-only receipt settings: printing flags and text, the merchant currency, and lookups of a
 * BinMap by card type and of a LanguageTable by language and table name.
 */
using MsrLib.Logging;
using Atlas.Utilities;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.ReceiptData
{
    public interface IReceiptSettings
    {
        bool CertificationMode { get; }
        BinMap GetBinMap(string cardType);
        LanguageTable GetLanguageTable(string language, string tableName );
        bool DisplayPreAuthTransType { get; }
        string MerchantCurrencyCode { get; }
        bool PrintSignatureLine { get; }
        string SignatureDisclaimer { get; }
    }
}
