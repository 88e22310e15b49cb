namespace WelsaLor
{
    /// <summary>
    /// A request answered by the transport itself (ping, error), not by a dispatcher.
    /// </summary>
    public interface ITransportRequest
    {
        MessageBase GetResponseMessage();
    }
}
