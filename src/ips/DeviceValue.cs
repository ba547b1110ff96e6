/*
 * Holds a device signal's last value, refreshes it from the owning device on read, and writes
 * through the device on set.
 */
using System;


namespace zalsafen.ips
{
  /// <summary>
  /// value base features
  /// </summary>
  public class DeviceValue : SignalBase
  {
    protected override void InternalUpdate(object value)
    {
      m_value = value;
    }


    public override object Value
    {
      get
      {
        // With no subscription and index bit 128 clear, a value older than one second is reread
        // from the device; otherwise the cached value is returned.
        if (!SubscribeRequested && (Index & 128u) == 0)
        {
          if (Age.TotalMilliseconds > 1000)
          {
            InternalUpdate(Owner.ReadSignal(Index), DateTime.Now);
          }
        }

        return m_value;
      }

      set
      {
        if (!Settable)
        {
          throw new ZalsafenException(GetType().Name + " is not Settable");
        }

        Owner.WriteSignal(Index, value);
      }
    }



    protected DeviceValue(Device owner, string name, IpsUnit unit, uint index) : base(name, unit)
    {
      Owner = owner;
      Index = index;
    }



    private object m_value;

    internal const uint NoIndex = uint.MaxValue;
    public readonly Device Owner;
    internal readonly uint Index;
  }
}
