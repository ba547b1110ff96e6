/*
 * Finds the controller device named PurgeStatus on an IPS connection and exposes six of its
 * signals as typed properties and events, plus two PurgeSensor objects built on the same device.
 * Construction proceeds only when Safety reports a purge as existing. It then waits for MainNode
 * to be Online, finds the device either in the current list or through the connection's
 * device-creation event, maps the signals by name, and finally creates the sensors, which read
 * Device themselves. Each event attaches to its signal only while it has handlers, and properties
 * read the signal value on every access.
 */
using System;
using System.Threading;

using ABB.Robotics.Paint.Logging;

namespace zalsafen.ips
{
	public class Purger
	{
		/// <summary>
		/// Compared case-insensitively against device names in InitDevice and in the creation
		/// handler.
		/// </summary>
		private const string DEVICE_NAME = "PurgeStatus";
		/// <summary>
		/// Set by the creation handler so that InitDevice can stop waiting; created only when a
		/// purge exists.
		/// </summary>
		ManualResetEvent _deviceCreated;
    Signal _sigPurged;
    Signal _sigPurgeState;
    Signal _sigErrorCode;
    Signal _sigCfgTime;
    Signal _sigPurgeTimer;
    Signal _sigDualSensor;

    /// <summary>
    /// Null when no purge exists, since the constructor then skips creating them.
    /// </summary>
    public PurgeSensor PurgeSensor1 { get; private set; }
    public PurgeSensor PurgeSensor2 { get; private set; }

    #region Event Handling

    public delegate void Handler<TSender, TValue>(TSender sender, TValue value);
    public delegate void Handler<TValue>(TValue value);

    private event Handler<bool> _purgedChanged;
		private event Handler<PurgeState> _purgeStateChanged;
		private event Handler<int> _errorCodeChanged;
    private event Handler<int> _cfgTimeChanged;
    private event Handler<int> _purgeTimerChanged;
    private event Handler<bool> _dualSensorChanged;

    /// <summary>
    /// The first handler attaches to the signal without an immediate call; each later handler
    /// causes the whole chain, earlier handlers included, to be called at once with the current
    /// Purged value. The other five events follow this pattern.
    /// </summary>
    public event Handler<bool> PurgedChanged
		{
			add
			{
				if (_purgedChanged == null)
				{
					_purgedChanged += value;
					_sigPurged.ValueChanged += _sigPurged_ValueChanged;
				}
				else
				{
					_purgedChanged += value;
					_purgedChanged.Invoke(Purged);
				}
			}
			// When the last handler leaves, the signal subscription is dropped; the next add
			// attaches it again.
			remove
			{
				_purgedChanged -= value;
        if (_purgedChanged == null)
				{
					_sigPurged.ValueChanged -= _sigPurged_ValueChanged;
				}
			}
		}
		public event Handler<PurgeState> PurgeStateChanged
		{
			add
			{
				if (_purgeStateChanged == null)
				{
					_purgeStateChanged += value;
					_sigPurgeState.ValueChanged += _sigPurgeState_ValueChanged;
				}
				else
				{
					_purgeStateChanged += value;
					_purgeStateChanged.Invoke(PurgeState);
				}

			}
			remove
			{
				_purgeStateChanged -= value;
        if (_purgeStateChanged == null)
				{
					_sigPurgeState.ValueChanged -= _sigPurgeState_ValueChanged;
				}
			}
		}

		public event Handler<int> ErrorCodeChanged
		{
			add
			{
				if (_errorCodeChanged == null)
				{
					_errorCodeChanged += value;
					_sigErrorCode.ValueChanged += _sigErrorCode_ValueChanged;
				}
				else
				{
					_errorCodeChanged += value;
					_errorCodeChanged.Invoke(ErrorCode);
				}
			}
			remove
			{
				_errorCodeChanged -= value;
        if (_errorCodeChanged == null)
				{
					_sigErrorCode.ValueChanged -= _sigErrorCode_ValueChanged;
				}
			}
		}

