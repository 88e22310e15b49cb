/*
 * Contract for a pluggable JSON handler: Initalize prepares it, and ExecuteApplication writes the
 * response for one request.
 */
using MsrLib.Logging;
using OperaServiceLibrary;

namespace Atlas.Http
{
    interface IJsonApplication
    {
        void Initalize();
        void ExecuteApplication(SimpleHttpRequest request, SimpleHttpResponse response, IMsrLogger logger, InputBase ib);
    }
}
