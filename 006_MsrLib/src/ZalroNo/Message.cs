using System.Text;
using System.Resources;
using System.Reflection;
using ZalroNo;

namespace ZalroNo
{
    #region Message

        /// <summary>
        /// This module is intended to be NOT visible to the engine users.
        /// It encapsulate the embedded resources for each language so that to the engine
        /// uses, one language is just as easy to use as the other.
        /// </summary>
    internal static class Message
    {
        
        #region operator message ID and resources
        /// <summary>
        /// the engine has embedded resource "MessageOperator_EN" to provide localized operator messages.
        /// The message ID is defined in the following enumeration
        /// </summary>
        public enum OperatorMessageID
        {
            /// <summary>
            /// NONE is -1 so that the first real message gets the value 0. Its name "NONE" would
            /// still be looked up if passed to GetOperatorText, so callers are expected to test for
            /// it before asking for text.
            /// </summary>
            NONE = -1,   // NONE ID indicate that the message it is associated with should not be displayed
            /// <summary>
            /// Members after NONE are numbered from 0 in listing order. Inserting one mid-list
            /// shifts the numeric value of every later member, while the text lookup is unaffected
            /// because it uses the names.
            /// </summary>
            ACCOUNT_TYPE_INVALID,
            ADDITIONAL_REQUEST_DATA_INVALID,
            ADJUSTMENT_ERROR,
            ADMIN_TRAN_TYPE_NOT_SUPPORTED,
            APPROVED,
            CALLBACK_DELEGATE_ERROR,
            CALLBACK_HANDLER_NOT_DEFINED,
            CAPK_LIST_EMPTY,
            CARD_CHECK_ERROR,
            CARD_DOESNT_MATCH_ORIGINAL_TRANSACTION,
            CARD_ENTRY,
            CARD_ENTRY_ERROR,
            CARD_ENTRY_METHOD_DOESNT_MATCH_ORIGINAL_TRANSACTION,
            CARD_ENTRY_METHOD_INVALID,
            CARD_NOT_SUPPORTED,
            COULD_NOT_OPEN_COMM_PORT,
            CHIP_REVERSAL_CLASS_NOT_SUPPORTED,
            CHIP_REVERSAL_ERROR,
            CHIP_REVERSAL_HOST_REVERSAL_PENDING,
            CHIP_REVERSAL_NO_RESPONSE_MSG,
            CHIP_REVERSAL_NO_HOST_APPROVAL,
            CHIP_REVERSAL_TYPE_INVALID,
            CREATE_OBJECT_ERROR,
            CREDIT_TRAN_TYPE_NOT_SUPPORTED,
            CURRENCY_CODE_INVALID,
            DEBIT_TRAN_TYPE_NOT_SUPPORTED,
            DOWNLOAD_FILE_ERROR,
            DRIVER_FILE_ERROR,
            DRIVER_FILE_NOT_WRITABLE,
            DRIVER_SETTINGS_FILE_ERROR,
            DRIVER_SETTINGS_FILE_NOT_WRITABLE,
            DRIVER_SETTINGS_FILE_WRITE_ERROR,
            DRIVER_SETTINGS_FOLDER_ERROR,
            DRIVER_SETTINGS_OBJECT_ERROR,
            EMPTY_HOST_MESSAGE,
            EMV_CONFIGURATION_ERROR,
            EMV_REQUEST_DATA_INVALID,
            EMV_TRANSACTION_ONLY,
            EXPIRY_DATE_MISMATCH,
            EVENTLOG_DELEGATE_ERROR,
            EVENTLOG_FILE_ERROR,
            EVENTLOG_FILE_NOT_WRITABLE,
            EVENTLOG_FOLDER_ERROR,
            EVENTLOG_WRITE_ERROR,
            FIDX_NOT_SUPPLIED,
            FORM_FILE_ERROR,
            FORM_NOT_CONFIGURED,
            FUNCTION_NOT_SUPPORTED,
            GENERATE_HOST_APPROVAL_TXNTYPE_INVALID,
            GET_OFFLINE_APPROVAL_ERROR,
            HOST_ADDRESS_INVALID,
            HOST_DRIVER_FILE_ERROR,
            HOST_DRIVER_FILE_INFO_INVALID,
            HOST_KEY_ERROR,
            HOST_KEY_EXCHANGE,
            HOST_NOT_CONNECTED,
            HOST_OBJECT_NOT_DEFINED,
            HOST_PARAMETER_DOWNLOAD,
            HOST_PORT_INVALID,
            HOST_PROCESSING,
            HOST_SETTLEMENT,
            HOST_TIMEOUT,
            INITIALIZING_READER,
            INITIALIZING_PINPAD,
            INVALID_CRYPTOGRAM_TYPE,
            INVALID_HOST_RESPONSE_DATA,
            INVALID_TRANSACTION_TYPE,
            KEY_MANAGEMENT_MODE_DOES_NOT_SUPPORT_THIS_FUNCTION,
            KEY_MANAGEMENT_MODE_NOT_SUPPORTED_BY_HOST,
            LOAD_BINTABLE_FILE_ERROR,
            LOAD_CAKEY_FILE_ERROR,
            LOAD_CONFIG_FILE_ERROR,
            MISSING_BASE24_FID_HANDLER,
            MISSING_DRIVER_OBJECT_CLASS,
            MISSING_HOST_ENGINE_HANDLER,
            MISSING_ISO8583_HANDLER,
            MISSING_MERCHANTID_TERMINALID,
            MISSING_OR_INVALID_DATA_ELEMENT,
            MISSING_ORIGINAL_TXN_BATCH_RECORD,
            MISSING_TXN_BATCH_RECORD,
            NO_COMM_PORT_SELECTED,
            NO_EMV_RIDS_DEFINED,
            NO_HOST_SELECTED,
            NO_PINPAD_SELECTED,
            NO_READER_SELECTED,
            NOT_COMPLETED,
            NOT_APPROVED,
            OPEN_SOCKET_FAILED,
            OPERATION_NOT_SUPPORTED,
            OPERATION_NOT_VALID_BRANCH_TERMINAL,
            OPERATION_NOT_VALID_NON_BRANCH_TERMINAL,
            PAN_MISMATCH,
            PIN_BLOCK_INVALID,
            PINPAD_DRIVER_FILE_ERROR,
            PINPAD_OBJECT_NOT_DEFINED,
            POINT_OF_SERVICE_DATA_INVALID,
            POS_DISPLAY_DELEGATE_ERROR,
            POS_PROCESSING,
            PROMPT_FILE_NOT_CONFIGURED,
            PTXENGINE_ERROR,
            RECEIPT_DELEGATE_ERROR,
            RECEIPT_FILE_ERROR,
            RECEIPT_FOLDER_ERROR,
            RECEIVE_BUFFER_OVERRUN,
            REVERSAL_TYPE_INVALID,
            REQUEST_MAC_FAILURE,
            SAVE_CONFIG_FILE_ERROR,
            SIMULATION_NOT_SUPPORTED,
            SSL_AUTHENTICATION_FAILED,
            SSL_NOT_SUPPORTED,
            SSL_REQUIRED,
            SSL_SERVER_NAME_INVALID,
            STATE_EXECUTION_ERROR,
            STATS_FILE_ERROR,
            TAGSOBJECT_DELEGATE_ERROR,
            TRACE_DELEGATE_ERROR,
            TRACE_FILE_ERROR,
            TRACE_FILE_NOT_WRITABLE,
            TRACE_FILE_WRITE_ERROR,
            TRACE_FOLDER_ERROR,
            TRACK2_INVALID,
            TRAN_CLASS_NOT_SUPPORTED,
            TRAN_TYPE_NOT_SUPPORTED_BY_HOST,
            TRAN_TYPE_NOT_SUPPORTED_BY_HOST_SIMULATOR,
            TRANSACTION_COMPLETION_INVALID,
            TRANSACTION_ERROR,
            TRANSACTION_VOID_PREAUTH_INVALID,
            TRANSACTION_VOID_PURCHASE_INVALID,
            TRANSACTION_VOID_RETURN_INVALID,
            TRANSMIT_FAILED,
            TRANSMIT_MESSAGE_NULL,
            TXN_BATCH_EMPTY,
            TXN_BATCH_ERROR,
            TXN_BATCH_FILE_ERROR,
            TXN_BATCH_FOLDER_ERROR,
            TXN_OBJECT_NOT_DEFINED,
            UNHANDLED_PROCESSING_CODE,
            UNSUPPORTED_CURRENCY_CODE,
            UNSUPPORTED_DEVICE_CONNECTION_TYPE,
            UNSUPPORTED_HOST,
            UNSUPPORTED_PINPAD,
            UNSUPPORTED_READER,
            USB_DEVICE_NOT_ATTACHED,
            VEGA_INIT_FILE_MISSING,
            WAITING_FOR_SIGNATURE,
            /// <summary>
            /// Each member added here needs an entry of exactly the same name in every operator
            /// resource table supplied, including custom ones passed to SetOperatorMessageResource.
            /// </summary>
            ORIGINAL_TRANSACTION_DATETIME_NOT_SET
        }

