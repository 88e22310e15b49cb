/*
 * Handler signature and event kinds; NoEvent is zero, the default value.
 */
namespace OperaServiceLibrary.NordaRex
{
    public delegate void ISLMessageEventHandler(object sender, ISLMessageEventArgs e);
    public enum ISLMessageEventType
    {
        NoEvent,
        NewMessage,
        ACK,
        NAK,
        StreamClosed,
    }
}
