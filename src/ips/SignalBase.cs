using System;
using System.Collections.Generic;

namespace zalsafen.ips
{
  public delegate void ChangedEventHandler<T>(T sender);
  public delegate void ChangedBulkEventHandler<T>(T sender, IList<SignalChange> changes);

  /// <summary>
  /// One value of a signal as the controller reported it.
  /// </summary>
  public struct SignalChange
  {
    public readonly double Value;
    public readonly DateTime Timestamp;

    public SignalChange(double value, DateTime timestamp)
    {
      Value = value;
      Timestamp = timestamp;
    }
  }

  /// <summary>
  /// A named value with a unit, the time it was last updated and a change event.
  /// </summary>
  public abstract class SignalBase
  {
    private DateTime m_timestamp = DateTime.MinValue;
    protected readonly IpsUnit m_unit;

    protected SignalBase(string name, IpsUnit unit)
    {
      Name = name;
      m_unit = unit;
    }

    public string Name { get; private set; }

    public bool Settable { get; internal set; }

    public abstract object Value { get; set; }

    public TimeSpan Age
    {
      get { return DateTime.Now - m_timestamp; }
    }

    internal bool SubscribeRequested
    {
      get { return ValueChanged != null; }
    }

    public virtual event ChangedEventHandler<SignalBase> ValueChanged;

    protected abstract void InternalUpdate(object value);

    /// <summary>
    /// Keeps ts, stores the value as the unit's type (a bool signal holds a bool, an int signal an
    /// int) and raises ValueChanged.
    /// </summary>
    protected internal void InternalUpdate(object value, DateTime ts)
    {
      m_timestamp = ts;
      InternalUpdate(m_unit.Convert(IpsUnit.Convert(value)));
      ChangedEventHandler<SignalBase> handler = ValueChanged;
      if (handler != null)
        handler(this);
    }
  }
}
