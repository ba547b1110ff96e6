/*
 * Covers controller-wide behaviour on the main node and its children. BootWatch reports
 * configuration progress through a callback that receives the node and its old state. The index
 * path is read, and it is null on a controller that has none. Log and event-log messages reach
 * only the connection whose controller or nodes sent them. Node states follow the controller when
 * it goes offline and comes back. The Plant calls drive the simulated controller. Any test that
 * takes a node offline brings it back online before it ends, because the following tests share the
 * same plant.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Xunit;
using zalsafen.ips;

namespace zalsafen.Tests
{
  public class ControllerTests
  {
    const string Address = "127.0.0.1";

    [Fact]
    public void BootWatch_reports_configuration_progress()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        ZalsafenNode main = ips.MainNode, child = main.Who()[0];
        Device pump = ips.GetDevice("Pump1");
        // Before any BootWatch exists, a 100 ms wait for the pump's configuration is expected to
        // fail.
        Assert.False(BootWatch.WaitForConfigComplete(pump, 100));

        ConcurrentQueue<string> reports = new ConcurrentQueue<string>();
        // GetState gives null for a node that was dropped, and the callback records that case as
        // "dropped".
        using (new BootWatch(main, (node, old_state) =>
        {
          config_info state = BootWatch.GetState(node);
          reports.Enqueue(node.Address + " " + (state == null ? "dropped" : state.percent_loaded + " " + state.load_complete));
        }))
        {
          Assert.True(BootWatch.WaitForConfigComplete(pump, 5000));
          Plant.WaitFor(() => main.IsConfigLoaded && child.IsConfigLoaded);
          Assert.True(BootWatch.GetState(main).load_complete);
          // Only the main node's reports are kept, minus any that end in "-1 False". The rest must
          // hold at least two percentages, the first below 100, in non-decreasing order.
          int[] percentages = reports.Where(r => r.StartsWith("127.0.0.1 ") && !r.EndsWith("-1 False"))
            .Select(r => int.Parse(r.Split(' ')[1])).ToArray();
          Assert.True(percentages.Length >= 2 && percentages[0] < 100, string.Join(",", reports));
          Assert.Equal(percentages.OrderBy(p => p), percentages);
          Assert.Contains("127.0.0.11 100 True", reports);

          // The assert follows right away without a wait, so the drop report and the loaded flag
          // must already be updated when sim_set_online returns.
          Plant.sim_set_online("127.0.0.11", 0);
          Assert.Contains("127.0.0.11 dropped", reports);
          Assert.False(child.IsConfigLoaded);
          // The child is brought back online so that later tests see it as before.
          Plant.sim_set_online("127.0.0.11", 1);
        }
      }
    }

    [Fact]
    public void Index_path()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
        Assert.Equal("/opt/ips/index", ips.PathToIndexFiles);
      using (IPS ips = new IPS(IPAddress.Parse("127.0.0.8")))
        Assert.Null(ips.PathToIndexFiles);
    }

    [Fact]
    public void Log_and_event_log_messages_of_the_controller_and_its_nodes()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      using (IPS other = new IPS(IPAddress.Parse("127.0.0.8")))
      {
        ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
        ips.OnLogMessage += (node, msg) => seen.Enqueue(node.Address + " " + msg.Severity + " " + msg.Text);
        ips.OnElogMessage += (node, msg) => seen.Enqueue(node.Address + " " + msg.Number + " " + msg.Text);
        // Severity numbers follow the Log.Severity order: 2 becomes ERROR and 3 becomes COMMENT.
        Plant.sim_log(Address, 2, "pump stalled");
        Plant.sim_log("127.0.0.11", 3, "ready");
        Plant.sim_elog("127.0.0.11", 1042, "door open");
        // These two messages go to the other connection's controller, so they must not reach this
        // connection's handlers. Checking right away relies on delivery having finished when each
        // sim call returns.
        Plant.sim_log("127.0.0.8", 2, "elsewhere");
        Plant.sim_elog("127.0.0.8", 7, "elsewhere");
        Assert.Equal(new[] { "127.0.0.1 ERROR pump stalled", "127.0.0.11 COMMENT ready", "127.0.0.11 1042 door open" }, seen);
      }
    }

    [Fact]
    public void Node_states_follow_the_controller()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        ZalsafenNode[] children = ips.MainNode.Who();
        ConcurrentQueue<NodeState> states = new ConcurrentQueue<NodeState>();
        ips.OnStateChange += (node, new_state, old_state) => states.Enqueue(new_state);
        Plant.sim_set_online(Address, 0);
        // Going offline raises a single Unavailable change, and the child nodes become Unavailable
        // with it.
        Assert.Equal(new[] { NodeState.Unavailable }, states);
        Assert.Equal(NodeState.Unavailable, children[0].State);
        Plant.sim_set_online(Address, 1);
        Assert.Equal(new[] { NodeState.Unavailable, NodeState.Online }, states);
        // Once the controller is back online, each child returns to the state it had before: the
        // first Online and the second still Unavailable.
        Assert.Equal(new[] { NodeState.Online, NodeState.Unavailable }, children.Select(n => n.State));
      }
    }
  }
}
