/*
 * Keeps the single client node, built on first use, with the nodes and devices seen so far. Its
 * constructor hooks the native device, parameter and signal callbacks and subscribes to three
 * multicast codes. From then on, reports arrive through the private handlers and become public
 * events or value updates on Signal objects. Connect and FindOrCreateNode add nodes, and a state
 * change to Deleted removes them. Disconnect also drops the node's devices and calibration data.
 * Each list is guarded by locking the list itself.
 */
using System;
using System.Collections.Generic;
using System.Net;

using ABB.Robotics.Paint.Logging;
using zalsafen.ips;

namespace zalsafen
{
  public delegate void OnStateChangeDelegate(ZalsafenNode node, NodeState newState, NodeState oldState);
  public delegate void OnLogMessageDelegate(ZalsafenNode node, LogMessage msg);
  public delegate void OnElogMessageDelegate(ZalsafenNode node, ElogMessage msg);
  public delegate void OnDeviceCreateDelegate(Device device);

  /// <summary>
  /// A message of a controller's event log.
  /// </summary>
  public class ElogMessage
  {
    internal ElogMessage(uint number, string text)
    {
      Number = number;
      Text = text;
    }

    public uint Number { get; private set; }
    public string Text { get; private set; }
  }

  /// <summary>
  /// The client itself, the root of the node tree. It keeps the nodes and devices known so far and
  /// turns the native reports into events.
  /// </summary>
  public class ZalsafenClientNode : ZalsafenNode
  {
    private struct log_mcast
    {
      public byte severity;
      public string text;
    }

    private struct elog_mcast
    {
      public uint number;
      public string text;
    }

    private static ZalsafenClientNode _instance;
    private static readonly object _instanceLock = new object();
    /// <summary>
    /// Every known node except the client itself, minus those set Deleted; locked around each read
    /// or write.
    /// </summary>
    private readonly List<ZalsafenNode> _nodes = new List<ZalsafenNode>();
    /// <summary>
    /// Only touched under its own lock; find_or_add relies on its callers holding it.
    /// </summary>
    private readonly List<Device> _devices = new List<Device>();

    public event OnStateChangeDelegate OnStateChange;
    public event OnLogMessageDelegate OnLogMessage;
    public event OnElogMessageDelegate OnElogMessage;
    public event OnDeviceCreateDelegate OnDeviceCreate;

    private ZalsafenClientNode()
      : base(NodePath.Local)
    {
      util_ips.OnDeviceCreated += on_device_created;
      util_ips.OnParamChanged += on_param_changed;
      util_ips.OnSignalChanged += on_signal_changed;
      // Code 3 feeds on_log_mcast, 4 on_elog_mcast and 5 on_state_mcast; the type passed tells the
      // subscription how to unpack each report before the handler casts it.
      cmd.misc_mcast_subscribe(3, typeof(log_mcast), on_log_mcast);
      cmd.misc_mcast_subscribe(4, typeof(elog_mcast), on_elog_mcast);
      cmd.misc_mcast_subscribe(5, typeof(byte), on_state_mcast);
    }

    /// <summary>
    /// Going Online reads Instance, so the node is set Online once it is assigned.
    /// </summary>
    public static ZalsafenClientNode Instance
    {
      get
      {
        lock (_instanceLock)
        {
          if (_instance == null)
          {
            _instance = new ZalsafenClientNode();
            // The lock is reentrant for this thread, so a read of Instance from inside SetState
            // gets this object instead of building a second one.
            _instance.SetState(NodeState.Online);
          }
          return _instance;
        }
      }
    }

    /// <summary>
    /// The nodes known below the client, not counting deleted ones.
    /// </summary>
    public ZalsafenNode[] Nodes
    {
      get
      {
        lock (_nodes)
        {
          // Returns a copy so callers can iterate without holding the lock while nodes are added
          // or removed.
          return _nodes.ToArray();
        }
      }
    }

    /// <summary>
    /// Throws ZalsafenException when no controller answers at the address.
    /// </summary>
    public ZalsafenNode Connect(IPAddress address)
    {
      byte root_id;
      // The native call returns a C string pointer that is zero on success, and its text goes to
      // ThrowZalsafenRes. root_id becomes the only byte of the node's path; for example root 7
      // gives the path [7].
      util.ThrowZalsafenRes((string)(util.cstr)native.zalsafen_connect((util.cstr)address.ToString(), out root_id));
      // Reconnecting to the same root id finds and reuses the existing node object.
      ZalsafenNode node = FindOrCreateNode(NodePath.Local + root_id);
      node.SetState(NodeState.Online);
      return node;
    }

    public void Disconnect(ZalsafenNode node)
    {
      // The native result goes to LogZalsafenRes, not ThrowZalsafenRes as in Connect.
      util.LogZalsafenRes(native.zalsafen_disconnect(node));
      lock (_devices)
      {
        _devices.RemoveAll(dev => dev.HostNode.BelongsTo(node));
      }
      Calibration.DropNode(node);
      node.SetState(NodeState.Deleted);
    }

    internal ZalsafenNode FindOrCreateNode(NodePath path)
    {
      // The empty path stands for the client itself, which never enters _nodes.
      if (path == NodePath.Local)
        return this;
      lock (_nodes)
      {
        ZalsafenNode node = _nodes.Find(known => known.Path == path);
        if (node == null)
        {
          // Find and add run under one lock, so two threads asking for the same path get one node.
          node = new ZalsafenNode(path);
          _nodes.Add(node);
        }
        return node;
      }
    }

