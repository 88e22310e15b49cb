/*
 * One-byte EMV reason codes in two blocks: 0 to 21 hold OK, approval and flow outcomes, and 156 to
 * 189 hold error and failure conditions. EMV_UNDEF sits at 255. Because the type is a byte enum,
 * any byte converts to it, including values between the two blocks that have no name.
 */
namespace ObviRia
{
    internal enum VegaEmvReason : byte
    {
        /// <summary>
        /// EMV_USER_CANCELLED takes 0, which is the enum's default value, so a field that was never
        /// set reads as user-cancelled.
        /// </summary>
        EMV_USER_CANCELLED = 0,
        EMV_OK = 1,
        EMV_APPROVED = 2,
        EMV_DECLINED = 3,
        EMV_END_OF_EMV_DIALOG = 4,
        EMV_DIFFERENT_RID = 5,
        EMV_RESELECTION = 6,
        EMV_END_OF_DIAGNOSTICS_FLOW = 7,
        EMV_FROM_FILE = 8,
        EMV_OK_NO_MAC_KEY = 9,
        EMV_ACK = 10,
        EMV_OK_ACTION = 11,
        EMV_OFFLINE_PIN_OK = 12,
        EMV_CV_BYPASSED = 13,
        EMV_CONTACTLESS_PERMITTED = 14,
        EMV_CONTACTLESS_NOT_PERMITTED = 15,
        EMV_REVERT = 16,
        EMV_CONTACT_OK_CONTACTLESS_FAIL = 17,
        EMV_NO_MAC_KEY_CONTACT_OK_CONTACTLESS_FAIL = 18,
        EMV_MOBILE_PHONE_TAPPED = 19,
        EMV_REPRESENT_CLESS_CARD = 20,
        EMV_ISP_OK = 21,

        /// <summary>
        /// The second block starts at 156. Bytes 22 through 155 have no member, and casting one
        /// yields an unnamed enum value rather than an exception, so check such values with
        /// Enum.IsDefined when that matters.
        /// </summary>
        EMV_CHIP_DATA_INACCESSIBLE = 156,
        EMV_NO_AID_MATCH = 157,
        EMV_PIN_TRY_EXCEEDED = 158,
        EMV_CARD_REMOVED = 159,
        EMV_TIME_OUT = 160,
        EMV_FAIL = 161,
        EMV_HOST_NOT_AVAILABLE = 162,
        EMV_CARD_OR_APP_BLOCKED = 163,
        EMV_NOT_INITIALIZED = 164,
        EMV_KEYBOARD_INPUT_TOO_SHORT = 165,
        EMV_INVALID_PIN = 166,
        EMV_LAST_PIN_TRY = 167,
        EMV_KEYBOARD_INPUT_EMPTY = 168,
        EMV_CARD_PROCESS_ERROR = 169,
        EMV_FATAL_ERROR = 170,
        EMV_SERVICE_NOT_SUPPORTED = 171,
        EMV_INVALID_KEY = 172,
        EMV_AID_BLOCKED = 173,
        EMV_MAC_FAIL = 174,
        EMV_NO_SSA_HANDLE = 175,
        EMV_NAK = 176,
        EMV_AUTH_INVALID_DATA = 177,
        EMV_AUTH_TAG_NOT_SUPPORTED = 178,
        EMV_MANDATORY_TAG_MISSING = 179,
        EMV_INVALID_PARAMETER = 180,
        EMV_CONTACTLESS_MULTIPLE_CARDS_NOT_ALLOWED = 181,
        EMV_COMM_ERROR_WITH_EXTERNAL_READER = 182,
        EMV_INVALID_AMOUNT = 183,
        EMV_CARD_EXPIRED = 184,
        EMV_CARD_NOT_SUPPORTED = 185,
        EMV_NO_CARD_RESPONSE = 186,
        EMV_DATA_AUTHENTICATION_FAIL = 187,
        EMV_E2EE_ERROR = 188,
        EMV_ISP_FAIL = 189,

        /// <summary>
        /// 255 is the largest value the byte backing type can hold.
        /// </summary>
        EMV_UNDEF = 255
    }
}
