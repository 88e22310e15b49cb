/*
 * A typed response that builds its wire message when asked.
 */
namespace OperaServiceLibrary.NordaRex
{
    public interface IPosResponse
    {
        PosMessageType MessageType { get; }
        IMessage BuildRawMessage();
    }
}
