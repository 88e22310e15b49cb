using System;
using System.Linq;
using System.Net.Sockets;
using OperaServiceLibrary.NordaRex;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A PosiTouch connection: PCC messages ("AT &amp;UMn ..." lines) one after another, each
    /// answered by one reply line. Credit commands go to the handler (a PosiTouchFCCMessage);
    /// the others get the not-supported reply.
    /// </summary>
    class TCPPositouchListener : TcpListenerService
    {
        private static readonly PositouchTransType[] CreditCommands =
        {
            PositouchTransType.Authorize, PositouchTransType.Void, PositouchTransType.Gratuity, PositouchTransType.Credit,
            PositouchTransType.PostAuth, PositouchTransType.VoidCredit, PositouchTransType.DebitRequest
        };

        private static bool IsCreditCommand(PCCMessage message)
        {
            int command;
            return message.Fields[PCCMessage.CmdTypeIdx].StartsWith("&UM")
                && int.TryParse(message.Fields[PCCMessage.CmdTypeIdx].Substring(3), out command)
                && CreditCommands.Contains((PositouchTransType)command);
        }

        protected override void ProcessWorkItem(HttpRequestContext context)
        {
            context.Title = entryTitle;
            context.Logger = logger;
            context.entry = new LogEntry(entryTitle, "LogEntry");
            try
            {
                IMessageStream stream = new PCCMessageManager().GetStream(new NetworkStream(context.socket));
                stream.RemoteHost = context.socket.RemoteEndPoint.ToString();
                for (IStreamMessage message; (message = stream.GetMessage(null)) != null; context.Emit(true))
                {
                    if (!message.IsComplete)
                        continue;
                    context.entry.LogMessage("PosiTouch request", message.GetTraceString());
                    IPosResponse reply;
                    if (IsCreditCommand((PCCMessage)message))
                        reply = (IPosResponse)Post.Invoke(context, new PCCCreditMessage(message));
                    else
                        reply = new PCCUnsupportedRequest(message).GetResponse();
                    IMessage raw = reply.BuildRawMessage();
                    stream.SendMessage(raw);
                    context.entry.LogMessage("PosiTouch reply", raw.GetTraceString());
                }
            }
            catch (Exception ex)
            {
                context.entry.LogMessage(ex);
                context.Emit(false);
            }
            context.socket.Close();
            RequestHandler.RequestEnding(context);
        }
    }
}