    /// <summary>
    /// A child of the port's host node with that address; a node that its host does not list
    /// stays out of Nodes.
    /// </summary>
    internal ZalsafenNode FindOrCreateNode(ZalsafenPort port, string address)
    {
      // Searches a locked snapshot, matching both parent path and address; a miss builds a new
      // node from the port.
      foreach (ZalsafenNode node in Nodes)
        if (node.Path.Parent == port.HostNode.Path && node.Address == address)
          return node;
      return new ZalsafenNode(port, address);
    }

    internal void FireStateChange(ZalsafenNode node, NodeState newState, NodeState oldState)
    {
      // The node is removed before the event, so handlers already see Nodes without it.
      if (newState == NodeState.Deleted)
      {
        lock (_nodes)
        {
          _nodes.Remove(node);
        }
      }
      if (OnStateChange != null)
        OnStateChange(node, newState, oldState);
    }

    /// <summary>
    /// The node's device list is read once; later devices come from the device create reports.
    /// </summary>
    public Device[] GetDevicesFromNode(ZalsafenNode node)
    {
      lock (_devices)
      {
        // The flag is read and set inside the _devices lock, so the native list is fetched once
        // even with concurrent callers. A device listed again only gets its status updated. For
        // example, the first call on a node with A and B returns both, and a later create report
        // for C adds C without a new list read.
        if (!node.InitDevListCreated)
        {
          bool created;
          foreach (util_ips.device_entry entry in util_ips.DeviceList(node))
            find_or_add(node, entry.name, entry.status, out created);
          node.InitDevListCreated = true;
        }
        return _devices.FindAll(dev => dev.HostNode == node).ToArray();
      }
    }

    /// <summary>
    /// Null when the node has no such device.
    /// </summary>
    public Device GetDevice(ZalsafenNode node, string name)
    {
      // Goes through GetDevicesFromNode, so the first lookup on a node triggers its device list
      // read.
      foreach (Device dev in GetDevicesFromNode(node))
        if (dev.Name == name)
          return dev;
      return null;
    }

    public Device FindDevice(ZalsafenNode node, string name)
    {
      return GetDevice(node, name);
    }

    /// <summary>
    /// The devices named "domain/...".
    /// </summary>
    public Device[] GetDevicesOfTypeFromNode(ZalsafenNode node, string domain)
    {
      // The slash is appended so "Safety" matches "Safety/Config" but not "SafetyX/Config".
      return Array.FindAll(GetDevicesFromNode(node), dev => dev.Name.StartsWith(domain + "/"));
    }

    private Device find_or_add(ZalsafenNode node, string name, uint status, out bool created)
    {
      // Status is overwritten for new and existing devices alike, keeping the last reported value.
      Device dev = _devices.Find(known => known.HostNode == node && known.Name == name);
      created = dev == null;
      if (created)
      {
        dev = new Device(node, name);
        _devices.Add(dev);
      }
      dev.Status = status;
      return dev;
    }

    private void on_device_created(ZalsafenNode node, string devname, bool isfixed, uint status)
    {
      bool created;
      Device dev;
      lock (_devices)
      {
        dev = find_or_add(node, devname, status, out created);
      }
      // Fires outside the lock and only for a new device; a repeated report just refreshes Status.
      if (created && OnDeviceCreate != null)
        OnDeviceCreate(dev);
    }

    private void on_param_changed(ZalsafenNode node, string devname, uint parno, double value, DateTime ts)
    {
      // May trigger the initial device list read; a report for an unknown device is dropped, and
      // every signal with that index gets the value and timestamp.
      Device dev = GetDevice(node, devname);
      if (dev != null)
        foreach (Signal signal in dev.Signals)
          if (signal.Index == parno)
            signal.InternalUpdate(value, ts);
    }

    private void on_signal_changed(util_ips.signal_data[] change_list)
    {
      // Groups changes by signal in report order, so each signal gets one bulk update; for example
      // reports a1, b1, a2 give a [a1, a2] and b [b1].
      Dictionary<Signal, List<SignalChange>> changes = new Dictionary<Signal, List<SignalChange>>();
      foreach (util_ips.signal_data data in change_list)
      {
        // Records whose server and handle match no Signal are skipped.
        Signal signal = Signal.FindSignal(data.server, data.handle);
        if (signal != null)
        {
          if (!changes.ContainsKey(signal))
            changes.Add(signal, new List<SignalChange>());
          changes[signal].Add(new SignalChange(data.value, data.timestamp));
        }
      }
      foreach (KeyValuePair<Signal, List<SignalChange>> change in changes)
        change.Key.InternalBulkUpdate(change.Value);
    }

    private void on_log_mcast(ZalsafenNode server, object mcast)
    {
      log_mcast msg = (log_mcast)mcast;
      if (OnLogMessage != null)
        OnLogMessage(server, new LogMessage((Log.Severity)msg.severity, msg.text));
    }

    private void on_elog_mcast(ZalsafenNode server, object mcast)
    {
      elog_mcast msg = (elog_mcast)mcast;
      if (OnElogMessage != null)
        OnElogMessage(server, new ElogMessage(msg.number, msg.text));
    }

    private void on_state_mcast(ZalsafenNode server, object mcast)
    {
      // A payload of 1 means Online and any other byte means Unavailable. SetState is only called
      // when the state differs, so repeated reports don't call it again.
      NodeState state = (byte)mcast == 1 ? NodeState.Online : NodeState.Unavailable;
      if (server.State != state)
        server.SetState(state);
    }
  }
}
