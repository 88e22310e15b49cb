/*
 * Delegate signatures for event-log, printer, trace and updated-tags events, each taking a sender
 * and its own argument type.
 */
namespace ZalroNo {
  internal delegate void EventLogHandler(object sender, EventLogArgs e);

  internal delegate void PrinterEventHandler(object sender, PrinterEventArgs e);

  internal delegate void TraceEventHandler(object sender, TraceEventArgs e);

  internal delegate void UpdatedTagsEventHandler(object sender, UpdatedTagsEventArgs e);
}
