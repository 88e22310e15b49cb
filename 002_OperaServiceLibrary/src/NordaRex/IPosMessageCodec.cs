/*
 * Decodes wire messages into requests and encodes responses back into messages.
 */
using WelsaLor;

namespace OperaServiceLibrary.NordaRex
{
    public interface IPosMessageCodec
    {
        IPosRequest Decode(IMessage m);
        IMessage Encode(IPosResponse response);
    }
}
