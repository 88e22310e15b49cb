/*
 * Partial class of a card-reader device driver that talks to a payment terminal through a
 * CpxEmvCommManager built on the stream given to the constructor. The constructor wires up the
 * comm manager, the shutdown and idle signals, a device mutex and a CpxEngine, and creates the
 * input-pump, idle and engine threads but does not start them. Incoming messages pass first
 * through an optional filter; anything it leaves unhandled is matched by prefix and queued to the
 * thread pool. Outgoing traffic goes through the SendMessage overloads, and the wait-reply helpers
 * wrap SendMessageWaitReplyHandler to capture the first accepted reply. GrabDevice/ReleaseDevice
 * serialize device access around the shared mutex, and ClearTransState/ResetTransState return
 * every per-transaction field to its starting value.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;

using ZalroNo;

namespace ObviRia
{
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IArgvBuilderVariableProvider
    {
        /// <summary>
        /// Public single-letter card-type codes, so code outside this class can compare against
        /// them.
        /// </summary>
        public const string BinMap_CardType_Debit = "A";
        public const string BinMap_CardType_Credit = "B";

        /// <summary>
        /// Control characters kept as named constants; FS is also wrapped in FS_array below for
        /// APIs that take a char array.
        /// </summary>
        private const char FS = '\x1c'; // file separator (0x1c)
        private const char GS = '\x1d'; // group separator (0x1d)
        private const char RS = '\x1e'; // record separator (0x1e)
        private const char US = '\x1f'; // unit separator (0x1f)

        private const int InitialTimeout = 30000;

        /// <summary>
        /// Each PIN prompt string is padded with trailing spaces to exactly 16 characters, the same
        /// width as SixteenSpaces.
        /// </summary>
        private const string EnterPinStringEnglish = "ENTER PIN & OK  ";
        private const string EnterPinStringFrench = "ENTRER NIP & OK ";

        private const string REEnterPinStringEnglish = "REENTER PIN & OK";
        private const string REEnterPinStringFrench = "RETAPER NIP & OK";

        /// <summary>
        /// Amount prompt text, each paired with one of the PromptMac ids below when the
        /// CpxSecurePrompt instances are built.
        /// </summary>
        private const string TipAmountEnglish = "TIP AMOUNT";
        private const string TipAmountFrench = "MONTANT POURBOIR";
        private const string CashbackAmountEnglish = "AMOUNT CASH BACK";
        private const string CashbackAmountFrench = "MONTANT A RENDRE";
        private const string TipPercentEnglish = "ENTER TIP % & OK";
        private const string TipPercentFrench = "ENTR % POURB-OK";

        /// <summary>
        /// Text for the current, new and confirmation PIN prompts, padded to 16 characters like the
        /// entry prompts above.
        /// </summary>
        private const string EnterCurrentPinStringEnglish = "ENTER PIN & OK  ";
        private const string EnterCurrentPinStringFrench = "ENTER PIN & OK  ";

        private const string EnterNewPinStringEnglish = "ENTER PIN & OK  ";
        private const string EnterNewPinStringFrench = "ENTRER NIP & OK ";

        private const string ConfirmNewPinStringEnglish = "ENTER PIN & OK  ";
        private const string ConfirmNewPinStringFrench = "ENTRER NIP & OK ";

        /// <summary>
        /// Small integer ids, one for each language variant of each amount prompt, passed as the
        /// second CpxSecurePrompt argument; the PIN prompts pass 255 instead of one of these.
        /// </summary>
        private const int PromptMacTipAmountEnglish = 0;
        private const int PromptMacTipAmountFrench = 1;
        private const int PromptMacCashbackEnglish = 2;
        private const int PromptMacCashbackFrench = 3;
        private const int PromptMacTipPercentEnglish = 4;
        private const int PromptMacTipPercentFrench = 5;

        #region Settings

        /// <summary>
        /// Setting atoms registered by name in the global atom table by the static constructor, so
        /// they are set before any instance exists.
        /// </summary>
        private static Atom setting_TestMacFailures;
        private static Atom setting_SendInvalidMac;
        private static Atom setting_SendInvalidPin;
        private static Atom setting_ForceMacKeyDesync;
        private static Atom setting_ForcePinKeyDesync;

        private static Atom setting_cpx_trace_init_sequence;

        #endregion

        /// <summary>
        /// Comm manager created in the constructor from the device stream; exposed read-only
        /// through CommManager.
        /// </summary>
        private CpxEmvCommManager dev;
        /// <summary>
        /// Shared with the engine, which receives it in the constructor.
        /// </summary>
        private ManualResetEvent _shutdownSignal;
        /// <summary>
        /// RunIdleScript and StopIdleScript always set one of these two events and reset the other,
        /// so in those paths they hold opposite states.
        /// </summary>
        private ManualResetEvent _idleEnabled;
        private ManualResetEvent _idleDisabled;
        private bool _e2eeMode;
        private CpxEngine _engine;
        /// <summary>
        /// Created unowned and handed to the engine as well; a Mutex is owned by the thread that
        /// acquired it, so ReleaseDevice has to run on the same thread as the matching GrabDevice.
        /// </summary>
        private Mutex _deviceLock;

        /// <summary>
        /// Records who called GrabDevice last; it is not cleared by ReleaseDevice.
        /// </summary>
        private DeviceOwner _lastOwner;
        private string _devicePath;
        /// <summary>
        /// Thread objects created in the constructor as background threads, so they do not keep the
        /// process alive.
        /// </summary>
        private Thread input_thread;
        private Thread idle_thread;
        private Thread script_thread;

        private bool _keysNeeded;
        private bool _tryToLoadPersistedSessionKeys;
        private HostResponseData _curKeyData;
        private bool _useKeyExchange;
        /// <summary>
        /// Cleared and set to null by ClearTransState; IsCashbackAllowed and IsTipAllowed
        /// dereference it once their config option is on, so it has to be set before they are
        /// called.
        /// </summary>
        private PaymentState _paymentState;
        private bool _stripReadAttempted;
        private RemoveCardReason _removeCardReason;
        private FallbackMode _msrFallbackMode;
        private bool _langSelected;
        /// <summary>
        /// The only input to ShouldPromptForAccountType.
        /// </summary>
        private bool _interacMode;
        /// <summary>
        /// Identifying info about the AID that was used to start the transaction.
        /// </summary>
        private AIDPropertiesEx _aidProperties;
        private bool _inReadState;
        private bool _cardInserted;
        private bool _didClessStart;
        private bool _didEmvStart;
        private bool _chipMode;
        /// <summary>
        /// Per-transaction counters and flags; ClearTransState sets them back to zero or false.
        /// </summary>
        private int _readAttempts;
        /// <summary>
        /// Amount fields are zeroed between transactions, while cashback and tip are nullable so
        /// that "not entered" (null) stays distinct from an entered zero.
        /// </summary>
        private decimal _origAmountDue;
        private decimal _origPaymentAmount;
        private decimal _finalPaymentAmount;
        private decimal? _cashbackAmount;
        private decimal? _tipAmount;
        private decimal _approvedAmount;
        private PaymentMode _paymentMode;
        /// <summary>
        /// Reset to the merchant language from the terminal configuration on every ClearTransState.
        /// </summary>
        private TxnObject.Language _language;
        private AccountType _accountType;
        /// <summary>
        /// Disposable data owned by this object; ClearTransState disposes it before dropping the
        /// reference.
        /// </summary>
        private TeliumSredData _sredData;
        private MsrInputEventFields _cardSwipeData;
        private MsrInputEventFields _emvGoOnlineData;
        private MsrInputEventFields _swipeFallbackFields;
        private bool _authorizing;
        private MsrInputEventFields _failureDuringAuthorization;
        private HostResponseData _authResponseData;
        private string _deviceSerialNumber;
        private string _deviceSerialNumber2;
        private DeviceConfiguration _configuration;

        /// <summary>
        /// MessageFilter instance that processes device messages before the normal callbacks are invoked.
        /// Used only during activate/deactivate.
        /// 
        /// Access must be synchronized with _msgfilterSyncRoot.
        /// </summary>
        private MessageFilter _msgfilter;

        /// <summary>
        /// Lock object for _msgfilter; MessageReceivedHandler reads the field into a local without
        /// taking it.
        /// </summary>
        private readonly object _msgfilterSyncRoot = new object();

        // This script will be executed when we need to make sure the device is properly moved to the idle screen.
        private static readonly CpxEngineScript _gotoIdleScript = new CpxEngineScript("GotoIdle", null, new CpxScriptCommand[]{
            new CpxScriptCommand(CpxScriptCommandType.SendCommandExpectOK, "IDLE."),
        });

        /// <summary>
        /// Static configuration defaults shared by all instances of the driver.
        /// </summary>
        private static DeviceConfiguration _customDefaultConfiguration = null;
        private static bool _alwaysUseDefaultConfiguration = true;
        private static CpxRegisteredPrompt[] _promptsToRegister;

        /// <summary>
        /// Text encoding used to turn string commands into bytes in SendMessage(string); protected
        /// internal so other classes in the assembly can encode with it too.
        /// </summary>
        protected internal static readonly Encoding Encoding = CpxEncoding.Instance;

        /// <summary>
        /// A blank 16-character line, the width of the padded prompt strings.
        /// </summary>
        private static readonly string SixteenSpaces = new String(' ', 16);
        private static readonly char[] FS_array = new char[] { FS };
        private static readonly byte[] pos_entrymode_emv = new byte[] { 0x05 };

        private static readonly string CpxBlankLine = "                ";

        // The AID properties file takes AID data in the format used by the AppUpdate tool,
        // but uses some different tags; specifically, it uses the following set of tags to
        // describe public keys instead of tags DF04/DF05/DF06/DF07:
        //   RID = the AID identifying the public key
        //   CAKeyID = the public key index
        //   CAKeyHashAlgoIndicator = always 01
        //   CAKeyAlgoIndicator = always 01 (RSA)
        //   CAKeyExpDate = the expiration date
        //   CAKeyModul = the key modulus (length must be correct)
        //   CAKeyExpo = the key exponent
        //   CAKeyHashResult = hash check (calculated over RID + CAKeyID + 01 + 01 + CAKeyModul + CAKeyExpo)
        private static readonly string GP_CAKey_txt =
            "A000000003,92,20221231,996AF56F569187D09293C14810450ED8EE3357397B18A2458EFAA92DA3B6DF6514EC060195318FD43BE9B8F0CC669E3F844057CBDDF8BDA191BB64473BC8DC9A730DB8F6B4EDE3924186FFD9B8C7735789C23A36BA0B8AF65372EB57EA5D89E7D14E9C7B6B557460F10885DA16AC923F15AF3758F0F03EBD3C5C2C949CBA306DB44E6A2C076C5F67E281D7EF56785DC4D75945E491F01918800A9E2DC66F60080566CE0DAF8D17EAD46AD8E30A247C9F,03,429C954A3859CEF91295F663C963E582ED6EB253\r\n" +
            "A000000003,94,20221231,ACD2B12302EE644F3F835ABD1FC7A6F62CCE48FFEC622AA8EF062BEF6FB8BA8BC68BBF6AB5870EED579BC3973E121303D34841A796D6DCBC41DBF9E52C4609795C0CCF7EE86FA1D5CB041071ED2C51D2202F63F1156C58A92D38BC60BDF424E1776E2BC9648078A03B36FB554375FC53D57C73F5160EA59F3AFC5398EC7B67758D65C9BFF7828B6B82D4BE124A416AB7301914311EA462C19F771F31B3B57336000DFF732D3B83DE07052D730354D297BEC72871DCCF0E193F171ABA27EE464C6A97690943D59BDABB2A27EB71CEEBDAFA1176046478FD62FEC452D5CA393296530AA3F41927ADFE434A2DF2AE3054F8840657A26E0FC617,03,C4A3C43CCF87327D136B804160E47D43B60E6E0F\r\n" +
            "A000000003,95,20171231,BE9E1FA5E9A803852999C4AB432DB28600DCD9DAB76DFAAA47355A0FE37B1508AC6BF38860D3C6C2E5B12A3CAAF2A7005A7241EBAA7771112C74CF9A0634652FBCA0E5980C54A64761EA101A114E0F0B5572ADD57D010B7C9C887E104CA4EE1272DA66D997B9A90B5A6D624AB6C57E73C8F919000EB5F684898EF8C3DBEFB330C62660BED88EA78E909AFF05F6DA627B,03,EE1511CEC71020A9B90443B37B1D5F6E703030F6\r\n" +
            "A000000003,99,20141231,AB79FCC9520896967E776E64444E5DCDD6E13611874F3985722520425295EEA4BD0C2781DE7F31CD3D041F565F747306EED62954B17EDABA3A6C5B85A1DE1BEB9A34141AF38FCF8279C9DEA0D5A6710D08DB4124F041945587E20359BAB47B7575AD94262D4B25F264AF33DEDCF28E09615E937DE32EDC03C54445FE7E382777,03,4ABFFD6B1C51212D05552E431C5B17007D2F5E6D\r\n" +
            "A000000004,EF,20221231,A191CB87473F29349B5D60A88B3EAEE0973AA6F1A082F358D849FDDFF9C091F899EDA9792CAF09EF28F5D22404B88A2293EEBBC1949C43BEA4D60CFD879A1539544E09E0F09F60F065B2BF2A13ECC705F3D468B9D33AE77AD9D3F19CA40F23DCF5EB7C04DC8F69EBA565B1EBCB4686CD274785530FF6F6E9EE43AA43FDB02CE00DAEC15C7B8FD6A9B394BABA419D3F6DC85E16569BE8E76989688EFEA2DF22FF7D35C043338DEAA982A02B866DE5328519EBBCD6F03CDD686673847F84DB651AB86C28CF1462562C577B853564A290C8556D818531268D25CC98A4CC6A0BDFFFDA2DCCA3A94C998559E307FDDF915006D9A987B07DDAEB3B,03,21766EBB0EE122AFB65D7845B73DB46BAB65427A\r\n" +
            "A000000004,F1,20221231,A0DCF4BDE19C3546B4B6F0414D174DDE294AABBB828C5A834D73AAE27C99B0B053A90278007239B6459FF0BBCD7B4B9C6C50AC02CE91368DA1BD21AAEADBC65347337D89B68F5C99A09D05BE02DD1F8C5BA20E2F13FB2A27C41D3F85CAD5CF6668E75851EC66EDBF98851FD4E42C44C1D59F5984703B27D5B9F21B8FA0D93279FBBF69E090642909C9EA27F898959541AA6757F5F624104F6E1D3A9532F2A6E51515AEAD1B43B3D7835088A2FAFA7BE7,03,D8E68DA167AB5A85D8C3D55ECB9B0517A1A5B4BB\r\n" +
            "A000000004,FA,20171231,A90FCD55AA2D5D9963E35ED0F440177699832F49C6BAB15CDAE5794BE93F934D4462D5D12762E48C38BA83D8445DEAA74195A301A102B2F114EADA0D180EE5E7A5C73E0C4E11F67A43DDAB5D55683B1474CC0627F44B8D3088A492FFAADAD4F42422D0E7013536C3C49AD3D0FAE96459B0F6B1B6056538A3D6D44640F94467B108867DEC40FAAECD740C00E2B7A8852D,03,5BED4068D96EA16D2D77E03D6036FC7A160EA99C\r\n" +
            "A000000277,02,20221231,E0FFBEE77CEE02ADEE8B4B004D26FB46FAF3CE033E3B874D73D099A966A0657497CEE214E95DF2BF5C9D359A3B10C05CFC9929BEF3070036FD19AE661B173E486CBC9B04E4B2E2D0D8209CAF5C200929FA252A21BD69A9A47488844A1DE5BF8729CE5E5E92117047BDDE9FBE72397FD9FC3BE459D8ED06FD6CADF0AFF39C93CC07B312EE2ACB3D4A15E919F57481CFEF,010001,BAF3652A9F5D0FF45EECECA55B4597B1F53BE283\r\n" +
            "A000000277,03,20221231,E51505CCECDD0799BAFE097200DF40FFC2154836B8D67F1E99D4D415F73C04A9FAD73825D32AE5BA77FCD02597393CE4D8104B6010D5A8F28F2B47BB8298DAFD63C9C0BEF62AF937265614E31AE2AB45B60B968DB9DEE55602C169F6C16D4579BAA24765560300A3056F894BA8FFA566D9CCD79453D804B97DA14F21F9C3528ED8B8A368A9FACF05C46C13A9BA020618425EF1ACF6CB4DD5DCD050273502114B59EE90EBD833F70C2F324741E79A19A1,010001,0FB60A1BCA38095F3CC578D2DEC95F779840A343\r\n" +
            "A000000277,07,20221231,B2CE89726B6B2D1690A0F8CA75CD0B6B1ACDFBE66D53BA00C500BE612FB421423684FF1868554A7722258012E588ED1CD206C67BB2F7598F3CE67F23A888B8ED7421C49A2EBA224DFBD866F62E59338E9F626D0DFD4C9ACC626E42EC0375EE424C93E5DB5773FC98E4AC9FCDEBD0521B15295C797DCABB4679C055AC374A81B245ABF1092A3D46E1CCE10A84F9FC2FC6ED91025121589C9AA68B56B7FBF0D86B4C8E3C9C08406DBB4609BBFC5308F325A8273CB6D36F3E0AF772507BF8A2A9F5A749B5AF98CCEAB2826C2D9C2AB9103B1BAB0DE92099C8072477EC564062AC38184C60DAD298EF352D92DFA041DDE3DB260CE5302B47A7E9,010001,44F2C13373A5068B63C9334E914DDE6AB70CE0F1\r\n" +
            "A000000277,40,20221231,F802C308544873AD2225A81943732A4B7CFFA4E3157D17CD5A7723F858F0B11E636D2930FA933778F27C7C49127E0CCA317021CFE8E0F773785EB3FF07587E98CE8ED4FE9E1CA1859F41A9CF2572D8A093C5465F5A29612A45B1700F4DA13814C3D4DF075EAADE8DB4BE4D7B3AE0256F7A0C12E34BD416CAC4F9250C38B7E13B,010001,2015497BE4B86F104BBF337691825EED64E101CA\r\n" +
            "A000000277,09,20221231,F802C308544873AD2225A81943732A4B7CFFA4E3157D17CD5A7723F858F0B11E636D2930FA933778F27C7C49127E0CCA317021CFE8E0F773785EB3FF07587E98CE8ED4FE9E1CA1859F41A9CF2572D8A093C5465F5A29612A45B1700F4DA13814C3D4DF075EAADE8DB4BE4D7B3AE0256F7A0C12E34BD416CAC4F9250C38B7E13B,010001,A2974D6B8F302A923740E2BC6217075202037B8B\r\n" +
            "A000000025,0E,20171231,AA94A8C6DAD24F9BA56A27C09B01020819568B81A026BE9FD0A3416CA9A71166ED5084ED91CED47DD457DB7E6CBCD53E560BC5DF48ABC380993B6D549F5196CFA77DFB20A0296188E969A2772E8C4141665F8BB2516BA2C7B5FC91F8DA04E8D512EB0F6411516FB86FC021CE7E969DA94D33937909A53A57F907C40C22009DA7532CB3BE509AE173B39AD6A01BA5BB85,03,A7266ABAE64B42A3668851191D49856E17F8FBCD\r\n" +
            "A000000025,0F,20221231,C8D5AC27A5E1FB89978C7C6479AF993AB3800EB243996FBB2AE26B67B23AC482C4B746005A51AFA7D2D83E894F591A2357B30F85B85627FF15DA12290F70F05766552BA11AD34B7109FA49DE29DCB0109670875A17EA95549E92347B948AA1F045756DE56B707E3863E59A6CBE99C1272EF65FB66CBB4CFF070F36029DD76218B21242645B51CA752AF37E70BE1A84FF31079DC0048E928883EC4FADD497A719385C2BBBEBC5A66AA5E5655D18034EC5,03,A73472B3AB557493A9BC2179CC8014053B12BAB4\r\n" +
            "A000000025,10,20221231,CF98DFEDB3D3727965EE7797723355E0751C81D2D3DF4D18EBAB9FB9D49F38C8C4A826B99DC9DEA3F01043D4BF22AC3550E2962A59639B1332156422F788B9C16D40135EFD1BA94147750575E636B6EBC618734C91C1D1BF3EDC2A46A43901668E0FFC136774080E888044F6A1E65DC9AAA8928DACBEB0DB55EA3514686C6A732CEF55EE27CF877F110652694A0E3484C855D882AE191674E25C296205BBB599455176FDD7BBC549F27BA5FE35336F7E29E68D783973199436633C67EE5A680F05160ED12D1665EC83D1997F10FD05BBDBF9433E8F797AEE3E9F02A34228ACE927ABE62B8B9281AD08D3DF5C7379685045D7BA5FCDE58637,03,C729CF2FD262394ABC4CC173506502446AA9B9FD\r\n" +
            "A000000065,0F,20170630,9EFBADDE4071D4EF98C969EB32AF854864602E515D6501FDE576B310964A4F7C2CE842ABEFAFC5DC9E26A619BCF2614FE07375B9249BEFA09CFEE70232E75FFD647571280C76FFCA87511AD255B98A6B577591AF01D003BD6BF7E1FCE4DFD20D0D0297ED5ECA25DE261F37EFE9E175FB5F12D2503D8CFB060A63138511FE0E125CF3A643AFD7D66DCF9682BD246DDEA1,03,2A1B82DE00F5F0C401760ADF528228D3EDE0F403\r\n" +
            "A000000065,11,20220630,A2583AA40746E3A63C22478F576D1EFC5FB046135A6FC739E82B55035F71B09BEB566EDB9968DD649B94B6DEDC033899884E908C27BE1CD291E5436F762553297763DAA3B890D778C0F01E3344CECDFB3BA70D7E055B8C760D0179A403D6B55F2B3B083912B183ADB7927441BED3395A199EEFE0DEBD1F5FC3264033DA856F4A8B93916885BD42F9C1F456AAB8CFA83AC574833EB5E87BB9D4C006A4B5346BD9E17E139AB6552D9C58BC041195336485,03,D9FD62C9DD4E6DE7741E9A17FB1FF2C5DB948BCB\r\n" +
            "A000000065,13,20220630,A3270868367E6E29349FC2743EE545AC53BD3029782488997650108524FD051E3B6EACA6A9A6C1441D28889A5F46413C8F62F3645AAEB30A1521EEF41FD4F3445BFA1AB29F9AC1A74D9A16B93293296CB09162B149BAC22F88AD8F322D684D6B49A12413FC1B6AC70EDEDB18EC1585519A89B50B3D03E14063C2CA58B7C2BA7FB22799A33BCDE6AFCBEB4A7D64911D08D18C47F9BD14A9FAD8805A15DE5A38945A97919B7AB88EFA11A88C0CD92C6EE7DC352AB0746ABF13585913C8A4E04464B77909C6BD94341A8976C4769EA6C0D30A60F4EE8FA19E767B170DF4FA80312DBA61DB645D5D1560873E2674E1F620083F30180BD96CA589,03,54CFAE617150DFA09D3F901C9123524523EBEDF3\r\n";

        #region Custom Prompts and Signatures

        /// <summary>
        /// Secure prompts pairing each prompt text with its PromptMac id; the two PIN prompts use
        /// 255 rather than an id from that table.
        /// </summary>
        private static readonly CpxSecurePrompt TipAmountPromptEnglish = new CpxSecurePrompt(TipAmountEnglish, PromptMacTipAmountEnglish);
        private static readonly CpxSecurePrompt TipAmountPromptFrench = new CpxSecurePrompt(TipAmountFrench, PromptMacTipAmountFrench);
        private static readonly CpxSecurePrompt CashbackAmountPromptEnglish = new CpxSecurePrompt(CashbackAmountEnglish, PromptMacCashbackEnglish);
        private static readonly CpxSecurePrompt CashbackAmountPromptFrench = new CpxSecurePrompt(CashbackAmountFrench, PromptMacCashbackFrench);
        private static readonly CpxSecurePrompt EnterPinPromptEnglish = new CpxSecurePrompt(EnterPinStringEnglish, 255);
        private static readonly CpxSecurePrompt EnterPinPromptFrench = new CpxSecurePrompt(EnterPinStringFrench, 255);

        #endregion

        /// <summary>
        /// Starts false; an EMV session counts as open only after later code sets it.
        /// </summary>
        private bool _emvSessionOpen = false;

        private TerminalStateData _termData = new TerminalStateData();

        /// <summary>
        /// Created signalled, so a wait on it returns at once until ResetTransState resets it at
        /// the start of a transaction.
        /// </summary>
        private ManualResetEvent _cancelPayment = new ManualResetEvent(true);

        /// <summary>
        /// Created unsignalled, so waiters block until it is set.
        /// </summary>
        private ManualResetEvent _scMessageReceived = new ManualResetEvent(false);

        /// <summary>
        /// Lock object and closed signal for EMV synchronous message handling; the signal starts
        /// unsignalled.
        /// </summary>
        private readonly object _emvSyncMessageSyncRoot = new object();
        private readonly ManualResetEvent _emvClosedSignal = new ManualResetEvent(false);

        private CpxEmvAsyncMessage goOnlineMessage;

        /// <summary>
        /// Runs once per application domain, before the first instance or static member is used,
        /// and registers each setting name.
        /// </summary>
        static CpxMsrDevice()
        {
            setting_TestMacFailures = MsrLibAtomTable.GlobalAtomTable.AddAtom("testMacFailures");
            setting_SendInvalidMac = MsrLibAtomTable.GlobalAtomTable.AddAtom("sendInvalidMac");
            setting_SendInvalidPin = MsrLibAtomTable.GlobalAtomTable.AddAtom("sendInvalidPin");
            setting_ForceMacKeyDesync = MsrLibAtomTable.GlobalAtomTable.AddAtom("forceMacKeyDesync");
            setting_ForcePinKeyDesync = MsrLibAtomTable.GlobalAtomTable.AddAtom("forcePinKeyDesync");
            setting_cpx_trace_init_sequence = MsrLibAtomTable.GlobalAtomTable.AddAtom("cpx.traceInitSequence");
        }

        /// <summary>
        /// Order matters: dev has to exist before the device path is read from its stream and
        /// before the threads are named, and the engine needs the shutdown signal and mutex already
        /// created. Subscribing to DeviceRemoved lets the comm manager report removal through
        /// OnDeviceRemoved.
        /// </summary>
        public CpxMsrDevice(TeliumStreamBase igstream, MsrDeviceCreateParams cp)
            : base(cp)
        {
            _devicePath = igstream.DevicePath;
            dev = new CpxEmvCommManager("MsrLib", logShim, igstream);
            dev.DeviceRemoved += dev_DeviceRemoved;
            _shutdownSignal = new ManualResetEvent(false);
            _idleEnabled = new ManualResetEvent(false);
            _idleDisabled = new ManualResetEvent(false);
            _deviceLock = new Mutex(false);
            _engine = new CpxEngine(this, _shutdownSignal, _deviceLock);

            // The thread names use this path, which comes from the comm manager's own stream.
            string path = dev.UnderlyingStream.DevicePath;

            // The chained assignment stores each new thread in its field and in the local used to
            // configure it.
            Thread thread = input_thread = new Thread(PumpDeviceInput);
            thread.Name = "CpxMsrDevice input pump " + path;
            thread.IsBackground = true;

            thread = idle_thread = new Thread(CpxIdleThread);
            thread.Name = "CpxMsrDevice idle thread " + path;
            thread.IsBackground = true;

            thread = script_thread = new Thread(_engine.EngineThreadProc);
            thread.Name = "CpxMsrDevice engine thread " + path;
            thread.IsBackground = true;
        }

        /// <summary>
        /// Only one user input operation may be current; a second call while one is open throws
        /// MsrDeviceBusyException.
        /// </summary>
        public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
        {
            if (CurrentOperation != null) {
                throw new MsrDeviceBusyException();
            }

            var cio = new CpxUserInputOperation(this, options);
            // Anyone who calls OpenUserInputOperation expects an exception
            // if there was a serial I/O error, so let's make sure that
            // Initialize() doesn't swallow such exceptions.
            cio.Initialize();
            // Set as current only after Initialize succeeds, so an Initialize that throws leaves
            // no half-built operation registered and a later call is not refused as busy.
            SetCurrentOperation(cio);
            return cio;
        }

        /// <summary>
        /// Shorthand for the base class LogTarget, read fresh on each use.
        /// </summary>
        private IMsrLogger log
        {
            get { return LogTarget; }
        }

        /// <summary>
        /// Resolved through _hostSupport on every access rather than cached.
        /// </summary>
        private MacCalculator _macCalculator
        {
            get { return _hostSupport.MacCalculator; }
        }

        /// <summary>
        /// Clears all transaction fields and then resets _cancelPayment to unsignalled, so a new
        /// payment does not start out already cancelled.
        /// </summary>
        private void ResetTransState()
        {
            ClearTransState();
            _cancelPayment.Reset();
        }

        /// <summary>
        /// Dereferences _configuration to restore the merchant language, so _configuration has to
        /// be set before this runs.
        /// </summary>
        private void ClearTransState()
        {
            // SRED data is disposed before its reference is dropped, so its resources are released
            // here and not left for the collector.
            if (_sredData != null) {
                _sredData.Dispose();
                _sredData = null;
            }
            _authResponseData = null;
            _stripReadAttempted = false;
            _removeCardReason = RemoveCardReason.Unspecified;
            _msrFallbackMode = FallbackMode.NoFallback;
            _langSelected = false;
            _interacMode = false;
            _aidProperties = null;
            _inReadState = false;
            _chipMode = false;
            _didClessStart = false;
            _didEmvStart = false;
            _readAttempts = 0;
            // The chained assignment sets all four amounts to 0 in one statement.
            _origAmountDue = _origPaymentAmount = _finalPaymentAmount = _approvedAmount = 0;
            _cashbackAmount = _tipAmount = null;
            _paymentMode = PaymentMode.Purchase;
            _language = _configuration.B2ConfigObject.Terminal.MerchantLanguage;
            _cardSwipeData = null;
            _swipeFallbackFields = null;
            _accountType = AccountType.Unspecified;
            _authorizing = false;
            _failureDuringAuthorization = null;
            _emvGoOnlineData = null;
            // Payment state is cleared first and then detached, so whatever still holds it sees
            // empty contents.
            if (_paymentState != null) {
                _paymentState.Clear();
                _paymentState = null;
            }
        }

        /// <summary>
        /// Returns true only when the terminal option EnableDebitCashback is on and the card-type
        /// flags include PromptForCashback. For example, with the option on and flags holding only
        /// PromptForTip, the mask test gives 0 and the result is false.
        /// </summary>
        private bool IsCashbackAllowed()
        {
            // Cashback is permitted only if all of the following conditions are met:
            // 1. The terminal config must permit it (through the Prompt For Cashback option)
            // 2. The host must permit it (via the card type mapping table)
            // 3. It must be a debit transaction
            if (!_configuration.B2ConfigObject.Terminal.EnableDebitCashback)
                return false;
            // Only reached when the option is on; _paymentState must not be null here.
            var flags = _paymentState.CardTypeFlags;
            return ((flags & CardTypeFlags.PromptForCashback) != 0);
        }

        /// <summary>
        /// Same pattern as IsCashbackAllowed, using EnableDebitTip and the PromptForTip flag.
        /// </summary>
        private bool IsTipAllowed()
        {
            // The tip support is somewhat similar to the cashback feature.
            // Tip is permitted only if all of the following conditions are met:
            // 1. The terminal config must permit it (through the Prompt For Tip option)
            // 2. The host must permit it (via the card type mapping table)
            // 3. It must be a debit transaction
            if (!_configuration.B2ConfigObject.Terminal.EnableDebitTip)
                return false;
            // Only reached when the tip option is on; _paymentState must not be null here.
            var flags = _paymentState.CardTypeFlags;
            return ((flags & CardTypeFlags.PromptForTip) != 0);
        }

        private bool ShouldPromptForAccountType()
        {
            return _interacMode;
        }

        public CpxEmvCommManager CommManager
        {
            get { return dev; }
        }

        /// <summary>
        /// Passing null as the new script is how the engine is told to stop its current script;
        /// RunBackgroundScript(name, null) has the same effect.
        /// </summary>
        private void StopEngineScript()
        {
            _engine.RunNewScript(null);
        }

        /// <summary>
        /// The engine script is stopped before the wait because the engine shares this mutex and a
        /// running script may be holding it. WaitOne without a timeout blocks until the mutex is
        /// free.
        /// </summary>
        private void GrabDevice(DeviceOwner newOwner)
        {
            StopEngineScript();
            if (!_deviceLock.WaitOne()) {
                throw new Exception("Mutex.WaitOne returned false!");
            }
            _lastOwner = newOwner;
        }

        /// <summary>
        /// ReleaseMutex throws if the calling thread does not own the mutex, so each call must pair
        /// with a GrabDevice on the same thread.
        /// </summary>
        private void ReleaseDevice()
        {
            _deviceLock.ReleaseMutex();
        }

        /// <summary>
        /// Wraps the commands in a CpxEngineScript that uses ReadCardStateMessageHandler for
        /// messages that arrive while the script runs; a null command array stops the current
        /// script instead.
        /// </summary>
        private void RunBackgroundScript(string scriptName, CpxScriptCommand[] script)
        {
            CpxEngineScript engineScript;
            if (script == null) {
                engineScript = null;
            } else {
                engineScript = new CpxEngineScript(scriptName, ReadCardStateMessageHandler, script);
            }
            RunEngineScript(engineScript);
        }

        private void RunEngineScript(CpxEngineScript newScript)
        {
            _engine.RunNewScript(newScript);
        }

        /// <summary>
        /// Marks the device busy, then flips the idle events so that anything waiting on
        /// _idleDisabled sees the change.
        /// </summary>
        private void StopIdleScript()
        {
            SetStateBusy();
            _idleEnabled.Reset();
            _idleDisabled.Set();
        }

        /// <summary>
        /// Leaves the read state and stops any engine script before enabling idle, so a running
        /// script and the idle state do not overlap; the device is marked idle last.
        /// </summary>
        private void RunIdleScript()
        {
            _inReadState = false;
            StopEngineScript();
            _idleDisabled.Reset();
            _idleEnabled.Set();
            SetStateIdle();
        }

        /// <summary>
        /// Turns the comm manager's DeviceRemoved event into the base OnDeviceRemoved.
        /// </summary>
        private void dev_DeviceRemoved(object sender, EventArgs e)
        {
            OnDeviceRemoved();
        }

        /// <summary>
        /// Runs on the input thread; PumpInput blocks while the device is connected. Whether it
        /// returns or throws, OnDeviceRemoved is called once afterward.
        /// </summary>
        private void PumpDeviceInput()
        {
            try {
                dev.PumpInput();
                log.LogMessage(MsrLogLevel.Information, "CPX PumpInput() returned; this should mean that the device has been disconnected [{0}]", new object[] { DevicePath });
            } catch (Exception ex) {
                log.LogMessage(MsrLogLevel.Error, "CPX PumpInput() error: {0}", new object[] { ex });
            }
            OnDeviceRemoved();
        }

        /// <summary>
        /// The filter is read into a local once, so a concurrent change of _msgfilter to null
        /// between the test and the call cannot cause a null invocation. A message the filter marks
        /// Handled goes no further; otherwise its prefix picks a handler.
        /// </summary>
        private void MessageReceivedHandler(CpxCommManager sender, byte[] message)
        {
            var info = new MessageInfo(message);
            var filter = _msgfilter;
            if (filter != null) {
                filter(info);
                if (info.Handled) {
                    return;
                }
            }
            WaitCallback handler = GetDeviceMessageHandler(info.Message);
            if (handler != null) {
                ExecuteMessageHandler(handler, info.Message);
            }
        }

        /// <summary>
        /// Handlers run on the thread pool so the input thread keeps reading; queued handlers can
        /// run concurrently and in any order.
        /// </summary>
        private void ExecuteMessageHandler(WaitCallback cb, object arg)
        {
            ThreadPool.QueueUserWorkItem(new MessageHandlerExecutor(this, cb, arg).ExecuteCallback, null);
        }

        /// <summary>
        /// Maps a reply prefix to its handler, or null for unknown messages. "6I.abc" maps to
        /// Handle6IReply; a two-byte "6I" passes the length check but fails StartsWith against the
        /// three-character prefix, so it gets null.
        /// </summary>
        private WaitCallback GetDeviceMessageHandler(byte[] message)
        {
            if (message.Length < 2) {
                return null;
            }
            if (StartsWith(message, "6I.")) {
                return Handle6IReply;
            }
            if (StartsWith(message, "6K.")) {
                return Handle6KReply;
            }
            if (StartsWith(message, "F0.")) {
                return HandleF0Reply;
            }
            if (StartsWith(message, "58.")) {
                return Handle58Reply;
            }
            return null;
        }

        /// <summary>
        /// Encodes with the driver's Encoding, logs the text at Debug2 and returns the result of
        /// WriteMessage.
        /// </summary>
        private bool SendMessage(string message)
        {
            log.LogMessage(MsrLogLevel.Debug2, "Sending: '{0}'", new object[] { message });
            byte[] data = Encoding.GetBytes(message);
            return dev.WriteMessage(data, 0, data.Length);
        }

        /// <summary>
        /// Logs a printable rendering of the raw bytes, since they may contain control characters
        /// such as the separators above.
        /// </summary>
        private bool SendMessage(byte[] message)
        {
            log.LogMessage(MsrLogLevel.Debug2, "Sending: {{{0}}}", new object[] { RbaUtil.PrintableString.CreatePrintableString(message, 0, message.Length, true) });
            return dev.WriteMessage(message, 0, message.Length);
        }

        /// <summary>
        /// The predicate is called for received messages; returning true accepts the message and
        /// ends the wait. The bool result comes from SendMessageWaitReplyHandler.SendAndWait.
        /// </summary>
        private bool SendMessageWaitReplyBase(string message, int timeoutMs, Predicate<byte[]> msghandler)
        {
            var handler = new SendMessageWaitReplyHandler(this, message, timeoutMs, msghandler);
            return handler.SendAndWait();
        }

        private bool SendMessageWaitReplyBase(byte[] message, int timeoutMs, Predicate<byte[]> msghandler)
        {
            var handler = new SendMessageWaitReplyHandler(this, message, timeoutMs, msghandler);
            return handler.SendAndWait();
        }

        /// <summary>
        /// Returns the first message the test accepts, or null when the wait ends without one; the
        /// bool from the base call is not used, so null is the only failure signal.
        /// </summary>
        private byte[] SendMessageWaitReply(string message, int timeoutMs, Predicate<byte[]> testFunction)
        {
            byte[] reply = null;
            SendMessageWaitReplyBase(message, timeoutMs, received => {
                if (testFunction(received)) {
                    reply = received;
                    return true;
                }
                return false;
            });
            return reply;
        }

        /// <summary>
        /// Byte-array twin of the string overload, with the same null-on-no-match result.
        /// </summary>
        private byte[] SendMessageWaitReply(byte[] message, int timeoutMs, Predicate<byte[]> testFunction)
        {
            byte[] reply = null;
            SendMessageWaitReplyBase(message, timeoutMs, received => {
                if (testFunction(received)) {
                    reply = received;
                    return true;
                }
                return false;
            });
            return reply;
        }

        /// <summary>
        /// The parse function doubles as the acceptance test. tmp holds whatever the most recent
        /// parse call wrote, including calls that rejected a message, so result is meaningful only
        /// when the method returns true.
        /// </summary>
        private bool SendWaitAndParseMessage<T>(string message, int timeoutMs, TryParseFunc<T> parseFunction, out T result)
        {
            T tmp = default(T);
            bool success = SendMessageWaitReplyBase(message, timeoutMs, received => parseFunction(received, out tmp));
            result = tmp;
            return success;
        }

        /// <summary>
        /// Byte-array twin of the string overload, with the same rule that result counts only on a
        /// true return.
        /// </summary>
        private bool SendWaitAndParseMessage<T>(byte[] message, int timeoutMs, TryParseFunc<T> parseFunction, out T result)
        {
            T tmp = default(T);
            bool success = SendMessageWaitReplyBase(message, timeoutMs, received => parseFunction(received, out tmp));
            result = tmp;
            return success;
        }

        /// <summary>
        /// Compares each byte with the numeric value of the matching char. For "F0." the bytes must
        /// be 0x46, 0x30, 0x2E, so only prefixes made of single-byte characters can match.
        /// </summary>
        private static bool StartsWith(byte[] buffer, string prefix)
        {
            if (buffer.Length < prefix.Length) {
                return false;
            }
            for (int i = 0; i < prefix.Length; i++) {
                if (buffer[i] != prefix[i]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Passes the comparison straight through to MsrLibUtil.SrcMatches.
        /// </summary>
        private static bool SrcMatches(string configSrc, string cardSrc)
        {
            return MsrLibUtil.SrcMatches(configSrc, cardSrc);
        }
    }
}
