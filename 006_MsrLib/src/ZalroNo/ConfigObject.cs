/*
 * Holds a terminal configuration as a tree of nested property classes that XmlSerializer maps to
 * and from XML elements, and offers index lookups over its RID, AID and BIN range lists. An EMV
 * application is found in two steps: RetrieveEmvRidIndex picks an entry of RIDList by the first
 * ten characters of an identifier, and that index is passed to RetrieveEmvAidIndex to pick an
 * entry of the same RID's AIDList. Card numbers are matched against BINRanges by their
 * six-character prefix, or a range is found by brand alone. Every lookup scans its list in order,
 * returns the first match, and returns -1 when nothing matches. BINRanges and CAKeys carry
 * XmlIgnore, so they hold only what code assigns and are not part of the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZalroNo {
    /// <summary>
    /// Members are properties over private fields with a public parameterless constructor, which is
    /// what XmlSerializer needs to build and fill the object. Because the serializer constructs the
    /// object before it reads child elements, an element missing from the XML leaves the
    /// constructor's value in place.
    /// </summary>
    internal class ConfigObject {

        private TerminalProperties terminal;
        private HostProperties host;
        private EMVProperties emv;
        private ContactlessProperties contactless;
        /// <summary>
        /// Searched front to back by RetrieveEmvRidIndex, so if two entries share a RID only the
        /// earlier one can ever be returned.
        /// </summary>
        private List<RIDProperties> ridList;
        private List<CAKey> caKeys;
        /// <summary>
        /// Scanned in list order by both BIN lookups, so when ranges overlap or brands repeat, the
        /// earlier entry wins.
        /// </summary>
        private List<BINRange> binRanges;

        /// <summary>
        /// The name in XmlElement is the tag the XML must use, whatever the property is called;
        /// several members below map to tags that differ from their property names.
        /// </summary>
        [XmlElement("Terminal")]
        public TerminalProperties Terminal {
            get { return terminal; }
            set { terminal = value; }
        }

        [XmlElement("Host")]
        public HostProperties Host {
            get { return host; }
            set { host = value; }
        }

        /// <summary>
        /// XmlSerializer skips this list on both read and write, so a deserialized object keeps the
        /// empty list from the constructor until code assigns one. The setter accepts null, which
        /// is why both BIN lookups test for it.
        /// </summary>
        [XmlIgnore()]
        public List<BINRange> BINRanges {
            get { return binRanges; }
            set { binRanges = value; }
        }

        [XmlElement("EMV")]
        public EMVProperties EMV {
            get { return emv; }
            set { emv = value; }
        }

        [XmlElement("Contactless")]
        public ContactlessProperties Contactless {
            get { return contactless; }
            set { contactless = value; }
        }

        /// <summary>
        /// XmlElement on a list makes each entry a repeated RID element directly under the root,
        /// with no wrapping list element, and the order of those elements becomes the search order.
        /// </summary>
        [XmlElement("RID")]
        public List<RIDProperties> RIDList {
            get { return ridList; }
            set { ridList = value; }
        }

        /// <summary>
        /// Like BINRanges, this list is outside the XML; its entries come only from code that
        /// assigns or fills it.
        /// </summary>
        [XmlIgnore()]
        public List<CAKey> CAKeys {
            get { return caKeys; }
            set { caKeys = value; }
        }

        /// <summary>
        /// Creates every member so that a new object serializes with all sections present and the
        /// lookups see empty lists rather than null. ContactlessProperties' own constructor already
        /// creates the four brand objects; the next lines replace Visa, MasterCard and Interac with
        /// new instances, while Amex keeps the one from that constructor.
        /// </summary>
        public ConfigObject() {
            Terminal = new TerminalProperties();
            Host = new HostProperties();
            BINRanges = new List<BINRange>();
            EMV = new EMVProperties();
            Contactless = new ContactlessProperties();
            Contactless.Visa = new VisaContactlessProperties();
            Contactless.MasterCard = new MasterCardContactlessProperties();
            Contactless.Interac = new InteracContactlessProperties();
            RIDList = new List<RIDProperties>();
            CAKeys = new List<CAKey>();
        }

        /// <summary>
        /// Returns the position of the first RIDList entry whose RID equals the first ten
        /// characters of rid, or -1. A longer identifier is cut first: 'A1B2C3D4E5F6' becomes
        /// 'A1B2C3D4E5' and is compared by ordinal, case-sensitive equality, so a stored RID must
        /// be exactly those ten characters in the same case. The cut happens inside the loop, so
        /// with an empty RIDList a null or short rid returns -1; with entries, a null rid throws
        /// NullReferenceException and one under ten characters throws ArgumentOutOfRangeException.
        /// </summary>
        public int RetrieveEmvRidIndex(string rid) {
            for (int i = 0; i < RIDList.Count; i++) {
                // A stored RID that is null compares unequal here instead of throwing, since
                // string equality handles null on either side.
                if (RIDList[i].RID == rid.Substring(0, 10)) {
                    return i;
                }
            }
            // Callers must test for -1 before passing the result to RetrieveEmvAidIndex, which
            // indexes RIDList directly and throws ArgumentOutOfRangeException on a negative index.
            return -1;
        }

        /// <summary>
        /// Returns the position in RIDList[ridIndex].AIDList of the first stored AID that is a
        /// prefix of aid, or -1. With 'A1B2C3D4E5' at 0 and 'A1B2C3D4E501' at 1, the argument
        /// 'A1B2C3D4E50102' matches entry 0, so a shorter AID listed earlier hides longer ones
        /// after it. ridIndex must be a valid RIDList index; a null aid throws only when the AID
        /// list is non-empty, and a null stored AID makes StartsWith throw ArgumentNullException.
        /// </summary>
        public int RetrieveEmvAidIndex(int ridIndex, string aid) {
            for (int i = 0; i < RIDList[ridIndex].AIDList.Count; i++) {
                // A stored AID that is longer than the argument never matches and is skipped.
                // An empty stored AID matches any argument, so its position
                // in the list decides whether later entries are ever reached.
                if (aid.StartsWith(RIDList[ridIndex].AIDList[i].AID, StringComparison.Ordinal)) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the first range whose Low and High bounds contain the first six
        /// characters of pan, or -1 when none does or BINRanges is null. The cut happens before the
        /// null check, so a pan shorter than six characters throws ArgumentOutOfRangeException even
        /// when no ranges are loaded, and a null pan throws NullReferenceException.
        /// </summary>
        public int GetBinRange(string pan) {
            string prefix = pan.Substring(0, 6);
            if (BINRanges != null) {
                for (int i = 0; i < BINRanges.Count; i++) {
                    // Bounds are inclusive and compared as strings, not numbers: prefix '451234'
                    // lies in '400000' to '499999' because the first characters are equal and '5'
                    // sorts between '0' and '9'. Bounds of other lengths compare character by
                    // character, so a High of '45' excludes '451234', since a longer string with
                    // an equal start sorts after the shorter one, while a High of '46' admits it.
                    if (string.Compare(prefix, BINRanges[i].Low, StringComparison.Ordinal) >= 0 && string.Compare(prefix, BINRanges[i].High, StringComparison.Ordinal) <= 0) {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds a range by brand alone, ignoring Low and High; FindIndex returns the first entry
        /// whose CardBrand equals brand, or -1 when none does.
        /// </summary>
        public int GetBinRangeByCardBrand(TxnObject.CardBrand brand) {
            if (BINRanges == null) {
                return -1;
            }
            else {
                return BINRanges.FindIndex(x => x.CardBrand == brand);
            }
        }

        /// <summary>
        /// Terminal-wide settings read from the Terminal element. The constructor sets only the
        /// four string members; timeouts start at 0, flags at false and the two enum members at
        /// their zero value unless the XML supplies them.
        /// </summary>
        public class TerminalProperties {

            private string name;
            private string description;
            private TxnObject.Language merchantLanguage;
            /// <summary>
            /// No range is checked for these timeouts; zero or negative values from the XML are
            /// stored as given.
            /// </summary>
            private int cardEntryTimeout;
            private int pinEntryTimeout;
            private int standardEntryTimeout;
            private string merchantCatCode;
            private bool enableDebitCashback;
            private bool enableDebitTip;
            /// <summary>
            /// Only a file name is held; no code in this file reads the file or fills BINRanges
            /// from it.
            /// </summary>
            private string binTableFileName;
            private TxnObject.KeyManagement keyManagement;
            /// <summary>
            /// Terminal-level AVS and CVV switches; BINRange has flags of the same names per range,
            /// and nothing here combines the two levels.
            /// </summary>
            private bool enableAVSCheck;
            private bool enableCVVCheck;
            private bool enableBranchTerminal;

            [XmlElement("Name")]
            public string Name {
                get { return name; }
                set { name = value; }
            }

            [XmlElement("Description")]
            public string Description {
                get { return description; }
                set { description = value; }
            }

            [XmlElement("MerchantLanguage")]
            public TxnObject.Language MerchantLanguage {
                get { return merchantLanguage; }
                set { merchantLanguage = value; }
            }

            [XmlElement("CardEntryTimeout")]
            public int CardEntryTimeout {
                get { return cardEntryTimeout; }
                set { cardEntryTimeout = value; }
            }

            [XmlElement("PINEntryTimeout")]
            public int PINEntryTimeout {
                get { return pinEntryTimeout; }
                set { pinEntryTimeout = value; }
            }

            [XmlElement("StandardEntryTimeout")]
            public int StandardEntryTimeout {
                get { return standardEntryTimeout; }
                set { standardEntryTimeout = value; }
            }

            [XmlElement("MerchantCatCode")]
            public string MerchantCatCode {
                get { return merchantCatCode; }
                set { merchantCatCode = value; }
            }

            [XmlElement("EnableDebitCashback")]
            public bool EnableDebitCashback {
                get { return enableDebitCashback; }
                set { enableDebitCashback = value; }
            }

            [XmlElement("EnableDebitTip")]
            public bool EnableDebitTip {
                get { return enableDebitTip; }
                set { enableDebitTip = value; }
            }

            [XmlElement("BINTableFileName")]
            public string BINTableFileName {
                get { return binTableFileName; }
                set { binTableFileName = value; }
            }

            [XmlElement("KeyManagement")]
            public TxnObject.KeyManagement KeyManagement {
                get { return keyManagement; }
                set { keyManagement = value; }
            }

            [XmlElement("EnableAVSCheck")]
            public bool EnableAVSCheck {
                get { return enableAVSCheck; }
                set { enableAVSCheck = value; }
            }

            [XmlElement("EnableCVVCheck")]
            public bool EnableCVVCheck {
                get { return enableCVVCheck; }
                set { enableCVVCheck = value; }
            }

            [XmlElement("EnableBranchTerminal")]
            public bool EnableBranchTerminal {
                get { return enableBranchTerminal; }
                set { enableBranchTerminal = value; }
            }

            /// <summary>
            /// Empty strings rather than null keep these elements in XmlSerializer's output, since
            /// it leaves out string members that are null.
            /// </summary>
            public TerminalProperties() {
                Name = "";
                Description = "";
                MerchantCatCode = "";
                BINTableFileName = "";
            }
        }

        /// <summary>
        /// Host connection and identity settings for the Host element. Type is not set by the
        /// constructor and stays null when the XML has no HType element; the numeric members start
        /// at 0 and the flags at false.
        /// </summary>
        public class HostProperties {

            private string type;
            private string terminalID;
            private string merchantID;
            private int hostTimeout;
            /// <summary>
            /// An int, so a value such as 10.50 in the XML cannot be parsed and makes
            /// deserialization fail; amounts must be whole numbers in whatever scale callers use.
            /// </summary>
            private int standinFloorLimit;
            private string hostIPAddress;
            /// <summary>
            /// Kept as a string, unlike PINPadProperties.IPPort, so a non-numeric port passes
            /// loading and is only caught by whatever code later uses it.
            /// </summary>
            private string hostIPPort;
            private bool enableSSL;
            private string hostSSLServer;
            private bool enablePartialAuths;
            private bool enableHostSimulate;
            private string caKeyXmlRoot;

            /// <summary>
            /// Read and written as HType, not Type; PINPadProperties and ContactlessProperties use
            /// PType and RType for their own Type members, so each section's tag is distinct.
            /// </summary>
            [XmlElement("HType")]
            public string Type {
                get { return type; }
                set { type = value; }
            }

            [XmlElement("TerminalID")]
            public string TerminalID {
                get { return terminalID; }
                set { terminalID = value; }
            }

            [XmlElement("MerchantID")]
            public string MerchantID {
                get { return merchantID; }
                set { merchantID = value; }
            }

            [XmlElement("HostTimeout")]
            public int HostTimeout {
                get { return hostTimeout; }
                set { hostTimeout = value; }
            }

            [XmlElement("StandinFloorLimit")]
            public int StandinFloorLimit {
                get { return standinFloorLimit; }
                set { standinFloorLimit = value; }
            }

            [XmlElement("HostIPAddress")]
            public string HostIPAddress {
                get { return hostIPAddress; }
                set { hostIPAddress = value; }
            }

            [XmlElement("HostIPPort")]
            public string HostIPPort {
                get { return hostIPPort; }
                set { hostIPPort = value; }
            }

            [XmlElement("EnableSSL")]
            public bool EnableSSL {
                get { return enableSSL; }
                set { enableSSL = value; }
            }

            [XmlElement("HostSSLServer")]
            public string HostSSLServer {
                get { return hostSSLServer; }
                set { hostSSLServer = value; }
            }

            [XmlElement("EnablePartialAuths")]
            public bool EnablePartialAuths {
                get { return enablePartialAuths; }
                set { enablePartialAuths = value; }
            }

            [XmlElement("EnableHostSimulate")]
            public bool EnableHostSimulate {
                get { return enableHostSimulate; }
                set { enableHostSimulate = value; }
            }

            [XmlElement("CAKeyXmlRoot")]
            public string CAKeyXmlRoot {
                get { return caKeyXmlRoot; }
                set { caKeyXmlRoot = value; }
            }

            /// <summary>
            /// Same empty-string defaults as TerminalProperties, covering every string member
            /// except Type.
            /// </summary>
            public HostProperties() {
                TerminalID = "";
                MerchantID = "";
                HostIPAddress = "";
                HostIPPort = "";
                HostSSLServer = "";
                CAKeyXmlRoot = "";
            }
        }

        /// <summary>
        /// Holds serial and IP connection fields side by side next to ConnectionType. ConfigObject
        /// itself has no member of this type, nor of ReceiptProperties or CommsAgentProperties, so
        /// none of the three appears in its XML.
        /// </summary>
        public class PINPadProperties {

            private string type;
            private TxnObject.DeviceConnectionType connectionType;
            private string serialCommPort;
            private string ipAddress;
            /// <summary>
            /// Stored as an int, so the XML must carry digits only here, while the host port
            /// elsewhere is free text.
            /// </summary>
            private int ipPort;
            private bool use8N1;

            [XmlElement("PType")]
            public string Type {
                get { return type; }
                set { type = value; }
            }

            [XmlElement("ConnectionType")]
            public TxnObject.DeviceConnectionType ConnectionType {
                get { return connectionType; }
                set { connectionType = value; }
            }

            [XmlElement("SerialCommPort")]
            public string SerialCommPort {
                get { return serialCommPort; }
                set { serialCommPort = value; }
            }

            [XmlElement("IPAddress")]
            public string IPAddress {
                get { return ipAddress; }
                set { ipAddress = value; }
            }

            [XmlElement("IPPort")]
            public int IPPort {
                get { return ipPort; }
                set { ipPort = value; }
            }

            [XmlElement("Use8N1")]
            public bool Use8N1 {
                get { return use8N1; }
                set { use8N1 = value; }
            }

            /// <summary>
            /// Type is not set and stays null until assigned; IPPort starts at 0 and Use8N1 at
            /// false.
            /// </summary>
            public PINPadProperties() {
                SerialCommPort = "";
                IPAddress = "";
            }
        }

        /// <summary>
        /// Contact EMV settings under the EMV element. Capability, type, country and currency codes
        /// are all strings, so their length and format are not checked when the XML is read.
        /// </summary>
        public class EMVProperties {

            private bool enableEMV;
            private string terminalCapabilities;
            private string additionalTerminalCapabilities;
            private string terminalType;
            private string countryCode;
            private string currencyCode;
            private bool enableVisaDebitOptOut;
            /// <summary>
            /// Like BINTableFileName, only a name is held; nothing in this file loads CAKeys from
            /// it.
            /// </summary>
            private string capkFileName;

            [XmlElement("EnableEMV")]
            public bool EnableEMV {
                get { return enableEMV; }
                set { enableEMV = value; }
            }

            [XmlElement("TerminalCapabilities")]
            public string TerminalCapabilities {
                get { return terminalCapabilities; }
                set { terminalCapabilities = value; }
            }

            /// <summary>
            /// The property is AdditionalTerminalCapabilities but the tag is
            /// AddTerminalCapabilities, the same tag ContactlessProperties uses for its own member.
            /// </summary>
            [XmlElement("AddTerminalCapabilities")]
            public string AdditionalTerminalCapabilities {
                get { return additionalTerminalCapabilities; }
                set { additionalTerminalCapabilities = value; }
            }

            [XmlElement("TerminalType")]
            public string TerminalType {
                get { return terminalType; }
                set { terminalType = value; }
            }

            [XmlElement("CountryCode")]
            public string CountryCode {
                get { return countryCode; }
                set { countryCode = value; }
            }

            [XmlElement("CurrencyCode")]
            public string CurrencyCode {
                get { return currencyCode; }
                set { currencyCode = value; }
            }

            [XmlElement("EnableVisaDebitOptOut")]
            public bool EnableVisaDebitOptOut {
                get { return enableVisaDebitOptOut; }
                set { enableVisaDebitOptOut = value; }
            }

            [XmlElement("CAPKFileName")]
            public string CAPKFileName {
                get { return capkFileName; }
                set { capkFileName = value; }
            }

            /// <summary>
            /// EnableEMV and EnableVisaDebitOptOut are not set here and stay false unless the XML
            /// sets them.
            /// </summary>
            public EMVProperties() {
                TerminalCapabilities = "";
                AdditionalTerminalCapabilities = "";
                TerminalType = "";
                CountryCode = "";
                CurrencyCode = "";
                CAPKFileName = "";
            }
        }

        /// <summary>
        /// One RID entry with its own list of AIDs: RetrieveEmvRidIndex matches on RID and
        /// RetrieveEmvAidIndex then searches AIDList.
        /// </summary>
        public class RIDProperties {

            private string rid;
            private string name;
            private List<AIDProperties> aidList;

            /// <summary>
            /// Serialized as a Value child, so each RID element holds a Value child for this
            /// string, a Name child and zero or more AID children.
            /// </summary>
            [XmlElement("Value")]
            public string RID {
                get { return rid; }
                set { rid = value; }
            }

            [XmlElement("Name")]
            public string Name {
                get { return name; }
                set { name = value; }
            }

            /// <summary>
            /// Repeated AID elements with no wrapper, as with RIDList; their order in the XML is
            /// the order RetrieveEmvAidIndex tries them.
            /// </summary>
            [XmlElement("AID")]
            public List<AIDProperties> AIDList {
                get { return aidList; }
                set { aidList = value; }
            }

            /// <summary>
            /// AIDList starts empty rather than null so that RetrieveEmvAidIndex can read its Count
            /// on an entry with no AID elements and return -1.
            /// </summary>
            public RIDProperties() {
                RID = "";
                Name = "";
                AIDList = new List<AIDProperties>();
            }
        }

        /// <summary>
        /// Per-AID EMV parameters. TAC, DOL and action code values are plain strings and the
        /// percentage, threshold and floor values are ints, with no range or format checks.
        /// </summary>
        public class AIDProperties {

            private string aid;
            private string name;
            private TxnObject.TxnClass cardType;
            private bool enablePartialSelection;
            private bool enableFallback;
            private bool enablePANExpiryValidation;
            private string appVersion;
            private int targetPercentage;
            private int maxTargetPercentage;
            private int threshold;
            private int floorLimit;
            private string tacDefault;
            private string tacDenial;
            private string tacOnline;
            private string defaultTDOL;
            private string defaultDDOL;
            private string standinActionCode;

            /// <summary>
            /// Also serialized as Value. RetrieveEmvAidIndex treats this as a prefix, so it may be
            /// shorter than the identifiers it is matched against.
            /// </summary>
            [XmlElement("Value")]
            public string AID {
                get { return aid; }
                set { aid = value; }
            }

            [XmlElement("Name")]
            public string Name {
                get { return name; }
                set { name = value; }
            }

            [XmlElement("CardType")]
            public TxnObject.TxnClass CardType {
                get { return cardType; }
                set { cardType = value; }
            }

            [XmlElement("EnablePartialSelection")]
            public bool EnablePartialSelection {
                get { return enablePartialSelection; }
                set { enablePartialSelection = value; }
            }

            [XmlElement("EnableFallback")]
            public bool EnableFallback {
                get { return enableFallback; }
                set { enableFallback = value; }
            }

            [XmlElement("EnablePANExpiryValidation")]
            public bool EnablePANExpiryValidation {
                get { return enablePANExpiryValidation; }
                set { enablePANExpiryValidation = value; }
            }

            [XmlElement("AppVersion")]
            public string AppVersion {
                get { return appVersion; }
                set { appVersion = value; }
            }

            [XmlElement("TargetPercentage")]
            public int TargetPercentage {
                get { return targetPercentage; }
                set { targetPercentage = value; }
            }

            [XmlElement("MaxTargetPercentage")]
            public int MaxTargetPercentage {
                get { return maxTargetPercentage; }
                set { maxTargetPercentage = value; }
            }

            [XmlElement("Threshold")]
            public int Threshold {
                get { return threshold; }
                set { threshold = value; }
            }

            [XmlElement("FloorLimit")]
            public int FloorLimit {
                get { return floorLimit; }
                set { floorLimit = value; }
            }

            [XmlElement("TACDefault")]
            public string TACDefault {
                get { return tacDefault; }
                set { tacDefault = value; }
            }

            [XmlElement("TACDenial")]
            public string TACDenial {
                get { return tacDenial; }
                set { tacDenial = value; }
            }

            [XmlElement("TACOnline")]
            public string TACOnline {
                get { return tacOnline; }
                set { tacOnline = value; }
            }

            [XmlElement("DefaultTDOL")]
            public string DefaultTDOL {
                get { return defaultTDOL; }
                set { defaultTDOL = value; }
            }

            [XmlElement("DefaultDDOL")]
            public string DefaultDDOL {
                get { return defaultDDOL; }
                set { defaultDDOL = value; }
            }

            [XmlElement("StandinActionCode")]
            public string StandinActionCode {
                get { return standinActionCode; }
                set { standinActionCode = value; }
            }

            public AIDProperties() {
                AID = "";
                Name = "";
                // CardType is set to Credit explicitly, so an AID whose XML has no CardType
                // element keeps Credit.
                CardType = TxnObject.TxnClass.Credit;
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
                DefaultTDOL = "";
                DefaultDDOL = "";
                StandinActionCode = "";
            }

            /// <summary>
            /// MemberwiseClone copies every field; they are all strings, ints, bools or an enum,
            /// and strings cannot change in place, so setting values on the copy leaves the source
            /// unchanged.
            /// </summary>
            public AIDProperties Clone() {
                return (AIDProperties)MemberwiseClone();
            }
        }

        /// <summary>
        /// Reader and per-brand settings for contactless cards. Visa, MasterCard, Interac and Amex
        /// are public fields, not properties; XmlSerializer still maps them, and with no XmlElement
        /// attribute each uses its field name as the tag.
        /// </summary>
        public class ContactlessProperties {

            public VisaContactlessProperties Visa;
            public MasterCardContactlessProperties MasterCard;
            public InteracContactlessProperties Interac;
            public AmexContactlessProperties Amex;

            private TxnObject.ContactlessSupportType contactlessSupport;
            private string type;
            private string serialCommPort;
            private string terminalCapabilities;
            private string addTerminalCapabilities;
            /// <summary>
            /// A reader-wide limit kept beside the per-brand CVMRequiredLimit values; nothing in
            /// this file chooses between them.
            /// </summary>
            private int msrContactlessCVMRequiredLimit;

            [XmlElement("ContactlessSupport")]
            public TxnObject.ContactlessSupportType ContactlessSupport {
                get { return contactlessSupport; }
                set { contactlessSupport = value; }
            }

            [XmlElement("RType")]
            public string Type {
                get { return type; }
                set { type = value; }
            }

            [XmlElement("SerialCommPort")]
            public string SerialCommPort {
                get { return serialCommPort; }
                set { serialCommPort = value; }
            }

            [XmlElement("TerminalCapabilities")]
            public string TerminalCapabilities {
                get { return terminalCapabilities; }
                set { terminalCapabilities = value; }
            }

            [XmlElement("AddTerminalCapabilities")]
            public string AddTerminalCapabilities {
                get { return addTerminalCapabilities; }
                set { addTerminalCapabilities = value; }
            }

            [XmlElement("MSRContactlessCVMRequiredLimit")]
            public int MSRContactlessCVMRequiredLimit {
                get { return msrContactlessCVMRequiredLimit; }
                set { msrContactlessCVMRequiredLimit = value; }
            }

            /// <summary>
            /// Type is not set and stays null; ContactlessSupport and the limit start at their zero
            /// values.
            /// </summary>
            public ContactlessProperties() {
                SerialCommPort = "";
                TerminalCapabilities = "";
                AddTerminalCapabilities = "";
                Visa = new VisaContactlessProperties();
                MasterCard = new MasterCardContactlessProperties();
                Interac = new InteracContactlessProperties();
                Amex = new AmexContactlessProperties();
            }
        }

        /// <summary>
        /// Visa contactless switches and limits. With no constructor, every member starts as false
        /// or 0, so an XML that omits a limit leaves it at 0.
        /// </summary>
        public class VisaContactlessProperties {

            private bool enableMSD;
            private bool enableqVSDC;
            private int contactlessTransactionLimit;
            private int cvmRequiredLimit;
            private int offlineFloorLimit;
            private bool enableConsumerDeviceCVM;

            [XmlElement("EnableMSD")]
            public bool EnableMSD {
                get { return enableMSD; }
                set { enableMSD = value; }
            }

            [XmlElement("EnableqVSDC")]
            public bool EnableqVSDC {
                get { return enableqVSDC; }
                set { enableqVSDC = value; }
            }

            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit {
                get { return contactlessTransactionLimit; }
                set { contactlessTransactionLimit = value; }
            }

            [XmlElement("CVMRequiredLimit")]
            public int CVMRequiredLimit {
                get { return cvmRequiredLimit; }
                set { cvmRequiredLimit = value; }
            }

            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit {
                get { return offlineFloorLimit; }
                set { offlineFloorLimit = value; }
            }

            [XmlElement("EnableConsumerDeviceCVM")]
            public bool EnableConsumerDeviceCVM {
                get { return enableConsumerDeviceCVM; }
                set { enableConsumerDeviceCVM = value; }
            }
        }

        /// <summary>
        /// The same three limits as Visa plus an application version and three TAC strings, which
        /// the constructor sets to empty so they are written even when unset.
        /// </summary>
        public class MasterCardContactlessProperties {

            private bool enableMStripe;
            private bool enableMChip;
            private int contactlessTransactionLimit;
            private int cvmRequiredLimit;
            private int offlineFloorLimit;
            private string appVersion;
            private string tacDefault;
            private string tacDenial;
            private string tacOnline;

            [XmlElement("EnableMStripe")]
            public bool EnableMStripe {
                get { return enableMStripe; }
                set { enableMStripe = value; }
            }

            [XmlElement("EnableMChip")]
            public bool EnableMChip {
                get { return enableMChip; }
                set { enableMChip = value; }
            }

            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit {
                get { return contactlessTransactionLimit; }
                set { contactlessTransactionLimit = value; }
            }

            [XmlElement("CVMRequiredLimit")]
            public int CVMRequiredLimit {
                get { return cvmRequiredLimit; }
                set { cvmRequiredLimit = value; }
            }

            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit {
                get { return offlineFloorLimit; }
                set { offlineFloorLimit = value; }
            }

            [XmlElement("AppVersion")]
            public string AppVersion {
                get { return appVersion; }
                set { appVersion = value; }
            }

            [XmlElement("TACDefault")]
            public string TACDefault {
                get { return tacDefault; }
                set { tacDefault = value; }
            }

            [XmlElement("TACDenial")]
            public string TACDenial {
                get { return tacDenial; }
                set { tacDenial = value; }
            }

            [XmlElement("TACOnline")]
            public string TACOnline {
                get { return tacOnline; }
                set { tacOnline = value; }
            }

            public MasterCardContactlessProperties() {
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
            }
        }

        /// <summary>
        /// Unlike the Visa, MasterCard and Amex classes, this one has ReceiptRequiredLimit in place
        /// of CVMRequiredLimit and adds a merchant type and two terminal strings; the constructor
        /// empties all six string members.
        /// </summary>
        public class InteracContactlessProperties {

            private bool enableFlash;
            private int contactlessTransactionLimit;
            private int receiptRequiredLimit;
            private int offlineFloorLimit;
            private string appVersion;
            private string tacDefault;
            private string tacDenial;
            private string tacOnline;
            /// <summary>
            /// An int, so a value written with a leading zero such as 05 is read as 5 and written
            /// back as 5.
            /// </summary>
            private int merchantTypeIndicator;
            private string terminalOptionStatus;
            private string terminalTransactionInformation;

            [XmlElement("EnableFlash")]
            public bool EnableFlash {
                get { return enableFlash; }
                set { enableFlash = value; }
            }

            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit {
                get { return contactlessTransactionLimit; }
                set { contactlessTransactionLimit = value; }
            }

            [XmlElement("ReceiptRequiredLimit")]
            public int ReceiptRequiredLimit {
                get { return receiptRequiredLimit; }
                set { receiptRequiredLimit = value; }
            }

            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit {
                get { return offlineFloorLimit; }
                set { offlineFloorLimit = value; }
            }

            [XmlElement("AppVersion")]
            public string AppVersion {
                get { return appVersion; }
                set { appVersion = value; }
            }

            [XmlElement("TACDefault")]
            public string TACDefault {
                get { return tacDefault; }
                set { tacDefault = value; }
            }

            [XmlElement("TACDenial")]
            public string TACDenial {
                get { return tacDenial; }
                set { tacDenial = value; }
            }

            [XmlElement("TACOnline")]
            public string TACOnline {
                get { return tacOnline; }
                set { tacOnline = value; }
            }

            [XmlElement("MerchantTypeIndicator")]
            public int MerchantTypeIndicator {
                get { return merchantTypeIndicator; }
                set { merchantTypeIndicator = value; }
            }

            [XmlElement("TerminalOptionStatus")]
            public string TerminalOptionStatus {
                get { return terminalOptionStatus; }
                set { terminalOptionStatus = value; }
            }

            [XmlElement("TerminalTransactionInformation")]
            public string TerminalTransactionInformation {
                get { return terminalTransactionInformation; }
                set { terminalTransactionInformation = value; }
            }

            public InteracContactlessProperties() {
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
                TerminalOptionStatus = "";
                TerminalTransactionInformation = "";
            }
        }

        /// <summary>
        /// Same layout as MasterCardContactlessProperties, with ExpressPay switches in place of
        /// MStripe and MChip.
        /// </summary>
        public class AmexContactlessProperties {

            private bool enableExpressPayMSD;
            private bool enableExpressPayEMV;
            private int contactlessTransactionLimit;
            private int cvmRequiredLimit;
            private int offlineFloorLimit;
            private string appVersion;
            private string tacDefault;
            private string tacDenial;
            private string tacOnline;

            [XmlElement("EnableExpressPayMSD")]
            public bool EnableExpressPayMSD {
                get { return enableExpressPayMSD; }
                set { enableExpressPayMSD = value; }
            }

            [XmlElement("EnableExpressPayEMV")]
            public bool EnableExpressPayEMV {
                get { return enableExpressPayEMV; }
                set { enableExpressPayEMV = value; }
            }

            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit {
                get { return contactlessTransactionLimit; }
                set { contactlessTransactionLimit = value; }
            }

            [XmlElement("CVMRequiredLimit")]
            public int CVMRequiredLimit {
                get { return cvmRequiredLimit; }
                set { cvmRequiredLimit = value; }
            }

            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit {
                get { return offlineFloorLimit; }
                set { offlineFloorLimit = value; }
            }

            [XmlElement("AppVersion")]
            public string AppVersion {
                get { return appVersion; }
                set { appVersion = value; }
            }

            [XmlElement("TACDefault")]
            public string TACDefault {
                get { return tacDefault; }
                set { tacDefault = value; }
            }

            [XmlElement("TACDenial")]
            public string TACDenial {
                get { return tacDenial; }
                set { tacDenial = value; }
            }

            [XmlElement("TACOnline")]
            public string TACOnline {
                get { return tacOnline; }
                set { tacOnline = value; }
            }

            public AmexContactlessProperties() {
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
            }
        }

        /// <summary>
        /// Receipt text lines as plain strings, all starting empty so they appear in serialized
        /// output; no length limit is applied here.
        /// </summary>
        public class ReceiptProperties {

            private string merchantName;
            private string headerLine1;
            private string headerLine2;
            private string headerLine3;
            private string trailerLine1;
            private string trailerLine2;

            [XmlElement("MerchantName")]
            public string MerchantName {
                get { return merchantName; }
                set { merchantName = value; }
            }

            [XmlElement("HeaderLine1")]
            public string HeaderLine1 {
                get { return headerLine1; }
                set { headerLine1 = value; }
            }

            [XmlElement("HeaderLine2")]
            public string HeaderLine2 {
                get { return headerLine2; }
                set { headerLine2 = value; }
            }

            [XmlElement("HeaderLine3")]
            public string HeaderLine3 {
                get { return headerLine3; }
                set { headerLine3 = value; }
            }

            [XmlElement("TrailerLine1")]
            public string TrailerLine1 {
                get { return trailerLine1; }
                set { trailerLine1 = value; }
            }

            [XmlElement("TrailerLine2")]
            public string TrailerLine2 {
                get { return trailerLine2; }
                set { trailerLine2 = value; }
            }

            public ReceiptProperties() {
                MerchantName = "";
                HeaderLine1 = "";
                HeaderLine2 = "";
                HeaderLine3 = "";
                TrailerLine1 = "";
                TrailerLine2 = "";
            }

        }

        /// <summary>
        /// One agent switch, one IP address and two separate ports for the PIN pad and reader
        /// connections.
        /// </summary>
        public class CommsAgentProperties {
            private bool enableCommsAgent;
            private string ipAddress;
            private int pinpadIPPort;
            private int readerIPPort;

            [XmlElement("EnableCommsAgent")]
            public bool EnableCommsAgent {
                get { return enableCommsAgent; }
                set { enableCommsAgent = value; }
            }

            [XmlElement("IPAddress")]
            public string IPAddress {
                get { return ipAddress; }
                set { ipAddress = value; }
            }

            [XmlElement("PINPadIPPort")]
            public int PINPadIPPort {
                get { return pinpadIPPort; }
                set { pinpadIPPort = value; }
            }

            [XmlElement("ReaderIPPort")]
            public int ReaderIPPort {
                get { return readerIPPort; }
                set { readerIPPort = value; }
            }

            public CommsAgentProperties() {
                // IPAddress starts empty so it appears in serialized output; both ports stay 0
                // until set.
                this.EnableCommsAgent = false;
                this.IPAddress = "";
            }
        }

        /// <summary>
        /// One range used by GetBinRange and GetBinRangeByCardBrand. Only Low, High and CardBrand
        /// are read by those lookups; the PAN length limits and check flags are not.
        /// </summary>
        public class BINRange {

            private string name;
            private TxnObject.CardBrand cardBrand;
            private TxnObject.TxnClass cardType;
            /// <summary>
            /// Inclusive bounds compared ordinally with the six-character PAN prefix; bounds of
            /// other lengths compare character by character, as GetBinRange shows.
            /// </summary>
            private string low;
            private string high;
            private int minPANLength;
            private int maxPANLength;
            private bool enableMod10Check;
            private bool enableExpiryDateCheck;
            private bool enableAVSCheck;
            private bool enableCVVCheck;

            [XmlElement("Name")]
            public string Name {
                get { return name; }
                set { name = value; }
            }

            [XmlElement("CardBrand")]
            public TxnObject.CardBrand CardBrand {
                get { return cardBrand; }
                set { cardBrand = value; }
            }

            [XmlElement("CardType")]
            public TxnObject.TxnClass CardType {
                get { return cardType; }
                set { cardType = value; }
            }

            [XmlElement("Low")]
            public string Low {
                get { return low; }
                set { low = value; }
            }

            [XmlElement("High")]
            public string High {
                get { return high; }
                set { high = value; }
            }

            [XmlElement("MinPANLength")]
            public int MinPANLength {
                get { return minPANLength; }
                set { minPANLength = value; }
            }

            [XmlElement("MaxPANLength")]
            public int MaxPANLength {
                get { return maxPANLength; }
                set { maxPANLength = value; }
            }

            [XmlElement("EnableMod10Check")]
            public bool EnableMod10Check {
                get { return enableMod10Check; }
                set { enableMod10Check = value; }
            }

            [XmlElement("EnableExpiryDateCheck")]
            public bool EnableExpiryDateCheck {
                get { return enableExpiryDateCheck; }
                set { enableExpiryDateCheck = value; }
            }

            [XmlElement("EnableAVSCheck")]
            public bool EnableAVSCheck {
                get { return enableAVSCheck; }
                set { enableAVSCheck = value; }
            }

            [XmlElement("EnableCVVCheck")]
            public bool EnableCVVCheck {
                get { return enableCVVCheck; }
                set { enableCVVCheck = value; }
            }

            public BINRange() {
                Name = "";
                // CardType defaults to Credit, as in AIDProperties. CardBrand keeps the enum's
                // zero value, so GetBinRangeByCardBrand returns this range when asked for that
                // value.
                CardType = TxnObject.TxnClass.Credit;
                Low = "";
                High = "";
            }
        }

        /// <summary>
        /// A key record whose six parts are all strings; nothing in this file parses or checks
        /// them. Although it has element names, it is reached through ConfigObject.CAKeys, which
        /// XmlSerializer skips.
        /// </summary>
        public class CAKey {

            private string rid;
            /// <summary>
            /// Kept as a string, so index values such as '9' and '09' are distinct when compared.
            /// </summary>
            private string index;
            private string modulus;
            private string exponent;
            private string hash;
            private string expiryDate;

            [XmlElement("RID")]
            public string RID {
                get { return rid; }
                set { rid = value; }
            }

            [XmlElement("Index")]
            public string Index {
                get { return index; }
                set { index = value; }
            }

            [XmlElement("Modulus")]
            public string Modulus {
                get { return modulus; }
                set { modulus = value; }
            }

            [XmlElement("Exponent")]
            public string Exponent {
                get { return exponent; }
                set { exponent = value; }
            }

            [XmlElement("Hash")]
            public string Hash {
                get { return hash; }
                set { hash = value; }
            }

            [XmlElement("ExpiryDate")]
            public string ExpiryDate {
                get { return expiryDate; }
                set { expiryDate = value; }
            }

            /// <summary>
            /// All six parts start empty so that each appears as an element if the record is
            /// serialized on its own.
            /// </summary>
            public CAKey() {
                RID = "";
                Index = "";
                Modulus = "";
                Exponent = "";
                Hash = "";
                ExpiryDate = "";
            }
        }
    }
}
