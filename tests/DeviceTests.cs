/*
 * Covers devices on one simulated controller: listing and lookup, creation events per connection,
 * reading and writing signals in their unit types, single and batched change events, the averaging
 * Filter, connection info and single point of control. Plant.sim_set_value plays the controller
 * side. The tests that depend on delivery order poll with WaitFor. Values changed on the plant are
 * restored where later tests read them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;
using zalsafen.ips;

namespace zalsafen.Tests
{
  public class DeviceTests
  {
    const string Address = "127.0.0.2";

    [Fact]
    public void List_devices()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Assert.Contains("Pump1", ips.Devices.Select(d => d.Name));
        // A device's HostNode is the very MainNode object of its connection.
        Assert.Same(ips.MainNode, ips.GetDevice("Pump1").HostNode);
        Assert.Null(ips.GetDevice("Pump9"));
        // The names are sorted before comparison, because the test does not rely on the order
        // GetDevicesOfType returns.
        Assert.Equal(new[] { "Safety/InPort1", "Safety/OutPort1" }, ips.GetDevicesOfType("Safety").Select(d => d.Name).OrderBy(n => n));
      }
    }

    [Fact]
    public void A_device_created_after_connect_is_reported_to_its_own_controller_only()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      using (IPS other = new IPS(IPAddress.Parse("127.0.0.5")))
      {
        ConcurrentQueue<string> created = new ConcurrentQueue<string>(), created_other = new ConcurrentQueue<string>();
        ips.OnDeviceCreate += dev => created.Enqueue(dev.Name);
        other.OnDeviceCreate += dev => created_other.Enqueue(dev.Name);
        // "Late" appears on this controller after connect, and PurgeStatus appears on the other
        // one. Each must reach only its own connection's handler.
        Plant.WaitFor(() => created.Contains("Late") && created_other.Contains("PurgeStatus"));
        Assert.DoesNotContain("PurgeStatus", created);
        Assert.NotNull(ips.GetDevice("Late"));
      }
    }

    [Fact]
    public void Read_signals_and_parameters_as_their_units_type()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Signal[] values = ips.GetDevice("Meter").Signals;
        // Values come back boxed in the signal's unit type. Comparing object to object also
        // compares types, so the 3 must be an int and not the double 3.0.
        Assert.Equal(new object[] { 1.5, 3, 2.5, true, 9.0 }, values.Select(s => s.Value));
        // Every signal of the meter except the last can be written.
        Assert.Equal(new[] { true, true, true, true, false }, values.Select(s => s.Settable));
      }
    }

    [Fact]
    public void Write_signals_and_parameters()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Device pump = ips.GetDevice("Pump1");
        Signal count = pump.FindSignal("Count"), setpoint = pump.FindSignal("SetPoint");
        count.Value = 7;
        // The int is read back at once, while the double setpoint is polled until its new value is
        // seen.
        Assert.Equal(7, count.Value);
        setpoint.Value = 4.0;
        Plant.WaitFor(() => 4.0.Equals(setpoint.Value));
        // Writing a signal that cannot be set throws with "not Settable" in the message. Writing
        // 99.0 to the setpoint throws as well.
        Assert.Contains("not Settable", Assert.Throws<ZalsafenException>(() => pump.FindSignal("Limit").Value = 1.0).Message);
        Assert.Throws<ZalsafenException>(() => setpoint.Value = 99.0);

        Signal pressure = pump.FindSignal("Pressure");
        ConcurrentQueue<SignalChange> changes = new ConcurrentQueue<SignalChange>();
        pressure.ValueBulkChanged += (sender, batch) => { foreach (SignalChange change in batch) changes.Enqueue(change); };
        // The trigger time lies five seconds in the past. The batch must carry that time and not
        // the arrival time, because SignalChange is matched by value and time.
        DateTime trig = DateTime.Now.AddSeconds(-5);
        pressure.TrigSet(3.5, trig);
        Plant.WaitFor(() => changes.Contains(new SignalChange(3.5, trig)));
      }
    }

    [Fact]
    public void Subscribers_get_the_controllers_changes()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Device pump = ips.GetDevice("Pump1");
        Signal pressure = pump.FindSignal("Pressure"), setpoint = pump.FindSignal("SetPoint");
        ConcurrentQueue<object> values = new ConcurrentQueue<object>(), parameters = new ConcurrentQueue<object>();
        ConcurrentQueue<double> bulk = new ConcurrentQueue<double>();
        pressure.ValueChanged += sender => values.Enqueue(sender.Value);
        pressure.ValueBulkChanged += (sender, batch) => { foreach (SignalChange change in batch) bulk.Enqueue(change.Value); };
        setpoint.ValueChanged += sender => parameters.Enqueue(sender.Value);
        // sim_set_value returns 1 when the plant accepts the change. Signal 0 of Pump1 is its
        // pressure, and signal 2 is the setpoint.
        Assert.Equal(1, Plant.sim_set_value(Address, "Pump1", 0, 4.25));
        Assert.Equal(1, Plant.sim_set_value(Address, "Pump1", 2, 5.5));
        Plant.WaitFor(() => values.Contains(4.25) && bulk.Contains(4.25) && parameters.Contains(5.5));
        Assert.Equal(5.5, setpoint.Value);
      }
    }

    [Fact]
    public void Filter_follows_the_mean_of_each_batch()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Signal pressure = ips.GetDevice("Pump1").FindSignal("Pressure");
        Filter filter = pressure.Filter;
        // Filter gives the same object on every read.
        Assert.Same(filter, pressure.Filter);
        int filtered = 0, received = 0;
        List<Tuple<double, object>> batches = new List<Tuple<double, object>>();
        filter.ValueChanged += sender => System.Threading.Interlocked.Increment(ref filtered);
        pressure.ValueBulkChanged += (sender, batch) =>
        {
          lock (batches)
          {
            // Each entry pairs the mean of a batch with the filter value seen inside the same
            // handler. For a batch of 1, 2 and 3 the filter must already read 2.
            batches.Add(Tuple.Create(batch.Average(c => c.Value), filter.Value));
            received += batch.Count;
          }
        };
        for (int value = 1; value <= 5; value++)
          Plant.sim_set_value(Address, "Pump1", 0, value);
        // The five values may arrive in any number of batches, so the wait counts the changes
        // received rather than the batches.
        Plant.WaitFor(() => { lock (batches) return received == 5; });
        foreach (Tuple<double, object> batch in batches)
          Assert.Equal(batch.Item1, (double)batch.Item2, 9);
        // The filter raises exactly one ValueChanged per batch, and it cannot be written.
        Assert.Equal(batches.Count, filtered);
        Assert.False(filter.Settable);
        Assert.Throws<ZalsafenException>(() => filter.Value = 1.0);
      }
    }

    [Fact]
    public void Device_connections()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        DeviceConnectionInfo[] links = ips.GetDevice("Pump1").Connections;
        // Each connection is shown as connection name, device name and signal number.
        Assert.Equal(new[] { "Supply Pump1 0", "Return Pump2 1" },
          links.Select(l => l.ConnectionName + " " + l.DeviceName + " " + l.SignalNumber));
      }
    }

    [Fact]
    public void Single_point_of_control_refuses_writes_in_manual_mode()
    {
      using (IPS spoc = new IPS(IPAddress.Parse("127.0.0.3")))
      using (IPS older = new IPS(IPAddress.Parse(Address)))
      {
        Signal setpoint = spoc.GetDevice("Pump1").FindSignal("SetPoint");
        // On the single-point-of-control controller the setpoint can still be written at this
        // point.
        setpoint.Value = 3.0;
        Signal auto1 = spoc.GetDevice("Safety/InPort1").FindSignal("AUTO1");
        // The test subscribes to AUTO1 before driving its input to 0, then polls until AUTO1 reads
        // false.
        auto1.ValueChanged += sender => { };
        Plant.sim_set_value("127.0.0.3", "Safety/InPort1", 0, 0);
        Plant.WaitFor(() => false.Equals(auto1.Value));
        // With AUTO1 false, the write is refused with the single-point-of-control exception.
        Assert.Throws<ZalsafenSinglePointOfControlException>(() => setpoint.Value = 4.0);

        // On the older controller, a write with OutPort1 at 0 must not throw. OutPort1 is then set
        // back to 1 for later tests.
        Plant.sim_set_value(Address, "Safety/OutPort1", 0, 0);
        older.GetDevice("Meter").FindSignal("Cycles").Value = 3;
        Plant.sim_set_value(Address, "Safety/OutPort1", 0, 1);
      }
    }
  }
}
