using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace WelsaLor.Utilities
{
  public static class UtilityFuncs
  {
    /// <summary>
    /// ISO issuer identification numbers that start Givex gift card numbers.
    /// </summary>
    public static readonly string[] GivexIsoIin = { "603628" };

    /// <summary>
    /// This host's first IPv4 address (the loopback one when it has no other).
    /// </summary>
    public static string GetHostIpAddress()
    {
      IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
      return (address ?? IPAddress.Loopback).ToString();
    }
  }
}
