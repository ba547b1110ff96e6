/*
 * Exercises cmd.execute, which sends a numbered command to a node and, on success, returns null
 * and replaces the ref response with the decoded value. The response argument starts out as the
 * shape wanted: a Type, an array Type, an object[] holding one element Type, or an object[] of
 * Types for a flat record. The private structs give that shape by their field order. Failures come
 * back as message strings, and the first test checks each accepted shape.
 */
using System.Linq;
using System.Net;
using Xunit;
using zalsafen.ips;

namespace zalsafen.Tests
{
  public class CommandTests
  {
    /// <summary>
    /// The fields are listed in the order the module response decodes into. The revision of the
    /// first module is 3.
    /// </summary>
    struct Module
    {
      public ushort major, minor, revision, build;
      public string name;
    }

    struct ModuleRequest
    {
      public byte request;
    }

    struct Config
    {
      public bool load_complete;
      public byte percent;
    }

    [Fact]
    public void Request_and_response_shapes()
    {
      using (IPS ips = new IPS(IPAddress.Parse("127.0.0.1")))
      {
        ZalsafenNode node = ips.MainNode;
        object modules = typeof(Module[]);
        Assert.Null(cmd.execute(node, 255, (byte)0, ref modules));
        Assert.Equal(new[] { "IPS", "ipsio" }, ((Module[])modules).Select(m => m.name));
        Assert.Equal(3, ((Module[])modules)[0].revision);

        // An object[] holding only the element Type yields a Module array sized by the reply, two
        // entries here.
        object grown = new object[] { typeof(Module) };
        Assert.Null(cmd.execute(node, 255, new ModuleRequest(), ref grown));
        Assert.Equal(2, ((Module[])grown).Length);

        // A record of Types is filled as object[] values of those types. The child node answers 5,
        // 12, 1, 0 and "BPU".
        object record = new object[] { typeof(ushort), typeof(ushort), typeof(ushort), typeof(ushort), typeof(string) };
        Assert.Null(cmd.execute(node.Who()[0], 255, new object[] { (byte)0 }, ref record));
        Assert.Equal(new object[] { (ushort)5, (ushort)12, (ushort)1, (ushort)0, "BPU" }, (object[])record);

        object config = typeof(Config);
        Assert.Null(cmd.execute(node, 258, null, ref config));
        Assert.True(((Config)config).percent <= 100);

        object path = typeof(string);
        Assert.Null(cmd.execute(node, 259, (byte)0, ref path));
        Assert.Equal("/opt/ips/index", path);
      }
    }

    [Fact]
    public void Error_results()
    {
      // There is no using block, because the end of the test needs the connection after Dispose.
      IPS ips = new IPS(IPAddress.Parse("127.0.0.1"));
      ZalsafenNode node = ips.MainNode;
      object response = typeof(string);
      // A Type used as the request is refused with a message naming its runtime type, and a long
      // inside a request array is refused as well.
      Assert.Equal("illegal request arg : System.RuntimeType", cmd.execute(node, 259, typeof(byte), ref response));
      Assert.Equal("illegal request args", cmd.execute(node, 259, new object[] { 1L }, ref response));
      object nested = new object[] { new object[] { (ushort)0 } };
      Assert.Equal("illegal response args", cmd.execute(node, 255, (byte)0, ref nested));
      Assert.Equal(cmd.cmd_not_found, cmd.execute(node, 300, null));
      // On a false result the response keeps the Type it was given.
      Assert.Equal(cmd.false_return, cmd.execute(node, 259, (byte)7, ref response));
      Assert.Same(typeof(string), response);

      // An int is too small for the module list. Decoding the config reply into Module fails
      // instead.
      object too_small = typeof(int);
      Assert.Equal("response larger than asked for", cmd.execute(node, 255, (byte)0, ref too_small));
      object too_large = typeof(Module);
      Assert.Equal("response decode failed", cmd.execute(node, 258, null, ref too_large));

      // The client node does not know the config command.
      Assert.Equal(cmd.cmd_not_found, cmd.execute(ZalsafenClientNode.Instance, 258, null));
      cmd.test();

      ips.Dispose();
      // After disposal the same command returns an error string instead of null.
      Assert.NotNull(cmd.execute(node, 255, (byte)0));
    }
  }
}
