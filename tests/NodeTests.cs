/*
 * Covers the connection lifecycle and the node tree. Opening a connection gives an online
 * MainNode, and a second connection to the same controller shares that node. Disposing both marks
 * it Deleted and removes it from the client node's list. Browsing goes from the main node to its
 * children, their ports, path strings and ancestry, and then to the client node. The software
 * module records of the main node are read at the end.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;
using zalsafen.ips;

namespace zalsafen.Tests
{
  public class NodeTests
  {
    [Fact]
    public void Connect_and_dispose()
    {
      // There is no using block because the node state is checked after Dispose.
      IPS ips = new IPS(IPAddress.Parse("127.0.0.1"));
      Assert.Equal(IPAddress.Parse("127.0.0.1"), ips.Address);
      Assert.Equal("IPS:LAN1:127.0.0.1", ips.ToString());
      Assert.Equal(NodeState.Online, ips.MainNode.State);
      ZalsafenNode child = ips.MainNode.Who()[0];
      // A second connection to the same controller keeps its child nodes.
      IPS again = new IPS(IPAddress.Parse("127.0.0.1"));
      // Both connections get the same MainNode object, not separate copies.
      Assert.Same(ips.MainNode, again.MainNode);
      Assert.Equal(NodeState.Online, child.State);
      again.Dispose();
      // Only after both connections are disposed does the test expect the node to be Deleted and
      // gone from the client's list.
      ips.Dispose();
      Assert.Equal(NodeState.Deleted, ips.MainNode.State);
      Assert.DoesNotContain(ips.MainNode, ZalsafenClientNode.Instance.Nodes);
    }

    [Fact]
    public void Connect_to_an_address_without_controller_throws()
    {
      // The constructor throws when no controller answers at the address.
      Assert.Throws<ZalsafenException>(() => new IPS(IPAddress.Parse("127.0.0.99")));
    }

    [Fact]
    public void Browse_the_node_tree()
    {
      using (IPS ips = new IPS(IPAddress.Parse("127.0.0.1")))
      {
        ZalsafenNode main = ips.MainNode;
        ZalsafenNode[] children = main.Who();
        Assert.Equal(new[] { "127.0.0.11", "127.0.0.12" }, children.Select(n => n.Address));
        Assert.Equal(new[] { NodeState.Online, NodeState.Unavailable }, children.Select(n => n.State));
        ZalsafenNode child = children[0];
        Assert.Equal("P1", child.HostPort.PortName);
        // FullAddress is the port name, a colon and the address. ToString adds the parent's path
        // in front, and FullAddressPath also adds the client's address in front.
        Assert.Equal("P1:127.0.0.11", child.FullAddress);
        Assert.Equal("LAN1:127.0.0.1/P1:127.0.0.11", child.ToString());
        Assert.Equal("TestClient/LAN1:127.0.0.1/P1:127.0.0.11", child.FullAddressPath);
        Assert.Same(main, child.ParentNode);
        // BelongsTo holds from child to parent, but not from parent to child.
        Assert.True(child.BelongsTo(main));
        Assert.False(main.BelongsTo(child));
        Assert.Equal(new[] { "P1", "P2" }, main.AttachedPorts.Select(p => p.PortName));
        Assert.Equal(new[] { child }, main.Ports[0].AttachedNodes);
        Assert.Equal("127.0.2.1", main.Ports[1].HostAddress);

        ZalsafenClientNode client = ZalsafenClientNode.Instance;
        Assert.Equal("TestClient", client.Address);
        Assert.Null(client.ParentNode);
        // The client node has a single port, and its only attached node is this main node.
        Assert.Equal(new[] { main }, client.AttachedPorts.Single().AttachedNodes);
      }
    }

    [Fact]
    public void Software_modules()
    {
      using (IPS ips = new IPS(IPAddress.Parse("127.0.0.1")))
      {
        ModuleInfo application = ips.MainNode.Application;
        Assert.Equal("IPS", application.Name);
        // The version parts are major 5, minor 12, revision 3 and build 100.
        Assert.Equal(new Version(5, 12, 3, 100), application.Version);
        Assert.Equal(new[] { "IPS", "ipsio" }, ips.MainNode.ModuleInfoList.Select(m => m.Name));
        // Libraries lists only the modules of the Library category, so the application module
        // "IPS" is not among them.
        Assert.Equal(ModuleInfo.InfoCategory.Library, Assert.Single(ips.MainNode.Libraries).Category);
        Assert.Equal("ipsio", ips.MainNode.Libraries[0].Name);
      }
    }
  }
}
