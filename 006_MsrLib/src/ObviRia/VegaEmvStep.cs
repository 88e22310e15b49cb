/*
 * Stages of an EMV transaction, numbered 0 to 8 from language selection through transaction
 * completion.
 */
namespace ObviRia
{
    internal enum VegaEmvStep : byte
    {
        EMV_LANGUAGE_SELECTION = 0,
        EMV_APP_SELECTION = 1,
        EMV_INIT_CONTEXT = 2,
        EMV_TRANSACTION_PREPARATION = 3,
        EMV_DATA_AUTHENTICATION = 4,
        EMV_CARDHOLDER_VERIFICATION = 5,
        EMV_TRANSACTION_VALIDATION = 6,
        EMV_ACTION_ANALYSIS = 7,
        EMV_TRANSACTION_COMPLETION = 8
    }
}
