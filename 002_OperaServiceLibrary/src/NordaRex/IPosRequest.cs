/*
 * GetCacheHashCode and CacheEquals form a cache key apart from Equals; requests that are
 * CacheEquals must return the same hash code.
 */
namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// Interface for history/status reporting.
    /// </summary>
    public interface IPosRequest
    {
        IMessage RawMessage { get; }
        PosMessageType MessageType { get; }
        string StoreNumber { get; }
        string MessageTypeName { get; }
        void PurgeSensitiveData();
        int GetCacheHashCode();
        bool CacheEquals( IPosRequest other );
    }
}
