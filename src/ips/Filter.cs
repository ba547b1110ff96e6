/*
 * Derives a smoothed value from a Signal. Exactly one Filter exists per signal, kept in a static
 * table under that table's lock. Each Filter listens to its signal's bulk change event and stores
 * the mean of each batch through the base class update, which also raises ValueChanged. Writing
 * Value throws.
 */
using System;
using System.Collections.Generic;

namespace zalsafen.ips
{
  /// <summary>
  /// The filtered value of a signal: the mean of each batch of changes, stamped with its last
  /// sample. It is not Settable.
  /// </summary>
  public class Filter : SignalBase
  {
    private static Dictionary<Signal, Filter> _filters = new Dictionary<Signal, Filter>();
    private object m_value;

    private Filter(Signal signal)
      : base(signal.Name, TypeCode.Double)
    {
      signal.ValueBulkChanged += on_bulk_changed;
    }

    public static Filter FindOrCreate(Signal signal)
    {
      lock (_filters)
      {
        Filter filter;
        // Lookup and insert share the lock, so concurrent callers for the same signal get one
        // Filter and one event subscription.
        if (!_filters.TryGetValue(signal, out filter))
        {
          filter = new Filter(signal);
          _filters.Add(signal, filter);
        }
        return filter;
      }
    }

    public override object Value
    {
      get { return m_value; }
      set { throw new ZalsafenException(GetType().Name + " is not Settable"); }
    }

    protected override void InternalUpdate(object value)
    {
      m_value = value;
    }

    private void on_bulk_changed(Signal sender, IList<SignalChange> changes)
    {
      // An empty batch leaves value and timestamp unchanged and avoids dividing by zero.
      if (changes.Count > 0)
      {
        double sum = 0;
        foreach (SignalChange change in changes)
          sum += change.Value;
        // For example values 1, 2 and 6 stamped t1 to t3 store 3.0 with t3, after conversion
        // through the unit.
        InternalUpdate(sum / changes.Count, changes[changes.Count - 1].Timestamp);
      }
    }
  }
}
