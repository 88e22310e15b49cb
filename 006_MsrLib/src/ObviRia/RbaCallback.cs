/*
 * Generic callback restricted to RbaGenericMessage subtypes; it returns a bool to whoever invokes
 * it.
 */
namespace ObviRia
{
    internal delegate bool RbaCallback<T>(T data) where T : RbaGenericMessage;
}
