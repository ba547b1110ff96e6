using System.Collections.Generic;

namespace zalsafen
{
  /// <summary>
  /// A port of a node, and the nodes attached to it.
  /// </summary>
  public class ZalsafenPort
  {
    internal ZalsafenPort(ZalsafenNode host_node, string network_name, string port_name, string host_address)
    {
      HostNode = host_node;
      NetworkName = network_name;
      PortName = port_name;
      HostAddress = host_address;
    }

    public ZalsafenNode HostNode { get; private set; }
    public string NetworkName { get; private set; }
    public string PortName { get; private set; }
    public string HostAddress { get; private set; }

    /// <summary>
    /// The known child nodes of the host node whose host port this is.
    /// </summary>
    public IList<ZalsafenNode> AttachedNodes
    {
      get
      {
        List<ZalsafenNode> result = new List<ZalsafenNode>();
        foreach (ZalsafenNode node in ZalsafenClientNode.Instance.Nodes)
          if (node.Path.Parent == HostNode.Path && node.HostPort == this)
            result.Add(node);
        return result;
      }
    }
  }
}
