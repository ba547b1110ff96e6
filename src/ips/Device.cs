using System;
using System.Collections.Generic;

namespace zalsafen.ips
{
  /// <summary>
  /// A device of a node, with its signals and parameters.
  /// </summary>
  public class Device
  {
    private Signal[] _signals;

    /// <summary>
    /// The native handle, made on the first subscription.
    /// </summary>
    internal UInt16 _handle;

    internal Device(ZalsafenNode host_node, string name)
    {
      HostNode = host_node;
      Name = name;
    }

    public string Name { get; private set; }

    public ZalsafenNode HostNode { get; private set; }

    /// <summary>
    /// The node and name the device is addressed by.
    /// </summary>
    internal ZalsafenNode ipsHostNode
    {
      get { return HostNode; }
    }

    internal string ipsHostName
    {
      get { return Name; }
    }

    /// <summary>
    /// The last status reported for the device.
    /// </summary>
    internal UInt32 Status { get; set; }

    public bool ConfigStructureComplete
    {
      get { return (Status & 0x1) != 0; }
    }

    public XYCurve[] Curves { get; internal set; }

    public Signal[] Signals
    {
      get
      {
        lock (this)
        {
          if (_signals == null)
          {
            List<Signal> signals = new List<Signal>();
            foreach (util_ips.signal_info info in util_ips.SignalList(ipsHostNode, ipsHostName))
              signals.Add(new Signal(this, info.name, info.unit, info.signo) { Settable = info.settable });
            _signals = signals.ToArray();
          }
          return _signals;
        }
      }
    }

    /// <summary>
    /// Null when the device has no signal of that name.
    /// </summary>
    public Signal FindSignal(string name)
    {
      foreach (Signal signal in Signals)
        if (signal.Name == name)
          return signal;
      return null;
    }

    public DeviceConnectionInfo[] Connections
    {
      get { return util_ips.GetDeviceConnections(ipsHostNode, ipsHostName); }
    }

    internal double ReadSignal(uint index)
    {
      return util_ips.ReadSignal(ipsHostNode, ipsHostName, index);
    }

    /// <summary>
    /// A node that supports single point of control takes no writes while it is in manual mode. A
    /// write the controller refuses throws ZalsafenException.
    /// </summary>
    internal void WriteSignal(uint index, object value, DateTime? trig = null)
    {
      if (HostNode.HaveSupportForSinglePointOfControl() && HostNode.InManualMode())
        throw new ZalsafenSinglePointOfControlException(HostNode + " is in manual mode");
      if (!util_ips.WriteSignal(ipsHostNode, ipsHostName, index, IpsUnit.Convert(value), trig))
        util.ThrowZalsafenRes("write of " + Name + " value " + index + " refused");
    }

    internal void SubscribeSignal(Signal signal)
    {
      if (_handle == 0)
        _handle = util_ips.CreateDevice(ipsHostNode.RootId, ipsHostName);
      if (util_ips.SignalSubscribe(ipsHostNode.RootId, _handle, signal.Index, true))
      {
        signal.SubscribeActivated = true;
        signal.UpdateCurrentValue();
      }
    }
  }
}