        //resource to store operator message in different languages
        private static ResourceManager[] _operatorResource =
        {
            new ResourceManager("ZalroNo.MessageOperator_EN", Assembly.GetExecutingAssembly()) //english only for now
        };

        /// <summary>
        /// GetOperatorText takes a message ID and return a text message.
        /// Operator messages are available in English only.
        /// </summary>
        /// <param name="id">message id</param>
        /// <returns>text string for the message</returns>
        public static string GetOperatorText(OperatorMessageID id)
        {
            // The enum member's name is the resource key, so renaming a member without renaming
            // its entry in the resource table breaks the lookup. ResourceManager.GetString returns
            // null for a key it cannot find, and this method passes that null on to the caller.
            string msg = _operatorResource[0].GetString(id.ToString());

            return(msg);
        }

        /// <summary>
        /// Sets the operator message resource.
        /// </summary>
        /// <param name="operatorMessageResource">operator message resource</param>
        public static void SetOperatorMessageResource(ResourceManager operatorMessageResource)
        {
            // This replaces the table every later GetOperatorText call reads. Only slot 0 exists,
            // so the language is not considered. Passing null leaves GetOperatorText to throw a
            // NullReferenceException on its next call.
            _operatorResource[0] = operatorMessageResource;
        }
        #endregion operator message ID and resources