		public event Handler<int> CfgTimeChanged
		{
			add
			{
        if (_cfgTimeChanged == null)
				{
					_cfgTimeChanged += value;
					_sigCfgTime.ValueChanged += _cfgTime_ValueChanged;
				}
				else
				{
					_cfgTimeChanged += value;
					_cfgTimeChanged.Invoke(CfgTime);
				}
			}
			remove
			{
				_cfgTimeChanged -= value;
				if (_cfgTimeChanged == null)
				{
					_sigCfgTime.ValueChanged -= _cfgTime_ValueChanged;
				}
			}
		}

		public event Handler<int> PurgeTimerChanged
		{
			add
			{
				if (_purgeTimerChanged == null)
				{
					_purgeTimerChanged += value;
					_sigPurgeTimer.ValueChanged += _sigPurgeTimer_ValueChanged;
				}
				else
				{
					_purgeTimerChanged += value;
					_purgeTimerChanged.Invoke(PurgeTimer);
				}
			}
			remove
			{
				_purgeTimerChanged -= value;
				if (_purgeTimerChanged == null)
				{
					_sigPurgeTimer.ValueChanged -= _sigPurgeTimer_ValueChanged;
				}
			}
		}

    public event Handler<bool> DualSensorChanged
		{
			add
			{
				if (_dualSensorChanged == null)
				{
					_dualSensorChanged += value;
					_sigDualSensor.ValueChanged += _sigDualSensor_ValueChanged;
				}
				else
				{
					_dualSensorChanged += value;
					_dualSensorChanged.Invoke(DualSensor);
				}
			}
			remove
			{
				_dualSensorChanged -= value;
				if (_dualSensorChanged == null)
				{
					_sigDualSensor.ValueChanged -= _sigDualSensor_ValueChanged;
				}
			}
		}
		
    void _sigPurged_ValueChanged(SignalBase sender)
		{
      if (sender == null) return;
      if (_purgedChanged != null) _purgedChanged((bool)sender.Value);
		}
		/// <summary>
		/// Unboxing to PurgeState works only if the value is boxed as the enum or as its underlying
		/// integer type; the setter writes an int.
		/// </summary>
		void _sigPurgeState_ValueChanged(SignalBase sender)
		{
      if (sender == null) return;
      if (_purgeStateChanged != null) _purgeStateChanged((PurgeState)_sigPurgeState.Value);
		}
		void _sigErrorCode_ValueChanged(SignalBase sender)
		{
      if (sender == null) return;
      if (_errorCodeChanged != null) _errorCodeChanged((int)sender.Value);
		}
    void _cfgTime_ValueChanged(SignalBase sender)
    {
      if (sender == null) return;
      if (_cfgTimeChanged != null) _cfgTimeChanged((int)sender.Value);
    }
    void _sigPurgeTimer_ValueChanged(SignalBase sender)
    {
      if (sender == null) return;
      if (_purgeTimerChanged != null) _purgeTimerChanged((int)sender.Value);
    }
    void _sigDualSensor_ValueChanged(SignalBase sender)
		{
      if (sender == null) return;
      if (_dualSensorChanged != null) _dualSensorChanged((bool)sender.Value);
		}

		#endregion

    public bool Purged
    {
      get
      {
        return (bool)_sigPurged.Value;
      }
			private set
			{
				_sigPurged.Value = value;
			}
    }

    public PurgeState PurgeState
    {
      get
      {
        return (PurgeState)_sigPurgeState.Value;
      }
			private set
			{
				_sigPurgeState.Value = (int)value;
			}
    }

    public int ErrorCode
    {
      get
      {
        return (int)_sigErrorCode.Value;
      }
      // Unlike Purged, PurgeState and DualSensor, this setter is public and writes the signal
      // value straight through.
      set
      {
        _sigErrorCode.Value = value;
      }
    }

    public int CfgTime
    {
      get
      {
        return (int)_sigCfgTime.Value;
      }
      set
      {
        _sigCfgTime.Value = value;
      }
    }

