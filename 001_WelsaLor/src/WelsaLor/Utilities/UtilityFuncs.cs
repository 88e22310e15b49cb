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

    /// <summary>
    /// The folder the program was started from.
    /// </summary>
    public static string GetAssemblyDirectory()
    {
      return System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The MAC address of the first network interface that is up (not the loopback), as hex digits,
    /// separated by '-' when withSeparators.
    /// </summary>
    public static string GetMacAddress(bool withSeparators)
    {
      var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
        n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
        n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
      byte[] mac = nic == null ? new byte[0] : nic.GetPhysicalAddress().GetAddressBytes();
      return string.Join(withSeparators ? "-" : "", mac.Select(b => b.ToString("X2")));
    }
  }
}
