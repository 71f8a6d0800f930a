/*
 * Turns the "host:port" address a token carries (the form NetServer.PublicAddress announces) into
 * an IPv4 endpoint. A literal address is taken as it is; a host name is looked up. Anything that
 * does not give an IPv4 address and a port from 1 to 65535 comes back null.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Game.Net;

public sealed partial class NetClient
{
   /// <summary>
   /// The server's IPv4 endpoint for a "host:port" address, or null when it has none: the client
   /// runs with IPv6 disabled.
   /// </summary>
   private static IPEndPoint? Resolve(string address)
   {
      int colon = address.LastIndexOf(':');
      if (colon <= 0
          || !int.TryParse(address.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
          || port is < 1 or > IPEndPoint.MaxPort)
         return null;

      string host = address[..colon];
      if (IPAddress.TryParse(host, out var literal))
         return literal.AddressFamily == AddressFamily.InterNetwork ? new IPEndPoint(literal, port) : null;

      try
      {
         var found = Dns.GetHostAddresses(host, AddressFamily.InterNetwork);
         return found.Length > 0 ? new IPEndPoint(found[0], port) : null;
      }
      catch (Exception e) when (e is SocketException or ArgumentException)
      {
         return null;
      }
   }
}
