namespace ZalroNo {
  /// <summary>
  /// Reader driver interface
  /// </summary>
  internal interface IReader {
    event EventLogHandler ReaderEventLog;
    event TraceEventHandler ReaderTraceEvent;

    void Open();
    bool IsOpen { get; }
    void Close();
    string GetSerialNumber();

    bool Initialize();

    /// <summary>
    /// Has the card reader been tapped?
    /// </summary>
    /// <returns></returns>
    bool GetTap();

    bool Cancel();

    /// <summary>
    /// IReader does not extend IDisposable, so a using statement cannot take a reader directly.
    /// </summary>
    void Dispose();
  }
}
