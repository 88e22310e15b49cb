/*
 * Byte codes naming EMV service requests, numbered 0 to 30, with EMV_SERVICE_NONE placed at 255.
 */
namespace ObviRia
{
    internal enum VegaEmvService : byte
    {
        /// <summary>
        /// EMV_SERVICE_NONE is 255, not 0, so default(VegaEmvService) is EMV_INIT; assign NONE
        /// explicitly when no service is meant.
        /// </summary>
        EMV_SERVICE_NONE = 255,
        EMV_INIT = 0,
        EMV_INQUIRE_EMV = 1,
        EMV_START = 2,
        EMV_SELECT_APPLICATION = 3,
        EMV_SELECT_ACCOUNT = 4,
        EMV_SELECT_LANGUAGE = 5,
        EMV_GET_AMOUNT = 6,
        EMV_CONFIRM = 7,
        EMV_GET_ONLINE_PIN = 8,
        EMV_RELEASE_SSA = 9,
        EMV_GET_PREVIOUS_AMOUNT = 10,
        EMV_PROMPT_FORCE_ONLINE = 11,
        EMV_CHECK_HOT_LIST = 12,
        EMV_PROMPT_PIN_BYPASS = 13,
        EMV_GO_ONLINE = 14,
        EMV_AS_REQUESTED = 15,
        EMV_GET_TLV = 16,
        EMV_STOP_TRANSACTION = 17,
        EMV_CALL_BACK = 18,
        EMV_GET_VERSIONS = 19,
        EMV_PASS_ICC_CVM_LIST = 20,
        EMV_UPDATE_DATA_ITEM = 21,
        EMV_GET_SW = 22,
        EMV_DO_PROPRIETARY_CVM = 23,
        EMV_PREPARE_CONTACTLESS = 24,
        EMV_START_CONTACTLESS = 25,
        EMV_GET_EXT_READER_FIRMWARE_VERSION = 26,
        EMV_GET_INITDATA_SHA1 = 27,
        EMV_GET_OFFLINE_PIN = 28,
        EMV_CLESS_PROCESS_SCRIPTS = 29,
        EMV_INIT_PAYWAVE_DRL = 30
    }
}
