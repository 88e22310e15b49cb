using System.Windows.Forms;

namespace FpeLib {
  /// <summary>
  /// Pos portal event message classes
  /// </summary>
  internal enum PosPortalEventClass {
    /// <summary>
    /// None is 0, so an unset value reads as no event class.
    /// </summary>
    None = 0,
    NormalEvent = 1,
    EmvEvent = 2,
    /// <summary>
    /// A reply to a 'v' request: no FE record.
    /// </summary>
    VReply = 3,
  }
}