		public int PurgeTimer
    {
      get
      {
        return (int)_sigPurgeTimer.Value;
      }
      set
      {
        _sigPurgeTimer.Value = value;
      }
    }

		public bool DualSensor
    {
      get
      {
        return (bool)_sigDualSensor.Value;
      }
			private set
			{
				_sigDualSensor.Value = value;
			}
    }

		#region Constructor

		/// <summary>
		/// The device must be found before InitSignals runs, and both must finish before the
		/// sensors are built, because the sensors scan Device in their own constructors; if the
		/// device never appears, the exception from InitDevice leaves the constructor.
		/// </summary>
		public Purger(IPS ips)
    {
			_ips = ips;
			if (IsPurgeExisting == Existing.True)
			{
				_deviceCreated = new ManualResetEvent(false);
				InitDevice();
				InitSignals();
				PurgeSensor1 = new PurgeSensor(this, 1);
				PurgeSensor2 = new PurgeSensor(this, 2);
			}
			else
			{
				// In this branch Device, all six signals and both sensors remain null.
				Log.Msg(Log.Severity.CRITICAL, "No purge exists! IsPurgeExisting returned: " + IsPurgeExisting.ToString());
			}
    }

		#endregion

    public Existing IsPurgeExisting
    {
      get
      {
        return Safety.IsPurgeExisting(_ips.MainNode);
      }
    }

		private IPS _ips;

    internal zalsafen.ips.Device Device { get; set; }

    private void InitDevice()
    {
      try
      {
        // Polls every 100 ms on the calling thread, with no timeout, and continues only after the
        // node reports Online.
        while (!_ips.MainNode.State.Equals(NodeState.Online))
        {
          System.Threading.Thread.Sleep(100);
        }
        _ips.OnDeviceCreate += _ips_OnDeviceCreate;
        var devs = _ips.Devices;
        // A device already in the list is taken directly; the return still runs the finally block,
        // which detaches the handler.
        if (devs != null && devs.Length > 0)
        {
          foreach (var dev in devs)
          {
            if (dev.Name.Equals(DEVICE_NAME, StringComparison.OrdinalIgnoreCase))
            {
              this.Device = dev;
              return;
            }
          }
        }
        // If the device is not listed yet, this waits up to 30 s for the controller to announce
        // it; the listener is attached before the list is read, so no announcement falls between.
        // On timeout this throws. Exceptions in this method are logged and passed on.
        if (this.Device == null)
        {
          if (!_deviceCreated.WaitOne(30000))
            throw new ZalsafenException("No " + DEVICE_NAME + " device on " + _ips.MainNode);
        }
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        throw;
      }
      finally
      {
        // Runs on every exit, whether the device was found, the wait timed out or a call failed,
        // so a later creation event no longer changes Device.
        _ips.OnDeviceCreate -= _ips_OnDeviceCreate;
      }
    }

    /// <summary>
    /// Device is assigned before Set, so InitDevice sees the device once WaitOne returns true.
    /// </summary>
    void _ips_OnDeviceCreate(Device dev)
    {
      if (dev.Name.Equals(DEVICE_NAME, StringComparison.OrdinalIgnoreCase))
      {
        this.Device = dev;
        _deviceCreated.Set();
      }
    }

		private void InitSignals()
		{
			// Names match exactly and case-sensitively. A signal not listed leaves its field null,
			// and if two signals share a name the later one wins, unlike PurgeSensor, which keeps
			// the first match.
			foreach (var sgn in Device.Signals)
			{
				switch (sgn.Name)
				{
					case "PURGED_OK":
						_sigPurged = sgn;
						break;
					case "PurgeState":
            _sigPurgeState = sgn;
						break;
					case "ErrorCode":
            _sigErrorCode = sgn;
						break;
					case "CfgTime":
            _sigCfgTime = sgn;
						break;
					case "PurgeTimer":
            _sigPurgeTimer = sgn;
						break;
					case "DUAL_SENSOR":
            _sigDualSensor = sgn;
						break;
				}
			}

		}
  }
}
