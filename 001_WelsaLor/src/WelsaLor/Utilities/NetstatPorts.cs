using System.Linq;
using System.Net.NetworkInformation;

namespace WelsaLor.Utilities
{
    public class NetstatPort
    {
        public int Port;
        public string ProcessName;
    }

    /// <summary>
    /// Tells who holds a local TCP port, for the listener's "port in use" message. The system
    /// gives listeners without their process, so the name says only whether the port is taken.
    /// </summary>
    public class NetstatPorts
    {
        public NetstatPort FindPort(int port)
        {
            bool listening = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == port);
            return new NetstatPort { Port = port, ProcessName = listening ? "another process" : "no process" };
        }
    }
}