        #region PIN Pad message ID and resources
        /// <summary>
        /// for the extensibility of freeway transaction engine, a message ID (using enum) is used to retrieve the message
        /// based on the message id and language. Because of such design, it important to always use the ID and
        /// avoid text string directly.
        /// The PIN Pad message ID
        /// </summary>
        public enum PINPadMessageID
        {
            /// <summary>
            /// As with the operator IDs, NONE marks text that is not to be shown, and a lookup by
            /// its name returns whatever the table holds for "NONE", usually null.
            /// </summary>
            NONE = -1,   // NONE ID indicate that the message it is associated with should not be displayed
            APP_BLOCKED,
            APPROVED,
            AUTHORIZATION,
            BALANCE,
            CARD_BLOCKED,
            CARD_ERROR,
            CARD_NOT_ACCEPTED,
            CARD_NOT_SUPPORTED,
            CARDHOLDER_BALANCE,
            CASH_ADVANCE,
            CASHBACK,
            CASHBACK_AMOUNT,
            CHEQ,
            CONFIRM_AMOUNT,
            CONFIRM_CURRENT_PIN,
            CONFIRM_NEW_PIN,
            CREDIT,
            DEBIT,
            DECLINED,
            DOWNLOADING_FILE,
            ENTER_CURRENT_PIN,
            ENTER_NEW_PIN,
            ENTER_PIN,
            INITIALIZING,
            INSERT_CARD,
            INSERT_OR,
            INSERT_OR_SWIPE_CARD,
            INSERT_TAP_OR,
            INVALID_PIN,
            LAST_PIN_TRY,
            NEW_PINS_DO_NOT_MATCH_RETRY,
            NOT_APPROVED,
            NOT_AVAILABLE,
            NOT_AVAILABLE_PLEASE_USE_MAG_STRIPE,
            NOT_COMPLETED,
            OK,
            PIN_ERROR_RETRY,
            PLEASE_ENTER_CARD_NUMBER,
            PLEASE_ENTER_CARD_VERIFICATION_CODE,
            PLEASE_ENTER_EXPIRY_DATE,
            PLEASE_SIGN,
            PLEASE_WAIT,
            PURCHASE,
            PURCHASE_VOID,
            RE_ENTER_PIN,
            REMOVE_CARD,
            RETURN,
            RETURN_VOID,
            SAV,
            SELECT_ACCOUNT,
            SELECT_APP,
            SELECT_CARD_TYPE,
            SELECT_LANGUAGE,
            SIGNATURE,
            SWIPE_CARD,
            TIP_AMOUNT,
            TOTAL_AMOUNT,
            USE_CHIP,
            USE_MAG_STRIPE,
            WELCOME,
            YES,
            NO,
            CORR,
            NOT_SUPPORTED,
            /// <summary>
            /// Every member must have an entry of the same name in both the English and French
            /// tables. A name present in only one table yields null for the other language.
            /// </summary>
            CONFIRM_APP
        }
       
        //resource to store PINPad messages in different languages
        private static ResourceManager[] _pinpadResource =
        {
            new ResourceManager("ZalroNo.MessagePINPad_EN", Assembly.GetExecutingAssembly()),
            new ResourceManager("ZalroNo.MessagePINPad_FR", Assembly.GetExecutingAssembly())
        };
        
        /// <summary>
        /// GetPINPadText takes a message ID and return a text message
        /// in the given language.
        /// </summary>
        /// <param name="id">message id</param>
        /// <param name="language">a valid language enum</param>
        /// <returns>text string for the message</returns>
        public static string GetPINPadText(PINPadMessageID id, TxnObject.Language language)
        {
            // The numeric value of the language indexes the table, so TxnObject.Language values
            // must be 0 and 1 in the same order as the entries of _pinpadResource. Any other value
            // throws IndexOutOfRangeException. A missing key gives null, as with the operator
            // text.
            string msg = _pinpadResource[(int)language].GetString(id.ToString());

            return (msg);
        }

