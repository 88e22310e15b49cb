/*
 * Keeps per-payment state as a dictionary from integer field IDs to objects, and adds option
 * classes and helpers used while a card payment runs. PaymentState stores every value in one
 * private Dictionary. Its typed properties, its PaymentStateField indexer and its string indexer
 * all funnel into the int indexer, where assigning null removes the entry, so a missing field and
 * a null field look the same to readers. Names that are not PaymentStateField members can be
 * registered in a static atom table, which gives them IDs that the string indexer resolves.
 * MsrLibUtil parses chip data, matches masks and builds currency-conversion chip elements from
 * PaymentOptions and earlier tags. MsrEventUtil fills failure or completion event fields from a
 * PaymentState's authorization statuses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using OperaServiceLibrary.SyroLix;

namespace MsrLib
{
    /// <summary>
    /// Several IDictionary members are implemented explicitly, so code holding the interface can
    /// add, remove and look up raw IDs while ordinary code uses the typed properties. Null writes
    /// delete keys, so Count only counts fields that hold non-null values.
    /// </summary>
    public sealed class PaymentState : IDictionary<int, object>
    {
        /// <summary>
        /// Falls back to default(T) when the field is absent, so a value type such as bool or
        /// decimal reads as false or 0 instead of failing.
        /// </summary>
        public T GetValue<T>(PaymentStateField key)
        {
            return GetValue<T>(key, default(T));
        }

        /// <summary>
        /// The int indexer yields null for a missing key, and only then is nullValue returned. A
        /// stored value of a different type makes the unboxing cast throw InvalidCastException; for
        /// example, a boxed int read as decimal fails even though the number itself would convert.
        /// </summary>
        public T GetValue<T>(PaymentStateField key, T nullValue)
        {
            object val = this[key];
            if (val == null)
            {
                return nullValue;
            }
            return (T)val;
        }

        /// <summary>
        /// An absent enum field reads as an explicit Unspecified-style member rather than the
        /// enum's zero value, while the string properties below cast directly and read as null when
        /// unset.
        /// </summary>
        public CardEntryMode CardEntryMode { get { return GetValue<CardEntryMode>(PaymentStateField.CardEntryMode, CardEntryMode.Unspecified); } set { this[PaymentStateField.CardEntryMode] = value; } }
        /// <summary>
        /// Casting null to string yields null, so an unset field reads as null, and assigning null
        /// removes the field from the store.
        /// </summary>
        public string TerminalId { get { return (string)this[PaymentStateField.TerminalId]; } set { this[PaymentStateField.TerminalId] = value; } }
        public string MerchantId { get { return (string)this[PaymentStateField.MerchantId]; } set { this[PaymentStateField.MerchantId] = value; } }
        public FallbackMode FallbackReason { get { return GetValue<FallbackMode>(PaymentStateField.FallbackReason, FallbackMode.NoFallback); } set { this[PaymentStateField.FallbackReason] = value; } }
        /// <summary>
        /// An absent amount reads as 0m, so an unset amount cannot be told apart from a real zero;
        /// FinalPaymentAmount uses decimal? so that it can.
        /// </summary>
        public decimal OriginalPaymentAmount { get { return GetValue<decimal>(PaymentStateField.OriginalPaymentAmount, 0m); } set { this[PaymentStateField.OriginalPaymentAmount] = value; } }
        public decimal? FinalPaymentAmount
        {
            get
            {
                // A boxed decimal unboxes to decimal?, and assigning null removes the key, so both
                // a set amount and null round-trip through this property.
                return GetValue<decimal?>(PaymentStateField.FinalPaymentAmount, null);
            }
            set
            {
                this[PaymentStateField.FinalPaymentAmount] = value;
            }
        }
        public string MacValue { get { return (string)this[PaymentStateField.MacValue]; } set { this[PaymentStateField.MacValue] = value; } }
        public string MacKey { get { return (string)this[PaymentStateField.MacKey]; } set { this[PaymentStateField.MacKey] = value; } }
        public string PinKey { get { return (string)this[PaymentStateField.PinKey]; } set { this[PaymentStateField.PinKey] = value; } }
        public string FieldKey { get { return (string)this[PaymentStateField.FieldKey]; } set { this[PaymentStateField.FieldKey] = value; } }
        public string HostControlData { get { return (string)this[PaymentStateField.HostControlData]; } set { this[PaymentStateField.HostControlData] = value; } }
        public string InteracSequenceNumber { get { return (string)this[PaymentStateField.InteracSequenceNumber]; } set { this[PaymentStateField.InteracSequenceNumber] = value; } }
        public string ApprovalCode { get { return (string)this[PaymentStateField.ApprovalCode]; } set { this[PaymentStateField.ApprovalCode] = value; } }
        public string IsoResponseCode { get { return (string)this[PaymentStateField.IsoResponseCode]; } set { this[PaymentStateField.IsoResponseCode] = value; } }
        public PaymentMode PaymentMode { get { return GetValue<PaymentMode>(PaymentStateField.PaymentMode, PaymentMode.Unspecified); } set { this[PaymentStateField.PaymentMode] = value; } }
        /// <summary>
        /// Clear() calls Clear on the Track2 and PAN SecretString objects before emptying the
        /// store, so these two fields get extra handling on reset that the other fields do not.
        /// </summary>
        public SecretString Track2 { get { return (SecretString)(this[PaymentStateField.Track2]); } set { this[PaymentStateField.Track2] = value; } }

        public SecretString PAN
        {
            get
            {
                return (SecretString)this[PaymentStateField.PAN];
            }

            set
            {
                this[PaymentStateField.PAN] = value;
            }
        }

        public decimal ApprovedAmount
        {
            get
            {
                return GetValue<decimal>(PaymentStateField.ApprovedAmount, 0);
            }

            set
            {
                this[PaymentStateField.ApprovedAmount] = value;
            }
        }
        public bool InteracMode { get { return GetValue<bool>(PaymentStateField.InteracMode, false); } set { this[PaymentStateField.InteracMode] = value; } }
        public bool KeysChanged { get { return GetValue<bool>(PaymentStateField.KeysChanged, false); } set { this[PaymentStateField.KeysChanged] = value; } }
        public string FreewayCardType { get { return (string)this[PaymentStateField.FreewayCardType]; } set { this[PaymentStateField.FreewayCardType] = value; } }
        public AccountType AccountType { get { return GetValue<AccountType>(PaymentStateField.AccountType, AccountType.Unspecified); } set { this[PaymentStateField.AccountType] = value; } }
        internal CardTypeFlags CardTypeFlags { get { return GetValue<CardTypeFlags>(PaymentStateField.CardTypeFlags, CardTypeFlags.None); } set { this[PaymentStateField.CardTypeFlags] = value; } }
        public string TACDefault
        {
            get
            {
                return (string)this[PaymentStateField.TACDefault];
            }
            set
            {
                this[PaymentStateField.TACDefault] = value;
            }
        }
        public string TACDenial
        {
            get
            {
                return (string)this[PaymentStateField.TACDenial];
            }
            set
            {
                this[PaymentStateField.TACDenial] = value;
            }
        }
        public string TACOnline
        {
            get
            {
                return (string)this[PaymentStateField.TACOnline];
            }
            set
            {
                this[PaymentStateField.TACOnline] = value;
            }
        }
        public string UnpredictableNumber
        {
            get
            {
                return (string)this[PaymentStateField.UnpredictableNumber];
            }
            set
            {
                this[PaymentStateField.UnpredictableNumber] = value;
            }
        }
        public string PANMasked
        {
            get
            {
                return (string)this[PaymentStateField.PANMasked];
            }
            set
            {
                this[PaymentStateField.PANMasked] = value;
            }
        }
        public string Language
        {
            get
            {
                return (string)this[PaymentStateField.Language];
            }
            set
            {
                this[PaymentStateField.Language] = value;
            }
        }
        public byte[] Track2SredMac
        {
            get
            {
                return (byte[])this[PaymentStateField.Track2SredMac];
            }
            set
            {
                this[PaymentStateField.Track2SredMac] = value;
            }
        }
        public byte[] PanSredMac
        {
            get
            {
                return (byte[])this[PaymentStateField.PanSredMac];
            }
            set
            {
                this[PaymentStateField.PanSredMac] = value;
            }
        }

        public AuthorizationStatus AuthorizationStatus
        {
            get
            {
                // An absent status reads as LocalDecline rather than as any approval value.
                return GetValue<AuthorizationStatus>(PaymentStateField.AuthorizationStatus, AuthorizationStatus.LocalDecline);
            }
            set
            {
                this[PaymentStateField.AuthorizationStatus] = value;
            }
        }

        public HostAuthorizationStatus HostAuthorizationStatus
        {
            get
            {
                // Defaults to NotAttempted. FillPaymentFailedEventFields branches on this value to
                // choose the reported result and to decide whether a reversal code is written.
                return GetValue<HostAuthorizationStatus>(PaymentStateField.HostAuthorizationStatus, HostAuthorizationStatus.NotAttempted);
            }
            set
            {
                this[PaymentStateField.HostAuthorizationStatus] = value;
            }
        }

        public bool NewKeysPending
        {
            get
            {
                // FillPaymentFailedEventFields reads this flag, and true forces a 'badmac'
                // reversal whatever the failure reason was.
                return GetValue<bool>(PaymentStateField.NewKeysPending, false);
            }
            set
            {
                this[PaymentStateField.NewKeysPending] = value;
            }
        }

        /// <summary>
        /// A stored nullable value is boxed as plain bool or removed when null, and the getter
        /// reads it with GetValue&lt;bool&gt;, so an absent field reads as false.
        /// </summary>
        public bool? OnlinePin
        {
            get
            {
                return GetValue<bool>(PaymentStateField.OnlinePin, false);
            }
            set
            {
                this[PaymentStateField.OnlinePin] = value;
            }
        }

        public bool QuickChipProcessing
        {
            get
            {
                return GetValue<bool>(PaymentStateField.QuickChipProcessing, false);
            }
            set
            {
                this[PaymentStateField.QuickChipProcessing] = value;
            }
        }
        public bool CashBackTransaction
        {
            get
            {
                return GetValue<bool>(PaymentStateField.CashBackTransaction, false);
            }
            set
            {
                this[PaymentStateField.CashBackTransaction] = value;
            }
        }
        /// <summary>
        /// This is the only backing store. Every property, indexer and interface member reads or
        /// writes it, and writes through the indexers or the private Add keep null values out of
        /// it.
        /// </summary>
        private Dictionary<int, object> _fields = new Dictionary<int, object>();

        /// <summary>
        /// The table is static and shared by all PaymentState instances, so a name registered once
        /// maps to the same ID for every payment.
        /// </summary>
        static readonly AtomTable _registeredAtomTable = new AtomTable(0x30000, 0x10000);
        public static AtomTable RegisteredAtomTable { get { return _registeredAtomTable; } }

        /// <summary>
        /// Returns the atom's integer value, which can then be used as a key with the int indexer.
        /// If AddAtom gives back a null atom, this throws a plain Exception instead of returning an
        /// ID.
        /// </summary>
        public static int RegisterNamedField(string key)
        {
            Atom atom = RegisteredAtomTable.AddAtom(key);
            if (atom.IsNull)
            {
                throw new Exception("Unable to register named field (perhaps the table is full?)");
            }
            return atom.Value;
        }

        /// <summary>
        /// Returns whatever DeleteAtom reports. Values already stored under that ID in any
        /// PaymentState stay in place and can still be reached through the int indexer.
        /// </summary>
        public static bool UnregisterNamedField(int fieldId)
        {
            return RegisteredAtomTable.DeleteAtom(new Atom(fieldId));
        }

        /// <summary>
        /// Resolves a name in two steps: first the registered atom table, then PaymentStateField
        /// member names through Enum.Parse with ignoreCase true. A registered name therefore takes
        /// precedence over an enum member spelled the same way.
        /// </summary>
        public object this[string key]
        {
            get
            {
                // Atoms and PaymentStateField enums are case-insensitive
                Atom atom = RegisteredAtomTable.FindAtom(key);
                if (!atom.IsNull)
                {
                    return this[atom.Value];
                }
                // Enum.Parse also accepts numeric strings, so a key such as "5" resolves to field
                // ID 5 even if no member has that value. Any parse failure makes the getter return
                // null instead of throwing.
                try
                {
                    PaymentStateField field = (PaymentStateField)Enum.Parse(typeof(PaymentStateField), key, true);
                    return this[field];
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                // Atoms and PaymentStateField enums are case-insensitive
                Atom atom = RegisteredAtomTable.FindAtom(key);
                if (!atom.IsNull)
                {
                    this[atom.Value] = value;
                    return;
                }
                // Unlike the getter, an unknown name here throws KeyNotFoundException, so a
                // misspelled name fails loudly on a write but quietly reads as null.
                try
                {
                    PaymentStateField field = (PaymentStateField)Enum.Parse(typeof(PaymentStateField), key, true);
                    this[field] = value;
                }
                catch
                {
                    throw new KeyNotFoundException(String.Format(
                        "No registered field or PaymentStateField member with the name '{0}' could be found!",
                        key));
                }
            }
        }

        /// <summary>
        /// Null removes the key instead of storing it, which matches the indexer. A non-null value
        /// for a key that already exists makes Dictionary.Add throw ArgumentException, whereas the
        /// indexer overwrites it.
        /// </summary>
        private void Add(int key, object value)
        {
            if (value == null)
            {
                _fields.Remove(key);
                return;
            }
            _fields.Add(key, value);
        }

        private bool Remove(int key)
        {
            return _fields.Remove(key);
        }

        private bool TryGetValue(int key, out object value)
        {
            return _fields.TryGetValue(key, out value);
        }

        /// <summary>
        /// Routes through the private Add, so callers using the interface also get the rule that
        /// null removes the key.
        /// </summary>
        void IDictionary<int, object>.Add(int key, object value)
        {
            Add(key, value);
        }

        bool IDictionary<int, object>.ContainsKey(int key)
        {
            return _fields.ContainsKey(key);
        }

        /// <summary>
        /// Returns the dictionary's own key collection, which is a live view that reflects later
        /// additions and removals.
        /// </summary>
        ICollection<int> IDictionary<int, object>.Keys
        {
            get { return _fields.Keys; }
        }

        bool IDictionary<int, object>.Remove(int key)
        {
            return Remove(key);
        }

        bool IDictionary<int, object>.TryGetValue(int key, out object value)
        {
            return TryGetValue(key, out value);
        }

        ICollection<object> IDictionary<int, object>.Values
        {
            get { return _fields.Values; }
        }

        /// <summary>
        /// Reading a missing key returns null instead of throwing KeyNotFoundException, because
        /// TryGetValue leaves val as null on a miss. Every typed property relies on this behavior.
        /// </summary>
        public object this[int key]
        {
            get
            {
                object val;
                _fields.TryGetValue(key, out val);
                return val;
            }
            set
            {
                // Null deletes the entry, so _fields never holds a null value. For example,
                // setting PAN = null removes the PAN key, and Count drops by one if PAN was set.
                if (value == null)
                {
                    _fields.Remove(key);
                    return;
                }
                _fields[key] = value;
            }
        }

        /// <summary>
        /// Casts the enum to its integer value, so PaymentStateField members and registered atom
        /// IDs share one key space inside _fields.
        /// </summary>
        public object this[PaymentStateField key]
        {
            get
            {
                return this[(int)key];
            }
            set
            {
                this[(int)key] = value;
            }
        }

        /// <summary>
        /// A pair whose value is null removes its key, consistent with Add. Any other pair goes to
        /// the dictionary's ICollection Add, which throws if the key already exists.
        /// </summary>
        void ICollection<KeyValuePair<int, object>>.Add(KeyValuePair<int, object> item)
        {
            if (item.Value == null)
            {
                Remove(item.Key);
                return;
            }
            ((ICollection<KeyValuePair<int, object>>)_fields).Add(item);
        }

        /// <summary>
        /// Calls Clear on the Track2 and PAN SecretString objects before dropping all entries.
        /// Other fields, including the key strings and the MAC byte arrays, are only removed from
        /// the dictionary.
        /// </summary>
        public void Clear()
        {
            SecretString s;
            s = Track2;
            if (s != null)
            {
                s.Clear();
            }
            s = PAN;
            if (s != null)
            {
                s.Clear();
            }
            _fields.Clear();
        }

        /// <summary>
        /// Delegates to the dictionary, so a pair matches only when its key is present and its
        /// value is equal under the default equality comparer.
        /// </summary>
        bool ICollection<KeyValuePair<int, object>>.Contains(KeyValuePair<int, object> item)
        {
            return ((ICollection<KeyValuePair<int, object>>)_fields).Contains(item);
        }

        void ICollection<KeyValuePair<int, object>>.CopyTo(KeyValuePair<int, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<int, object>>)_fields).CopyTo(array, arrayIndex);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public int Count
        {
            get { return _fields.Count; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsReadOnly
        {
            get { return false; }
        }

        bool ICollection<KeyValuePair<int, object>>.Remove(KeyValuePair<int, object> item)
        {
            return ((ICollection<KeyValuePair<int, object>>)_fields).Remove(item);
        }

        /// <summary>
        /// Yields the dictionary's own pairs with raw int keys; atom or enum names are not resolved
        /// back from the IDs.
        /// </summary>
        public IEnumerator<KeyValuePair<int, object>> GetEnumerator()
        {
            return _fields.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)_fields).GetEnumerator();
        }
    }

    /// <summary>
    /// A serializable set of settings for starting a payment. Apart from Mode, each property is a
    /// direct field accessor with no validation, so checks such as the DCC ones happen in consumers
    /// like GetEmvDccParameters.
    /// </summary>
    [Serializable]
    public class PaymentOptions
    {
        private decimal? _subtotal;
        private decimal? _discount;
        private decimal? _tax;
        private decimal? _totalDue;
        private decimal _tenderAmount;
        private PaymentMode _paymentMode;
        private string _forceCardType;
        private string[] _displayLines;
        private ChipData _chipData;
        private bool _enableCardReadEvent;
        private decimal? _dccExchangeRate;
        private int? _dccCurrencyScale;
        private string _dccCurrencyCode;

        public PaymentMode PaymentMode { get { return _paymentMode; } set { _paymentMode = value; } }

        /// <summary>Use PaymentMode instead</summary>
        [Obsolete("Use PaymentMode instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public MsrTransactionMode Mode
        {
            get
            {
                // Unspecified and Purchase both map to MsrTransactionMode.Purchase. Any other
                // value is passed through by numeric cast.
                switch (_paymentMode)
                {
                    case MsrLib.PaymentMode.Unspecified:
                    case MsrLib.PaymentMode.Purchase:
                        return MsrTransactionMode.Purchase;
                    case MsrLib.PaymentMode.Return:
                        return MsrTransactionMode.Return;
                    default:
                        return (MsrTransactionMode)_paymentMode;
                }
            }
            set
            {
                // Purchase and Return map by name, and other values are cast numerically. As a
                // result, Mode reads Purchase both after it is set to Purchase and when
                // PaymentMode was left Unspecified.
                switch (value)
                {
                    case MsrTransactionMode.Purchase:
                        _paymentMode = MsrLib.PaymentMode.Purchase;
                        break;

                    case MsrTransactionMode.Return:
                        _paymentMode = MsrLib.PaymentMode.Return;
                        break;

                    default:
                        _paymentMode = (PaymentMode)value;
                        break;
                }
            }
        }

        /// <summary>Don't use this anymore.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Don't use this anymore.")]
        [Browsable(false)]
        public decimal? Subtotal { get { return _subtotal; } set { _subtotal = value; } }
        /// <summary>Don't use this anymore.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Don't use this anymore.")]
        [Browsable(false)]
        public decimal? Discount { get { return _discount; } set { _discount = value; } }
        /// <summary>Don't use this anymore.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [Obsolete("Don't use this anymore.")]
        public decimal? Tax { get { return _tax; } set { _tax = value; } }
        /// <summary>Don't use this anymore.</summary>
        [Obsolete("Don't use this anymore.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public decimal? TotalDue { get { return _totalDue; } set { _totalDue = value; } }

        /// <summary>
        /// GetEmvDccParameters reads TenderAmount when include9F02 is true and scales it by the DCC
        /// exponent, not by the exchange rate.
        /// </summary>
        public decimal TenderAmount { get { return _tenderAmount; } set { _tenderAmount = value; } }
        public string ForceCardType { get { return _forceCardType; } set { _forceCardType = value; } }
        public string[] DisplayLines { get { return _displayLines; } set { _displayLines = value; } }
        public ChipData ChipData { get { return _chipData; } set { _chipData = value; } }
        public bool EnableCardReadEvent { get { return _enableCardReadEvent; } set { _enableCardReadEvent = value; } }

        /// <summary>
        /// All three Dcc properties must be non-null before GetEmvDccParameters is called, or it
        /// throws InvalidOperationException.
        /// </summary>
        public string DccCurrencyCode
        {
            get
            {
                return _dccCurrencyCode;
            }
            set
            {
                _dccCurrencyCode = value;
            }
        }

        public int? DccCurrencyScale
        {
            get
            {
                return _dccCurrencyScale;
            }
            set
            {
                _dccCurrencyScale = value;
            }
        }

        public decimal? DccExchangeRate
        {
            get
            {
                return _dccExchangeRate;
            }
            set
            {
                _dccExchangeRate = value;
            }
        }

        /// <summary>
        /// A place to put application-specific arguments to the BeginPayment call.
        /// </summary>
        public System.Collections.IDictionary DeviceSpecificData
        {
            get
            {
                return _deviceSpecificData;
            }
            set
            {
                _deviceSpecificData = value;
            }
        }
        /// <summary>
        /// Starts as an empty Hashtable, so DeviceSpecificData is non-null unless a caller assigns
        /// null.
        /// </summary>
        private System.Collections.IDictionary _deviceSpecificData = new System.Collections.Hashtable();
    }

    /// <summary>
    /// Holds the payment parameters for BeginPayment().
    /// </summary>
    [Obsolete("Use the PaymentOptions class instead")]
    public class MsrPaymentParams : PaymentOptions
    {
    }
}

namespace MsrLib
{
    internal static class MsrLibUtil
    {
        /// <summary>
        /// A null array or null elements are skipped. If one element's Dispose throws, the elements
        /// after it are not disposed.
        /// </summary>
        public static void DisposeArray<T>(T[] x) where T : IDisposable
        {
            if (x == null)
            {
                return;
            }
            foreach (var elem in x)
            {
                if (elem != null)
                {
                    elem.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the currency exponent tag first, defaulting to 2 when it is absent, so the amount
        /// can be scaled; then it walks every element and copies Track2 and the authorised amount.
        /// For example, BCD 1234 with exponent 2 gives 1234 / 100 = 12.34, and with exponent 0 it
        /// stays 1234. Other tags are ignored, and if a tag repeats, the last occurrence wins.
        /// </summary>
        public static void ParseChipData(MsrEventFields f, ChipData cd)
        {
            int powerOfTen = cd.GetNumericValue(ChipTags.TransactionCurrencyExponent) ?? 2;
            foreach (ChipDataElement elem in cd)
            {
                switch (elem.TagId)
                {
                    case ChipTags.Track2EquivalentData: //TAG_TRACK2_EQUIVALENT
                        f.Track2 = (SecretString)ChipTags.Formats.Decode_cn(elem);
                        break;
                    case ChipTags.AmountAuthorisedNumeric: //TAG_AMOUNT_NUMERIC
                        f.TransactionAmount = (decimal)elem.GetBcdValue() / PowersOf10.Get(powerOfTen);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses a fixed divisor of 100m whatever any exponent tag says, so 1234 always becomes
        /// 12.34.
        /// </summary>
        [Obsolete("Start switching to the new data structures")]
        public static void ParseChipData(MsrInputEventFields f, IEnumerable<ChipDataElement> cd)
        {
            foreach (ChipDataElement elem in cd)
            {
                switch (elem.TagId)
                {
                    case ChipTags.Track2EquivalentData: //TAG_TRACK2_EQUIVALENT
                        f.Track2 = (SecretString)(ChipTags.Formats.Decode_cn(elem));
                        break;
                    case ChipTags.AmountAuthorisedNumeric: //TAG_AMOUNT_NUMERIC
                        f.TransactionAmount = (decimal)elem.GetBcdValue() / 100m;
                        break;
                }
            }
        }

        /// <summary>
        /// The same reference or equal strings match at once, so two nulls match. Otherwise the
        /// lengths must be equal, and each position must match exactly unless the mask has X or x
        /// there. Example: mask "4XX1" matches "4531" but not "453" or "5531".
        /// </summary>
        public static bool IsMaskMatch(string mask, string str)
        {
            if (mask == str)
            {
                return true;
            }
            if (mask == null || str == null)
            {
                return false;
            }
            if (mask.Length != str.Length)
            {
                return false;
            }

            for (int i = 0; i < mask.Length; ++i)
            {
                if (mask[i] != 'X' && mask[i] != 'x')
                {
                    if (mask[i] != str[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A null config matches anything. Only the first configSrc.Length characters of cardSrc
        /// are compared, with X or x as wildcards, so config "1X" matches "15" and "19". cardSrc
        /// must be non-null and at least that long, because it is indexed directly.
        /// </summary>
        public static bool SrcMatches(string configSrc, string cardSrc)
        {
            if (configSrc == null)
            {
                return true;
            }
            for (int i = 0; i < configSrc.Length; i++)
            {
                if (configSrc[i] != 'X' && configSrc[i] != 'x' && configSrc[i] != cardSrc[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends to lst the chip elements that restate the transaction in the DCC currency: the
        /// currency code always, the exponent only when it differs from the source exponent, a
        /// converted amount under tag 40731 when there is something to convert, and optionally
        /// TenderAmount under tag 40706. prevTags must hold both the exponent and a tag 40731
        /// value, because their .Value calls throw otherwise.
        /// </summary>
        public static void GetEmvDccParameters(List<ChipDataElement> lst, ChipData prevTags, PaymentOptions opt, bool include9F02)
        {
            // All three DCC options are checked before anything is appended, so lst is left
            // untouched when one of them is missing.
            if (opt.DccCurrencyCode == null)
            {
                throw new InvalidOperationException("DccCurrencyCode is null");
            }
            if (opt.DccCurrencyScale == null)
            {
                throw new InvalidOperationException("DccCurrencyScale is null");
            }
            if (opt.DccExchangeRate == null)
            {
                throw new InvalidOperationException("DccExchangeRate is null");
            }

            string dccCurrencyCode = opt.DccCurrencyCode;
            int dccCurrencyScale = opt.DccCurrencyScale.Value;
            decimal dccExchangeRate = opt.DccExchangeRate.Value;

            int srcCurrencyScale = prevTags.GetNumericValue(ChipTags.TransactionCurrencyExponent).Value;
            // The earlier amount is read using the source currency exponent.
            decimal srcAmount = prevTags.GetNumericValue(40731, srcCurrencyScale).Value;

            lst.Add(ChipDataElement.CreateBcd(ChipTags.TransactionCurrencyCode, dccCurrencyCode));
            if (dccCurrencyScale != srcCurrencyScale)
            {
                lst.Add(ChipDataElement.CreateBin(ChipTags.TransactionCurrencyExponent, dccCurrencyScale, 1));
            }
            // Conversion is skipped for a zero amount or a rate of exactly 1.00. Example: 12.34 at
            // rate 1.5 with scale 2 gives Math.Round(18.51, 2) = 18.51. That becomes 1851 minor
            // units, written as a binary element with size argument 4. Math.Round here uses its
            // default to-even midpoint rule.
            if (srcAmount != 0.00m && dccExchangeRate != 1.00m)
            {
                decimal dccAmount = Math.Round(srcAmount * dccExchangeRate, dccCurrencyScale);
                // After rounding to the same scale, the product is a whole number, so the
                // truncating cast loses nothing. A value beyond int range makes the decimal-to-int
                // cast throw OverflowException.
                int dccAmountInMinorUnits = (int)(dccAmount * PowersOf10.Get(dccCurrencyScale));
                lst.Add(ChipDataElement.CreateBin(40731, dccAmountInMinorUnits, 4));
            }
            // Example: TenderAmount 25.00 with scale 2 becomes 2500. The (int) cast drops any
            // further fractional digits, so 25.005 also gives 2500, which is written as BCD with
            // length argument 12.
            if (include9F02)
            {
                decimal amount = opt.TenderAmount;
                amount *= PowersOf10.Get(dccCurrencyScale);
                lst.Add(ChipDataElement.CreateBcd(40706, (int)amount, 12));
            }
        }

        /// <summary>
        /// Example: ClipToRange(15, 0, 10) returns 10, and ClipToRange(-3, 0, 10) returns 0. The
        /// min check runs first, so if min exceeds max, a value below min still returns min.
        /// </summary>
        public static int ClipToRange(int value, int min, int max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// The same reference, including both null, counts as equal. Otherwise it compares lengths,
        /// then bytes in order, returning false at the first difference.
        /// </summary>
        public static bool ArraysEqual(this byte[] a, byte[] b)
        {
            if (a == b)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies count bytes starting at offset into a new array; Array.Copy throws when that
        /// range falls outside buffer.
        /// </summary>
        public static byte[] GetSlice(this byte[] buffer, int offset, int count)
        {
            byte[] slice = new byte[count];
            System.Array.Copy(buffer, offset, slice, 0, count);
            return slice;
        }

        /// <summary>
        /// Only null and empty strings become null; whitespace-only strings are returned unchanged.
        /// </summary>
        public static string NullIfBlank(this string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, whitespace, thousands separators and decimal points, so
        /// only plain digits parse. For example, "0042" gives 42, while " 42", "-1" and values
        /// above int.MaxValue fail.
        /// </summary>
        public static bool TryParseDigits(string s, out int result)
        {
            return int.TryParse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Looks only at the low six bits of the first byte, which the case comments identify as
        /// CVM method codes. Masking off the top two bits means 0x42 and 0x02 both give pin true
        /// and sig false. Returns null for null input, for fewer than three bytes, or for any code
        /// not listed.
        /// </summary>
        public static CvmResultsAnalysis? AnalyzeCvmResults(byte[] cvmres)
        {
            if (cvmres != null)
            {
                byte[] bytes = cvmres;
                if (bytes.Length >= 3)
                {
                    int operation = bytes[0] & (byte)0x3F;
                    switch (operation)
                    {
                        case 0x01: // Plaintext PIN verification by ICC
                        case 0x02: // Enciphered PIN verification online
                        case 0x04: // Enciphered PIN verification by ICC
                            return new CvmResultsAnalysis(pin: true, sig: false);

                        case 0x1F: // No CVM required
                            return new CvmResultsAnalysis(pin: false, sig: false);

                        case 0x03: // Plaintext PIN verification by ICC and signature (paper)
                        case 0x05: // Enciphered PIN verification by ICC and signature (paper)
                            return new CvmResultsAnalysis(pin: true, sig: true);

                        case 0x1E: // Signature (paper)
                            return new CvmResultsAnalysis(pin: false, sig: true);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes value as length ASCII digits, right-aligned and zero-padded, filling from the
        /// last position backwards; digit | 0x30 turns 0 to 9 into the characters '0' to '9'.
        /// Example: value 42 with length 5 writes "00042". Higher digits that don't fit are
        /// dropped, so 123456 with length 3 writes "456".
        /// </summary>
        public static void WriteUnpackedBcd(byte[] buffer, int offset, int value, int length)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException("value", value, "value must not be negative");
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "offset must not be negative");
            }
            if (buffer.Length - offset < length)
            {
                throw new ArgumentException("Offset and length must refer to a region within the array");
            }
            for (int i = offset + length - 1; i >= offset; --i)
            {
                int digit = value % 10;
                value /= 10;
                buffer[i] = (byte)(digit | 0x30);
            }
        }
    }

    /// <summary>
    /// Holds the outcome of AnalyzeCvmResults: whether the CVM used a PIN, and whether a signature
    /// is required.
    /// </summary>
    struct CvmResultsAnalysis
    {
        public readonly bool Pin;
        public readonly bool SignatureRequired;

        public CvmResultsAnalysis(bool pin, bool sig)
        {
            Pin = pin;
            SignatureRequired = sig;
        }
    }

    /// <summary>
    /// A read-only wrapper that exposes MsrDeviceProperties values under older property names. Each
    /// getter reads the stored _data at the moment it is called.
    /// </summary>
    [Obsolete("Use MsrDeviceProperties instead")]
    [Serializable]
    public sealed class MsrDeviceIdentity
    {
        private MsrDeviceProperties _data;

        public MsrDeviceIdentity(MsrDeviceProperties parms)
        {
            this._data = parms;
        }

        public string DevicePath
        {
            get
            {
                return _data.DevicePath;
            }
        }

        public int VendorId
        {
            get
            {
                return _data.GetUsbVendorId();
            }
        }

        public int ProductId
        {
            get
            {
                return _data.GetUsbProductId();
            }
        }
        public int Revision
        {
            get
            {
                return _data.GetUsbRevision();
            }
        }
        public string MfgName
        {
            get
            {
                return _data.UsbManufacturer;
            }
        }
        public string ProductName
        {
            get
            {
                return _data.UsbProduct;
            }
        }
        public string SerialNumber
        {
            get
            {
                // The app serial number takes precedence, and the USB serial is used only when the
                // app value is null.
                return _data.AppSerialNumber ?? _data.UsbSerialNumber;
            }
        }
        public string SerialNumber2
        {
            get
            {
                return _data.AppSerialNumber2;
            }
        }
        public string ConfigKey
        {
            get
            {
                return _data.ConfigKey;
            }
        }
    }

    internal static class MsrEventUtil
    {
        /// <summary>
        /// Maps each cancel reason onto the matching MsrOperationResult; Timeout becomes
        /// UserTimeout, and any value not listed becomes UnknownError.
        /// </summary>
        private static MsrOperationResult ConvertPaymentCancelReason(PaymentCancelReason reason)
        {
            switch (reason)
            {
                case PaymentCancelReason.AppBlocked:
                    return MsrOperationResult.AppBlocked;
                case PaymentCancelReason.CardBlocked:
                    return MsrOperationResult.CardBlocked;
                case PaymentCancelReason.CardRemoved:
                    return MsrOperationResult.CardRemoved;
                case PaymentCancelReason.ChipDeclined:
                    return MsrOperationResult.ChipDecline;
                case PaymentCancelReason.ChipProblem:
                    return MsrOperationResult.ChipProblem;
                case PaymentCancelReason.MacMismatch:
                    return MsrOperationResult.MacMismatch;
                case PaymentCancelReason.Timeout:
                    return MsrOperationResult.UserTimeout;
                case PaymentCancelReason.Unknown:
                    return MsrOperationResult.UnknownError;
                case PaymentCancelReason.Unspecified:
                    return MsrOperationResult.Unspecified;
                case PaymentCancelReason.UserCancel:
                    return MsrOperationResult.UserCancel;
                default:
                    return MsrOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Converts the reason and delegates, so cancels get the same status and reversal handling
        /// as other failures.
        /// </summary>
        public static MsrOperationEventFields FillPaymentCancelEventFields(MsrLib.Logging.IMsrLogger logger, PaymentState paymentState, MsrOperationEventFields f, PaymentCancelReason reason)
        {
            return FillPaymentFailedEventFields(logger, paymentState, f, ConvertPaymentCancelReason(reason));
        }

        /// <summary>
        /// Marks the event as a one-way OperationFailed, then refines Result and picks a reversal
        /// reason. The reversal code is written only when a reversal is forced, by a MAC mismatch
        /// or pending new keys, or when the host had already approved online. Otherwise
        /// ReversalReasonCode keeps whatever value the caller set.
        /// </summary>
        public static MsrOperationEventFields FillPaymentFailedEventFields(MsrLib.Logging.IMsrLogger logger, PaymentState paymentState, MsrOperationEventFields f, MsrOperationResult reason)
        {
            f.NotificationType = MsrEventNotificationType.OneWay;
            f.EventType = MsrEventType.OperationFailed;
            f.Result = reason;

            bool reverseCharge = false;
            string reverseReason;
            switch (reason)
            {
                // For a chip decline, the host status decides the reported result. NotAttempted
                // and OnlineApproval also reset AuthorizationStatus to LocalDecline on the shared
                // paymentState. Example: the host approved online and then the chip declined, so
                // Result stays ChipDecline, and because the host status is OnlineApproval,
                // ReversalReasonCode becomes "chipaac".
                case MsrOperationResult.ChipDecline:
                    reverseReason = "chipaac";
                    switch (paymentState.HostAuthorizationStatus)
                    {
                        case HostAuthorizationStatus.NotAttempted:
                        case HostAuthorizationStatus.OnlineApproval:
                            paymentState.AuthorizationStatus = AuthorizationStatus.LocalDecline;
                            f.Result = MsrOperationResult.ChipDecline;
                            break;
                        case HostAuthorizationStatus.Offline:
                            f.Result = MsrOperationResult.HostOffline;
                            break;
                        case HostAuthorizationStatus.OnlineDecline:
                            f.Result = MsrOperationResult.HostDecline;
                            break;
                    }
                    break;
                case MsrOperationResult.MacMismatch:
                    reverseCharge = true;
                    reverseReason = "badmac";
                    break;
                // Every other reason is logged at Critical level, and Unspecified is reported as
                // UnknownError. The "error" reversal reason only reaches the event if the host had
                // approved online or new keys are pending.
                default:
                    logger.LogMessage(MsrLib.Logging.MsrLogLevel.Critical, "Unknown payment failure reason {0}", reason.ToString());
                    if (reason == MsrOperationResult.Unspecified)
                    {
                        f.Result = MsrOperationResult.UnknownError;
                    }
                    reverseReason = "error"; //For UserCancel, UserTimeout, Unknown, UnknownError, VxResponseMissing, CardRemoved, ChipProblem, UserBackout
                    break;
            }

            // This check runs after the switch, so it overrides the reason chosen there. For
            // example, a UserCancel while NewKeysPending is true reports "badmac".
            if (paymentState.NewKeysPending)
            {
                //We've started encrypting with new keys already, card doesn't know about them yet, report as a mac mismatch
                reverseCharge = true;
                reverseReason = "badmac";
            }

            if (reverseCharge ||
                paymentState.HostAuthorizationStatus == HostAuthorizationStatus.OnlineApproval)
            {
                f.ReversalReasonCode = reverseReason;
            }

            return f;
        }

        /// <summary>
        /// In chip mode the event is always reported as a successful PaymentComplete. Outside chip
        /// mode, a status without the LocalApproval bit turns the event into OperationFailed.
        /// Offline and online declines become HostOffline and HostDecline, and any other status
        /// becomes UnknownError and is logged at Critical level.
        /// </summary>
        public static MsrOperationEventFields FillPaymentCompleteEventFields(MsrLib.Logging.IMsrLogger logger, PaymentState paymentState, MsrOperationEventFields f)
        {
            f.NotificationType = MsrEventNotificationType.OneWay;

            if (!f.ChipMode)
            {
                // This is a bit test rather than an equality check, so any status value that
                // includes the LocalApproval flag counts as approved.
                if ((paymentState.AuthorizationStatus & AuthorizationStatus.LocalApproval) == 0)
                {
                    f.EventType = MsrEventType.OperationFailed;
                    switch (paymentState.AuthorizationStatus)
                    {
                        case AuthorizationStatus.OfflineDecline:
                            f.Result = MsrOperationResult.HostOffline;
                            break;
                        case AuthorizationStatus.OnlineDecline:
                            f.Result = MsrOperationResult.HostDecline;
                            break;
                        default:
                            logger.LogMessage(MsrLib.Logging.MsrLogLevel.Critical, "Driver generated a v1.0 PaymentComplete event for an unexpected AuthorizationStatus: {0}", paymentState.AuthorizationStatus.ToString());
                            f.Result = MsrOperationResult.UnknownError;
                            break;
                    }
                    return f;
                }
            }

            f.EventType = MsrEventType.PaymentComplete;
            f.Result = MsrOperationResult.Success;

            return f;
        }
    }
}

namespace MsrLib.IoKit
{
    /// <summary>
    /// Passes the arrived device's info to event handlers; the field is readonly, so it is fixed
    /// once the args object is constructed.
    /// </summary>
    class IoKitDeviceArrivalEventArgs : EventArgs
    {
        readonly IoKitHidDeviceInfo _device;

        public IoKitDeviceArrivalEventArgs(IoKitHidDeviceInfo device)
        {
            this._device = device;
        }

        public IoKitHidDeviceInfo Device { get { return _device; } }
    }
}
