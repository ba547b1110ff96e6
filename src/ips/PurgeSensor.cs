/*
 * Exposes one purge sensor of a Purger as four signals found by name on the Purger's device: max,
 * min and flow as bools and the sensor's OK flag as Status. Each public event subscribes to its
 * signal only while it has handlers and turns the signal's boxed value into a typed callback. The
 * Purger must already hold its Device when a sensor is built, because InitSignals reads it in the
 * constructor; signals that are not found stay null.
 */
using System;

using ABB.Robotics.Paint.Logging;

namespace zalsafen.ips
{
  public class PurgeSensor
  {
    Purger _purger = null;

    public int Index { get; private set;} // 1 or 2

    Signal _sigMax = null;
    Signal _sigMin = null;
    Signal _sigFlow = null;
    Signal _sigStatus = null;

    public delegate void Handler<TValue>(TValue value);
    
    #region Event Handling

    private event Handler<bool> _maxChanged;
    private event Handler<bool> _minChanged;
    private event Handler<bool> _flowChanged;
    private event Handler<Status> _statusChanged;

    /// <summary>
    /// The first handler attaches this sensor to the signal and gets no immediate call; each later
    /// handler triggers an immediate call of the whole chain with the current Max, so handlers
    /// added earlier are called again too. MinChanged, FlowChanged and StatusChanged follow the
    /// same pattern.
    /// </summary>
    public event Handler<bool> MaxChanged
    {
      add
      {
        if (_maxChanged == null)
        {
          _maxChanged += value;
          _sigMax.ValueChanged += _sigMax_ValueChanged;
        }
        else
        {
          _maxChanged += value;
          _maxChanged.Invoke(Max);
        }
      }
      // Detaches from the signal once the last handler is gone, so an idle sensor holds no
      // subscription; the next add attaches again.
      remove
      {
        _maxChanged -= value;
        if (_maxChanged == null)
        {
          _sigMax.ValueChanged -= _sigMax_ValueChanged;
        }
      }
    }
    /// <summary>
    /// Null senders are ignored; the value is unboxed as bool, so a signal carrying another type
    /// throws InvalidCastException here.
    /// </summary>
    void _sigMax_ValueChanged(SignalBase sender)
    {
      if (sender == null) return;
      if (_maxChanged != null) _maxChanged((bool)sender.Value);
    }

    public event Handler<bool> MinChanged
    {
      add
      {
        if (_minChanged == null)
        {
          _minChanged += value;
          _sigMin.ValueChanged += _sigMin_ValueChanged ;
        }
        else
        {
          _minChanged += value;
          _minChanged.Invoke(Min);
        }
      }
      remove
      {
        _minChanged -= value;
        if (_minChanged == null)
        {
          _sigMin.ValueChanged -= _sigMin_ValueChanged;
        }
      }
    }
    void _sigMin_ValueChanged(SignalBase sender)
    {
      if (sender == null) return;
      if (_minChanged != null) _minChanged((bool)sender.Value);
    }

    public event Handler<bool> FlowChanged
    {
      add
      {
        if (_flowChanged == null)
        {
          _flowChanged += value;
          _sigFlow.ValueChanged += _sigFlow_ValueChanged;
        }
        else
        {
          _flowChanged += value;
          _flowChanged.Invoke(Flow);
        }
      }
      remove
      {
        _flowChanged -= value;
        if (_flowChanged == null)
        {
          _sigFlow.ValueChanged -= _sigFlow_ValueChanged;
        }
      }
    }
    void _sigFlow_ValueChanged(SignalBase sender)
    {
      if (sender == null) return;
      if (_flowChanged != null) _flowChanged((bool)sender.Value);
    }

    public event Handler<Status> StatusChanged
    {
      add
      {
        if (_statusChanged == null)
        {
          _statusChanged += value;
          _sigStatus.ValueChanged += _sigStatus_ValueChanged;
        }
        else
        {
          _statusChanged += value;
          _statusChanged.Invoke(Status);
        }
      }
      remove
      {
        _statusChanged -= value;
        if (_statusChanged == null)
        {
          _sigStatus.ValueChanged -= _sigStatus_ValueChanged;
        }
      }
    }
    /// <summary>
    /// The raw bool maps to Status the same way as the Status getter: true gives OK, false gives
    /// NotOK.
    /// </summary>
    void _sigStatus_ValueChanged(SignalBase sender)
    {
      if (sender == null) return;
      if (_statusChanged != null)
      {
        if ((bool)sender.Value) _statusChanged(Status.OK);
        else _statusChanged(Status.NotOK);
      }
    }

    #endregion

    public bool Max
    {
      get
      {
        // Reads the signal's current value on each access; nothing is cached in this class.
        return (bool)_sigMax.Value;
      }
			private set
			{
				_sigMax.Value = value;
			}
    }

    public bool Min
    {
      get
      {
        return (bool)_sigMin.Value;
      }
			private set
			{
				_sigMin.Value = value;
			}
    }

    public bool Flow
    {
      get
      {
        return (bool)_sigFlow.Value;
      }
			private set
			{
				_sigFlow.Value = value;
			}
    }
    
		public Status Status
		{
			get
			{
				if ((bool)_sigStatus.Value)
				{
					return ips.Status.OK;
				}
				else
				{
					return ips.Status.NotOK;
				}
			}
			private set
			{
				// according to definition in IPS param (USEAS PURGE SENSOR), 
				// value (bool) == false is NOK and true is OK
				_sigStatus.Value = (value == ips.Status.OK);
			}
		}

    /// <summary>
    /// Index must be set before InitSignals, because every signal name it searches for is built
    /// from it.
    /// </summary>
    public PurgeSensor(Purger purger, int index)
    {
      _purger = purger;
      this.Index = index;
			InitSignals();
    }

		/// <summary>
		/// Scans the Purger device's signals once; for index 2 it looks for 2P1MAX, 2P2MIN, 2P3FLOW
		/// and Purge_sensor2_ok with exact, case-sensitive matches. Each field keeps the first
		/// matching signal, and its null check skips later duplicates.
		/// </summary>
		private void InitSignals()
    {
      foreach (var sgn in _purger.Device.Signals)
      {
        if (_sigMax == null)
        {
          if (sgn.Name.Equals(string.Format("{0}P1MAX", this.Index.ToString())))
          {
            _sigMax = sgn;
            continue;
          }
        }
        if (_sigMin == null)
        {
          if (sgn.Name.Equals(string.Format("{0}P2MIN", this.Index.ToString())))
          {
            _sigMin = sgn;
            continue;
          }
        }
        if (_sigFlow == null)
        {
          if (sgn.Name.Equals(string.Format("{0}P3FLOW", this.Index.ToString())))
          {
            _sigFlow = sgn;
            continue;
          }
        }
        if (_sigStatus == null)
        {
          if (sgn.Name.Equals(string.Format("Purge_sensor{0}_ok", this.Index.ToString())))
          {
            _sigStatus = sgn;
            continue;
          }
        }
      }
    }
  }
}
