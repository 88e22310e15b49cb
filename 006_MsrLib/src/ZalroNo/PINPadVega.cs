using System.Collections.Generic;
using ObviRia;
using OperaServiceLibrary.SyroLix;
using ChipTags = MsrLib.ChipTags;

namespace ZalroNo
{
    /// <summary>
    /// The Vega EMV application's side of the PIN pad: the EMV_INIT data built from the
    /// configuration, as elements of a 2-byte tag and a 2-byte length (the layout of the CPX EMV
    /// messages). The terminal's own values come first, then one template per AID (0xFF01), per CA
    /// key (0xFF02) and, when the PIN pad reads contactless cards, the contactless template
    /// (0xFF03).
    /// </summary>
    internal class PINPadVega
    {
        /// <summary>
        /// The value goes to the terminal as the transaction type byte of EMV_START.
        /// </summary>
        public enum EmvTransactionType
        {
            EMV_TRANSACTION_NONE,
            EMV_PURCHASE,
            EMV_REFUND
        }

        private const int Tag_AidTemplate = 0xFF01;
        private const int Tag_CAKeyTemplate = 0xFF02;
        private const int Tag_ContactlessTemplate = 0xFF03;

        private readonly ConfigObject _config;

        public PINPadVega(ConfigObject config)
        {
            _config = config;
        }

        /// <summary>
        /// txnObject is the transaction the data is for; at initialization there is none (null).
        /// The serial number goes in as the IFD serial number (9F1E), its last eight characters.
        /// </summary>
        public byte[] BuildInitilizationData(object txnObject, string serial)
        {
            var elems = new List<ChipDataElement>();
            ConfigObject.EMVProperties emv = _config.EMV;
            AddBcd(elems, ChipTags.TerminalCountryCode, emv.CountryCode);
            AddBcd(elems, ChipTags.TransactionCurrencyCode, emv.CurrencyCode);
            AddBcd(elems, ChipTags.TerminalType, emv.TerminalType);
            AddBcd(elems, ChipTags.TerminalCapabilities, emv.TerminalCapabilities);
            AddBcd(elems, ChipTags.AdditionalTerminalCapabilities, emv.AdditionalTerminalCapabilities);
            AddBcd(elems, ChipTags.MerchantCategoryCode, _config.Terminal.MerchantCatCode);
            AddText(elems, ChipTags.TerminalIdentification, _config.Host.TerminalID);
            AddText(elems, ChipTags.MerchantIdentifier, _config.Host.MerchantID);
            if (!string.IsNullOrEmpty(serial))
                AddText(elems, ChipTags.InterfaceDeviceIFDSerialNumber, serial.Length > 8 ? serial.Substring(serial.Length - 8) : serial);

            foreach (ConfigObject.RIDProperties rid in _config.RIDList)
            {
                foreach (ConfigObject.AIDProperties aid in rid.AIDList)
                {
                    var t = new List<ChipDataElement>();
                    AddBcd(t, ChipTags.ApplicationIdentifierAIDterminal, aid.AID);
                    AddBcd(t, ChipTags.ApplicationVersionNumber2, aid.AppVersion);
                    AddBcd(t, CpxTlvParser.ChipTag_Vega_TACDefault, aid.TACDefault);
                    AddBcd(t, CpxTlvParser.ChipTag_Vega_TACDenial, aid.TACDenial);
                    AddBcd(t, CpxTlvParser.ChipTag_Vega_TACOnline, aid.TACOnline);
                    t.Add(ChipDataElement.CreateBin(ChipTags.TerminalFloorLimit, aid.FloorLimit, 4));
                    t.Add(ChipDataElement.CreateBin(0xDF15, aid.Threshold, 4));
                    t.Add(ChipDataElement.CreateBin(0xDF16, aid.TargetPercentage, 1));
                    t.Add(ChipDataElement.CreateBin(0xDF17, aid.MaxTargetPercentage, 1));
                    AddBcd(t, ChipTags.TransactionCertificateDataObjectListTDOL, aid.DefaultTDOL);
                    AddBcd(t, ChipTags.DynamicDataAuthenticationDataObjectListDDOL, aid.DefaultDDOL);
                    t.Add(new ChipDataElement(0xDF18, new byte[] { aid.EnablePartialSelection ? (byte)1 : (byte)0 }));
                    elems.Add(new ChipDataElement(Tag_AidTemplate, CpxTlvParser.EncodeTlvData(t)));
                }
            }

            foreach (ConfigObject.CAKey key in _config.CAKeys)
            {
                var t = new List<ChipDataElement>();
                AddBcd(t, ChipTags.ApplicationIdentifierAIDterminal, key.RID);
                AddBcd(t, ChipTags.CertificationAuthorityPublicKeyIndex2, key.Index);
                AddBcd(t, 0xDF02, key.Modulus);
                AddBcd(t, 0xDF03, key.Exponent);
                AddBcd(t, 0xDF04, key.Hash);
                AddText(t, 0xDF05, key.ExpiryDate);
                elems.Add(new ChipDataElement(Tag_CAKeyTemplate, CpxTlvParser.EncodeTlvData(t)));
            }

            ConfigObject.ContactlessProperties cless = _config.Contactless;
            if (cless.ContactlessSupport == TxnObject.ContactlessSupportType.PINPad)
            {
                var t = new List<ChipDataElement>();
                AddBcd(t, ChipTags.TerminalCapabilities, cless.TerminalCapabilities);
                AddBcd(t, ChipTags.AdditionalTerminalCapabilities, cless.AddTerminalCapabilities);
                t.Add(ChipDataElement.CreateBin(0xDF21, cless.MSRContactlessCVMRequiredLimit, 4));
                elems.Add(new ChipDataElement(Tag_ContactlessTemplate, CpxTlvParser.EncodeTlvData(t)));
            }

            return CpxTlvParser.EncodeTlvData(elems);
        }

        /// <summary>
        /// Numeric and hex settings go in packed, two digits a byte; unset ones are left out.
        /// </summary>
        private static void AddBcd(List<ChipDataElement> elems, int tag, string digits)
        {
            if (!string.IsNullOrEmpty(digits))
                elems.Add(ChipDataElement.CreateBcd(tag, digits));
        }

        private static void AddText(List<ChipDataElement> elems, int tag, string text)
        {
            if (!string.IsNullOrEmpty(text))
                elems.Add(ChipDataElement.CreateText(tag, text));
        }
    }
}
