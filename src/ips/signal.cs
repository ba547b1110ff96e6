/*
 * Represents one device signal. Adding a value or bulk handler asks the owning device to subscribe
 * it. A static map links each active subscription's key (server id and handle) to its signal, so
 * FindSignal can route incoming updates back to it. The map entry is rebuilt whenever
 * SubscribeActivated is set. Bulk updates apply the last change as the current value and then pass
 * the whole list to bulk handlers.
 */
using System;
using System.Collections.Generic;
using System.Text;

using ABB.Robotics.Paint.Logging;

namespace zalsafen.ips
{
    public class Signal : DeviceValue
    {
        /// <summary>
        /// Shared by all instances and guarded by locking the dictionary itself.
        /// </summary>
        private static Dictionary<long, Signal> _signal_map = new Dictionary<long, Signal>();
        #region Public Methods

        internal Signal(Device owner, string name, IpsUnit unit, uint index)
                : base(owner, name, unit, index)
        {
        }

        /// <summary>
        /// Filter for this signal.
        /// Produced value is updated internally and is NOT SYMMETRIC
        /// (i.e. it cannot be efficiently written by a user).
        /// </summary>
        public Filter Filter
        {
            // Gets the signal's filter from Filter.FindOrCreate on each read.
            get { return Filter.FindOrCreate(this); }
        }

        public void TrigSet(object value, DateTime trig)
        {
            this.Owner.WriteSignal(this.Index, value, trig);
        }

        public override event ChangedEventHandler<SignalBase> ValueChanged
        {
            // Every added handler asks the owner to subscribe again. Removing a handler does not
            // cancel the subscription here.
            add
            {
                base.ValueChanged += value;
                this.Owner.SubscribeSignal(this);
            }
            remove
            {
                base.ValueChanged -= value;
            }
        }
        event ChangedBulkEventHandler<Signal> _valueBulkChanged;
        public event ChangedBulkEventHandler<Signal> ValueBulkChanged
        {
            add
            {
                this._valueBulkChanged += value;
                Owner.SubscribeSignal(this);
            }
            remove
            {
                this._valueBulkChanged -= value;
            }
        }

        #endregion

        #region Internal parts
        /// <summary>
        /// With an empty list the current value is left alone, but bulk handlers are still called
        /// with the empty list.
        /// </summary>
        internal void InternalBulkUpdate(IList<SignalChange> changes)
        {
            if (changes.Count > 0)
            {
                // Update based on the last value
                SignalChange last = changes[changes.Count - 1];
                InternalUpdate(last.Value, last.Timestamp);
            }

            if (_valueBulkChanged != null)
                _valueBulkChanged(this, changes);
        }




        internal bool SubscribeRequested
        {
            // True when the base type requests a subscription or any bulk handler is attached.
            get { return base.SubscribeRequested || this._valueBulkChanged != null; }
        }

        bool _subscribe_activated;

        /// <summary>
        /// update the handle cache
        /// </summary>
        internal bool SubscribeActivated
        {
            get { return this._subscribe_activated; }
            set 
            {
                _subscribe_activated = value;
                // Indexes with bit 0x80 set are left out of the handle map.
                if ( (Index & 0x80) == 0 )
                {
                    // Only update the cache if it's not the register override index
                    this.UpdateHandleCache();
                }
            }
        }

        /// <summary>
        /// Zero means this signal has no entry in _signal_map.
        /// </summary>
        long _key = 0;

        void UpdateHandleCache()
        {
            try
            {
                lock (_signal_map)
                {
                    // The old entry is removed first, so reactivating or deactivating never leaves
                    // a stale key behind.
                    if (_key != 0)
                    {
                        _signal_map.Remove(_key);
                        _key = 0;
                    }

                    if (this.SubscribeActivated)
                    {
                        byte server_id = Owner.ipsHostNode.RootId;
                        ushort handle = Owner._handle;

                        // Server ids 0x00 and 0xFF, like a zero device handle, give no key, so
                        // such signals cannot be found by FindSignal.
                        switch (server_id)
                        {
                            case 0x00:
                                break;
                            case 0xFF:
                                break;
                            default:
                                // Example: server 2, device handle 0x100 and Index 3 give key
                                // 0x20103, which FindSignal(2, 0x103) looks up.
                                if (handle != 0)
                                    _key = (((long)server_id) << 16) | (long)(handle + (ushort)Index);
                                break;
                        }
                        if (_key != 0)
                            _signal_map.Add(_key, this);
                    }
                }

            }
            catch (Exception e)
            {
                // Errors, such as adding a key that is already mapped, are logged and not
                // rethrown, so the setter never throws.
                Log.Exception(e);
            }
        }

        internal static Signal FindSignal(byte server, ushort handle)
        {
            // Builds the key the same way as UpdateHandleCache, except that the handle passed in
            // already includes the signal index.
            long hkey = (((long)server) << 16) | handle;
            lock (_signal_map)
                return _signal_map.ContainsKey(hkey) ? _signal_map[hkey] : null;
        }




        #endregion //Internal parts

        internal void UpdateCurrentValue()
        {
            // Reads the raw value from the owner and converts it through the signal's unit before
            // storing it.
            this.InternalUpdate(this.m_unit.Convert(this.Owner.ReadSignal(this.Index)));
        }
    }
}
