using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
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
    /// Expiry date as MMYY from the gateway's year and month, e.g. year "27" and month "9" give "0927".
    /// </summary>
    public static string MakeExpiryDate(string year, string month)
    {
      return month == null ? null : month.PadLeft(2, '0') + year;
    }

    /// <summary>
    /// The MAC address of the first working network card that is not loopback, as "AA-BB-CC-DD-EE-FF"
    /// when formatted, else as plain hex digits; "" when there is none.
    /// </summary>
    public static string GetMacAddress(bool formatted)
    {
      NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
        n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
      if (nic == null)
        return "";
      byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
      return string.Join(formatted ? "-" : "", mac.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Whether the gateway's network name is the Givex gift card network.
    /// </summary>
    public static bool IsGivexNetwork(string network)
    {
      return string.Equals(network, "Givex", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the card read is a Givex gift card (its number starts with a Givex issuer number).
    /// </summary>
    public static bool IsGivex(MsrLib.MsrOperationEventArgs e)
    {
      string track = e.Track2Masked;
      return track != null && GivexIsoIin.Any(track.StartsWith);
    }
  }
}
