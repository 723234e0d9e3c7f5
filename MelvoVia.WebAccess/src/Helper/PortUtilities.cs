/*
 * Gets an unused TCP port from the operating system by binding to port 0 on all IPv4 addresses. It
 * reads the assigned port, then closes the socket before returning the number.
 */
using System.Net;
using System.Net.Sockets;

namespace MelvoVia.WebAccess.Helper
{
  public class PortUtilities
  {

    public static int FindFreePort ()
    {
      var port = 0;
      var socket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      try
      {
        var localEP = new IPEndPoint (IPAddress.Any, 0);
        socket.Bind (localEP);
        localEP = (IPEndPoint)socket.LocalEndPoint;
        port = localEP.Port;
      }
      finally
      {
        socket.Close ();
      }
      return port;
    }
  }
}