        /// <summary>
        /// This overload takes the resource key as a raw string, for callers holding a name rather
        /// than a PINPadMessageID. The key must match the resource entry exactly, because no enum
        /// conversion happens here.
        /// </summary>
        public static string GetPINPadText(string id, TxnObject.Language language)
        {
            // The string goes to the resource table unchanged. A misspelt or differently cased key
            // returns null instead of failing, unless a custom ResourceManager has IgnoreCase set.
            string msg = _pinpadResource[(int)language].GetString(id);

            return (msg);
        }

        /// <summary>
        /// Sets the PIN pad message resource for a language.
        /// </summary>
        /// <param name="language">a valid language enum</param>
        /// <param name="pinpadMessageResource">PIN pad message resource</param>
        public static void SetPINPadMessageResource(TxnObject.Language language, ResourceManager pinpadMessageResource)
        {
            // This overwrites only the slot for this language. The other language keeps its table,
            // so custom and embedded text can be mixed. The array has two slots, so a language
            // value outside 0 and 1 throws here instead of growing the table.
            _pinpadResource[(int)language] = pinpadMessageResource;
        }
        #endregion PIN Pad message ID and resources

        #region Receipt message ID and resources
        /// <summary>
        /// The receipt IDs follow the same rules: each name is a resource key, and both language
        /// tables must hold every name.
        /// </summary>
        public enum ReceiptMessageID
        {
            /// <summary>
            /// NONE keeps its fixed -1 value so that the first receipt label gets 0.
            /// </summary>
            NONE = -1,   // NONE ID indicate that the message it is associated with should not be displayed
            ACI_ISO,
            AMOUNT,
            APPROVED,
            AUTH_ONLY,
            BATCH_NUM,
            CASH_ADVANCE,
            CASHBACK,
            CHIP_ABBREVIATION,
            CUSTOMER_COPY,
            DEBIT_ACCOUNT,
            DECLINED,
            DEFAULT,
            EMV_OFFLINE_DATA,
            EXP,
            FALLBACK_ABBREVIATION,
            MERCHANT_COPY,
            MERCHANT_ID,
            NO_SIGNATURE_REQUIRED,
            NOT_APPROVED,
            NOT_COMPLETED,
            PIN_ENTRY_LEGAL,
            PRE_AUTH,
            PRE_AUTH_COMPLETION,
            PROXIMITY_ABBREVIATION,
            PURCHASE,
            REFERENCE_NUM,
            RESPONSE_CODE,
            RETURN,
            SEQUENCE,
            SIGNATURE_CAPTURED,
            STATISTICS_REPORT,
            SWIPE_ABBREVIATION,
            TERMINAL_ID,
            THANK_YOU,
            TIP,
            TOTAL_CAD,
            TOTAL_MXN,
            TOTAL_USD,
            TRANSACTION_ID,
            TRY_AGAIN,
            TSI_LABEL,
            TVR_LABEL,
            TRACE_NUM,
            UNKNOWN_CARDTYPE,
            VALIDATION_CODE,
            VOID_PURCHASE,
            VOID_RETURN
        }

        //resource to store receipt messages in different languages
        private static ResourceManager[] _receiptResource =
        {
            new ResourceManager("ZalroNo.MessageReceipt_EN", Assembly.GetExecutingAssembly()),
            new ResourceManager("ZalroNo.MessageReceipt_FR", Assembly.GetExecutingAssembly())
        };

        /// <summary>
        /// GetReceiptText takes a message ID and return a text message
        /// in the given language.
        /// </summary>
        /// <param name="id">message id</param>
        /// <param name="language">a valid language enum</param>
        /// <returns>text string for the message</returns>
        public static string GetReceiptText(ReceiptMessageID id, TxnObject.Language language)
        {
            // The lookup and failure rules are the same as for PIN pad text: the language value is
            // the array index, the enum name is the key, and a key absent from the chosen table
            // returns null.
            string msg = _receiptResource[(int)language].GetString(id.ToString());

            return (msg);
        }

        /// <summary>
        /// Sets the receipt message resource for a language.
        /// </summary>
        /// <param name="language">a valid language enum</param>
        /// <param name="receiptMessageResource">receipt message resource</param>
        public static void SetReceiptMessageResource(TxnObject.Language language, ResourceManager receiptMessageResource)
        {
            // This replaces the receipt table for one language for every later GetReceiptText
            // call, since the array is static and shared.
            _receiptResource[(int)language] = receiptMessageResource;
        }
        #endregion Receipt message ID and resources
    }

        #endregion Message
}
