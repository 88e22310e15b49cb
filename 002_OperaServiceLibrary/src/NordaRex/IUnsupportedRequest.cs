namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// Interface for history/status reporting.
    /// </summary>
    public interface IUnsupportedRequest : IPosRequest
    {
        string RequestType { get; }
        string ErrorMessage { get; }
        /// <summary>
        /// Gives the error reply sent back for a request type this service cannot handle.
        /// </summary>
        IPosResponse GetResponse();
    }
}
