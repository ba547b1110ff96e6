namespace zalsafen
{
  /// <summary>
  /// Reads a node's ports and clients through cmd.execute.
  /// </summary>
  internal class node_util
  {
    private const int PortListCommand = 256;
    private const int ClientListCommand = 257;

    /// <summary>
    /// One record a port and client; the server address is null for a port without a client.
    /// </summary>
    public struct port_entry
    {
      public string network_name;
      public string host_portname;
      public string host_address;
      public string server_address;
    }

    public struct client_entry
    {
      public byte connection_id;
      public string host_portname;
      public string server_address;
      public bool connected;
    }

    /// <summary>
    /// With with_clients false every server address is null. A failed command throws.
    /// </summary>
    public static port_entry[] PortList(ZalsafenNode node, bool with_clients)
    {
      port_entry[] ports = execute_list<port_entry>(node, PortListCommand, with_clients);
      for (int index = 0; index < ports.Length; index++)
      {
        ports[index].network_name = null_if_empty(ports[index].network_name);
        ports[index].host_portname = null_if_empty(ports[index].host_portname);
        ports[index].host_address = null_if_empty(ports[index].host_address);
        ports[index].server_address = with_clients ? null_if_empty(ports[index].server_address) : null;
      }
      return ports;
    }

    public static client_entry[] ClientList(ZalsafenNode node)
    {
      client_entry[] clients = execute_list<client_entry>(node, ClientListCommand, null);
      for (int index = 0; index < clients.Length; index++)
      {
        clients[index].host_portname = null_if_empty(clients[index].host_portname);
        clients[index].server_address = null_if_empty(clients[index].server_address);
      }
      return clients;
    }

    private static T[] execute_list<T>(ZalsafenNode node, int command_code, object request)
    {
      object response = typeof(T[]);
      util.ThrowZalsafenRes(cmd.execute(node, command_code, request, ref response));
      return (T[])response;
    }

    private static string null_if_empty(string text)
    {
      return string.IsNullOrEmpty(text) ? null : text;
    }
  }
}
