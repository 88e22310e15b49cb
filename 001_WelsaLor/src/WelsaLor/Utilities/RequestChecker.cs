namespace WelsaLor.Utilities
{
  public static class RequestChecker
  {
    /// <summary>
    /// Whether the request is there and was taken offline, so that no host answered it.
    /// </summary>
    public static bool IsTransactionRequestOfflineAndNotNull(TransactionRequest request)
    {
      return request != null && request.Offline;
    }
  }
}
