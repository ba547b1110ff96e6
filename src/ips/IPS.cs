/*
 * Gives one controller connection its own view of the shared ZalsafenClientNode.Instance. The
 * constructor attaches four handlers to the shared instance and then connects, and Dispose
 * detaches them and disconnects. Log, Elog and device-creation events are re-raised only when
 * their node belongs to MainNode, and state changes only when the node is MainNode itself. Device,
 * path, curve and calibrator queries pass MainNode to the shared instance or to helper classes,
 * and the Purger is built on first access.
 */
using System;
using System.Collections.Generic;
using System.Net;

using ABB.Robotics.Paint.Logging;

namespace zalsafen.ips {
	/// <summary>
	/// Wraps one controller connection on the shared ZalsafenClientNode.Instance and forwards only the
	/// events that belong to that connection. Dispose it to detach from the shared instance.
	/// </summary>
	public class IPS : IDisposable
  {
		/// <summary>
		/// Handlers go on the shared instance before Connect, so events raised while connecting
		/// reach this object; until Connect returns, MainNode is null, IsHostOrChildNode returns
		/// false and those log, Elog and device events are dropped.
		/// </summary>
		public IPS(IPAddress target)
		{
			ZalsafenClientNode.Instance.OnLogMessage += _client_OnLogMessage;

			ZalsafenClientNode.Instance.OnStateChange += _client_OnStateChange;
			ZalsafenClientNode.Instance.OnDeviceCreate += _client_OnDeviceCreate;
			ZalsafenClientNode.Instance.OnElogMessage += _client_OnElogMessage;

			Log.Msg(Log.Severity.COMMENT, target.ToString(), "Connecting to IPS @ {0}", target);

      MainNode = ZalsafenClientNode.Instance.Connect(target);
		}

		public IPAddress Address
		{
			get
			{
				// Parsed anew from the node's address string on every read; IPAddress.Parse throws
				// FormatException if that string is not an IP address.
				return IPAddress.Parse(MainNode.Address);
			}
		}

		public Device[] Devices
		{
			get
			{
				return ZalsafenClientNode.Instance.GetDevicesFromNode(MainNode);          
			}
		}

		public Purger Purger
		{
			get
			{
				// Created on first read and reused afterwards; the Purger constructor polls until
				// MainNode is Online and may wait up to 30 s for its device, so the first read can
				// be slow or throw.
				if (_purger == null)
				{
					_purger = new Purger(this);
				}
				return _purger;
			}
		}

    public string PathToIndexFiles
    {
      get
      {
        return FilePath.GetFrom(MainNode, FilePath.PathType.IndexPath);
      }
    }

		#region Event Handling

    public readonly ZalsafenNode MainNode;

		private event OnStateChangeDelegate _onStateChange;
		public event OnLogMessageDelegate OnLogMessage;
		public event OnElogMessageDelegate OnElogMessage;
		public event OnDeviceCreateDelegate OnDeviceCreate;

		public event OnStateChangeDelegate OnStateChange
		{
			add
			{
				_onStateChange += value;
			}
			remove
			{
				_onStateChange -= value;
			}
		}

    private void _client_OnLogMessage(ZalsafenNode node, LogMessage msg)
    {
      if (IsHostOrChildNode(node))
      {
        if (OnLogMessage != null)
          OnLogMessage(node, msg);
      }
    }

    private void _client_OnElogMessage(ZalsafenNode node, ElogMessage msg)
    {
      if (IsHostOrChildNode(node))
      {
        if (OnElogMessage != null)
          OnElogMessage(node, msg);
      }
    }

		private void _client_OnDeviceCreate(Device dev)
		{
			if (IsHostOrChildNode(dev.ipsHostNode))
			{
				if (OnDeviceCreate != null)
					OnDeviceCreate(dev);
			}
		}

		/// <summary>
		/// Unlike the other handlers, state changes pass only for MainNode itself, not for nodes
		/// that belong to it.
		/// </summary>
		private void _client_OnStateChange(ZalsafenNode node, NodeState newState, NodeState oldState)
		{
			if (node == MainNode)
			{
				if (_onStateChange != null)
					_onStateChange(node, newState, oldState);
			}
		}

		/// <summary>
		/// True when node.BelongsTo(MainNode) holds; false while MainNode is still null during
		/// construction.
		/// </summary>
		private bool IsHostOrChildNode( ZalsafenNode node )
		{
			if (MainNode != null)
			{
				if (node.BelongsTo( MainNode ))
					return true;
			}
			return false;
		}

		#endregion

    /// <summary>
    /// Detaches all four handlers before disconnecting, so events raised by the disconnect itself
    /// are no longer forwarded.
    /// </summary>
    public void Dispose()
    {
			ZalsafenClientNode.Instance.OnLogMessage -= _client_OnLogMessage;

			ZalsafenClientNode.Instance.OnStateChange -= _client_OnStateChange;
			ZalsafenClientNode.Instance.OnDeviceCreate -= _client_OnDeviceCreate;
			ZalsafenClientNode.Instance.OnElogMessage -= _client_OnElogMessage;
      ZalsafenClientNode.Instance.Disconnect(MainNode);
    }

    public Device GetDevice(string shortName)
    {
      return ZalsafenClientNode.Instance.GetDevice(MainNode, shortName);
    }

    public Device[] GetDevicesOfType(string domain)
    {
      return ZalsafenClientNode.Instance.GetDevicesOfTypeFromNode(MainNode, domain);
    }

    public override string ToString()
    {
      return "IPS:" + MainNode.FullAddress;
    }

    //============= XYC Curves ======================
    
    public IList<Device> GetXYCurveDevices()
    {
      return XYCurve.GetCurveOwnersFrom(MainNode);
    }

    //============= XYC Calibrators =================
    
    public Calibrator[] Calibrators
    {
      get
      {
        return Calibrator.GetCalibrators(MainNode);
      }
    }

    Purger _purger;
  }
}
