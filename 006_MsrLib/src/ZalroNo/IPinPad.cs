using System;

namespace ZalroNo {
  /// <summary>
  /// PIN pad driver interface
  /// </summary>
  internal interface IPINPad
    : IDisposable {
    /// <summary>
    /// The interface extends IDisposable, so whoever holds an instance must dispose it.
    /// </summary>
    void Cancel();
    bool IsOpen { get; }
    bool IsCardInserted { get; }
    void RemoveEmvCard(string wtf);
  }
}
