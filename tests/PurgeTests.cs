/*
 * Covers Purger, a per-connection object over the controller's PurgeStatus device. It reads and
 * writes the six status values and raises one event per value. It gives access to two purge
 * sensors, whose values sit at signals 10 to 13 for the second sensor. Any test that changes plant
 * values sets them back to their first values at the end, so later tests start from the same
 * state. A PurgeStatus device that appears after connect is still found, a missing one makes
 * Purger throw, and a system without purge logs that to standard error.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using zalsafen.ips;

namespace zalsafen.Tests
{
  public class PurgeTests
  {
    const string Address = "127.0.0.4";

    [Fact]
    public void Purger_reads_and_writes_the_PurgeStatus_values()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Purger purger = ips.Purger;
        // The Purger is created once per connection and then reused.
        Assert.Same(purger, ips.Purger);
        Assert.Equal(Existing.True, purger.IsPurgeExisting);
        Assert.True(purger.Purged);
        Assert.Equal(PurgeState.Purged, purger.PurgeState);
        // The initial error code, configured time and purge timer are 0, 30 and 0.
        Assert.Equal(new[] { 0, 30, 0 }, new[] { purger.ErrorCode, purger.CfgTime, purger.PurgeTimer });
        Assert.True(purger.DualSensor);

        purger.ErrorCode = 5;
        purger.CfgTime = 60;
        purger.PurgeTimer = 12;
        // Writes reach the controller asynchronously, so the test polls until all three read back.
        Plant.WaitFor(() => purger.ErrorCode == 5 && purger.CfgTime == 60 && purger.PurgeTimer == 12);
        // The original values are restored for later tests.
        purger.ErrorCode = 0;
        purger.CfgTime = 30;
        purger.PurgeTimer = 0;
      }
    }

    [Fact]
    public void Purger_events_follow_the_controller()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Purger purger = ips.Purger;
        ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
        purger.PurgedChanged += value => seen.Enqueue("Purged " + value);
        purger.PurgeStateChanged += value => seen.Enqueue("PurgeState " + value);
        purger.ErrorCodeChanged += value => seen.Enqueue("ErrorCode " + value);
        purger.CfgTimeChanged += value => seen.Enqueue("CfgTime " + value);
        purger.PurgeTimerChanged += value => seen.Enqueue("PurgeTimer " + value);
        purger.DualSensorChanged += value => seen.Enqueue("DualSensor " + value);
        ConcurrentQueue<bool> second = new ConcurrentQueue<bool>();
        purger.PurgedChanged += value => second.Enqueue(value);
        // A new PurgedChanged subscriber is called at once with the current value, true, before
        // any change happens.
        Assert.Equal(new[] { true }, second);

        // Both arrays are indexed by signal number 0 to 5. For example, 3 on signal 1 is reported
        // as "PurgeState Fault", and 7 on signal 2 as "ErrorCode 7".
        double[] changed = { 0, 3, 7, 45, 9, 0 }, initial = { 1, 2, 0, 30, 0, 1 };
        for (uint signo = 0; signo < 6; signo++)
          Plant.sim_set_value(Address, "PurgeStatus", signo, changed[signo]);
        string[] expected = { "Purged False", "PurgeState Fault", "ErrorCode 7", "CfgTime 45", "PurgeTimer 9", "DualSensor False" };
        // Both subscribers to PurgedChanged must see the change to false.
        Plant.WaitFor(() => expected.All(seen.Contains) && second.Contains(false));
        for (uint signo = 0; signo < 6; signo++)
          Plant.sim_set_value(Address, "PurgeStatus", signo, initial[signo]);
      }
    }

    [Fact]
    public void Purge_sensors_read_their_values_and_events()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        PurgeSensor sensor1 = ips.Purger.PurgeSensor1, sensor2 = ips.Purger.PurgeSensor2;
        // Sensor 1 starts with Max and Min false, Flow true and Status OK.
        Assert.Equal(new[] { false, false, true }, new[] { sensor1.Max, sensor1.Min, sensor1.Flow });
        Assert.Equal(Status.OK, sensor1.Status);

        ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
        sensor2.MaxChanged += value => seen.Enqueue("Max " + value);
        sensor2.MinChanged += value => seen.Enqueue("Min " + value);
        sensor2.FlowChanged += value => seen.Enqueue("Flow " + value);
        sensor2.StatusChanged += value => seen.Enqueue("Status " + value);
        // Signals 10 to 13 carry Max, Min, Flow and Status in that order, so 1, 1, 0, 0 reads as
        // Max and Min True, Flow False and Status NotOK.
        double[] changed = { 1, 1, 0, 0 }, initial = { 0, 0, 1, 1 };
        for (uint index = 0; index < 4; index++)
          Plant.sim_set_value(Address, "PurgeStatus", 10 + index, changed[index]);
        Plant.WaitFor(() => new[] { "Max True", "Min True", "Flow False", "Status NotOK" }.All(seen.Contains));
        Assert.Equal(Status.NotOK, sensor2.Status);
        for (uint index = 0; index < 4; index++)
          Plant.sim_set_value(Address, "PurgeStatus", 10 + index, initial[index]);
      }
    }

    [Fact]
    public void A_PurgeStatus_device_that_appears_after_connect_is_found_and_a_missing_one_throws()
    {
      using (IPS ips = new IPS(IPAddress.Parse("127.0.0.5")))
      {
        // Here PurgeStatus appears only after connect, yet the Purger still finds it.
        Assert.True(ips.Purger.Purged);
      }
      using (IPS ips = new IPS(IPAddress.Parse("127.0.0.9")))
        Assert.Throws<ZalsafenException>(() => ips.Purger);
    }

    [Fact]
    public void Without_purge_system_the_Purger_logs_and_has_no_sensors()
    {
      // Log.Msg writes to Console.Error, so the test captures that stream. The finally block
      // restores it even when an assert fails.
      StringWriter log = new StringWriter();
      TextWriter error = Console.Error;
      Console.SetError(log);
      try
      {
        using (IPS none = new IPS(IPAddress.Parse("127.0.0.6")))
        using (IPS unknown = new IPS(IPAddress.Parse("127.0.0.1")))
        {
          Assert.Equal(Existing.False, none.Purger.IsPurgeExisting);
          Assert.Null(none.Purger.PurgeSensor1);
          // A controller without purge reads False and has no sensors, while the main controller
          // reads Unknown.
          Assert.Equal(Existing.Unknown, unknown.Purger.IsPurgeExisting);
        }
      }
      finally
      {
        Console.SetError(error);
      }
      // Each log line names the existence value that made the Purger report no purge.
      Assert.Contains("No purge exists! IsPurgeExisting returned: False", log.ToString());
      Assert.Contains("No purge exists! IsPurgeExisting returned: Unknown", log.ToString());
    }
  }
}
