using MsrLib.Logging;

namespace Atlas.Http
{
}
