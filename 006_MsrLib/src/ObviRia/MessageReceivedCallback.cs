/*
 * Callback type that receives each incoming message as a raw byte array.
 */
namespace ObviRia
{
    internal delegate void MessageReceivedCallback(byte[] message);
}
