using System.ServiceModel.Web;
using System.Timers;
using System.Web;
using System.Net.Sockets;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Called once per parsed row with that row's fields in column order.
    /// </summary>
    public delegate void RowCompleteEventHandler(string[] columns);

    /// <summary>
    /// One request (or one connection's run of requests) as a listener hands it to its Post
    /// handler: the socket and stream it came on, and the log entry it is written to.
    /// </summary>
    public class HttpRequestContext
    {
        public Socket socket;
        public NetworkStreamEx Stream;
        public string Title;
        public Logger Logger;
        public LogEntry entry;
        /// <summary>Kept for the request handler between RequestStarting and RequestEnding.</summary>
        public object ContextData;
        /// <summary>Called when a reply could not be written back; handlers add theirs with +=.</summary>
        public WriteErrorCallback OnWriteError = delegate { };

        public HttpRequestContext()
        {
        }

        /// <summary>
        /// A context with no connection behind it (daemons, servers), whose entry is ready at once.
        /// </summary>
        public HttpRequestContext(string title, string entryType)
        {
            Title = title;
            entry = new LogEntry(entryType, "LogEntry");
        }

        /// <summary>
        /// Writes the entry to the log; with continueEntry the next request starts a new one.
        /// </summary>
        public void Emit(bool continueEntry)
        {
            Logger.EndMessage(entry);
            if (continueEntry)
                entry = new LogEntry(Title, "LogEntry");
        }

        public void Close()
        {
            if (Stream != null)
                Stream.Close();
            else if (socket != null)
                socket.Close();
        }
    }
}
