/*
 * Bridges a native zalsafen IPS library to .NET. A static constructor registers three native
 * callbacks once, and the device creations, parameter changes and signal changes that come back on
 * native threads are raised as static events. Device and parameter notifications are each queued
 * to the thread pool. Signal changes are appended to a shared list under a lock, and one
 * background thread drains that list and raises the changes in batches. The list queries run
 * through native callbacks that add into a managed list, which is found again through an integer
 * cookie from util.cookie_marshal and freed once the native call returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

using ABB.Robotics.Paint.Logging;

namespace zalsafen.ips
{
    /// <summary>
    /// Various IPS related functions and bits to simplify the stats/utility classes.
    /// Try to avoid including actual zalsafen structures in the exposed interface.
    /// </summary>
    internal class util_ips
    {
        /// <summary>
        /// Runs before the first use of any static member, so the callbacks and the delivery thread
        /// are set up before any list call or event subscription.
        /// </summary>
        static util_ips()
        {
            init_once();
        }

        /// <summary>
        /// Filled by Marshal.PtrToStructure from native memory in on_sig_change, so field order and
        /// types define the layout read from each native element; ftime holds a Windows FILETIME
        /// value.
        /// </summary>
        public struct signal_data
        {
            public readonly Byte server;
            public readonly UInt16 handle;
            public readonly Double value;
            /// <summary>
            /// Exposed only through timestamp, which converts it with DateTime.FromFileTime and so
            /// gives local time.
            /// </summary>
            readonly Int64 ftime;

            public DateTime timestamp
            {
                get { return DateTime.FromFileTime(ftime); }
            }
        }

        public struct device_entry
        {
            public readonly string name;
            public readonly bool fxdev;
            public readonly UInt32 status;

            /// <summary>
            /// dev_name arrives as a cstr, so a null native pointer gives a null name.
            /// </summary>
            internal device_entry(util.cstr dev_name, bool isfixed, UInt32 status)
            {
                name = dev_name;
                fxdev = isfixed;
                this.status = status;
            }
        }
        public class signal_info
        {
            public readonly string name;
            native.signal_info m_inner;

            /// <summary>
            /// True for both settable and read-only parameters; only the signal type counts as not
            /// a parameter.
            /// </summary>
            public bool is_param
            {
                get { return m_inner.type != native.signal_info.signal_type.signal; }
            }
            /// <summary>
            /// Only ro_param is excluded, so plain signals also report as settable.
            /// </summary>
            public bool settable
            {
                get { return m_inner.type != native.signal_info.signal_type.ro_param; }
            }

            public UInt32 signo
            {
                get { return m_inner.signo; }
            }
            public UInt32 unit
            {
                get { return m_inner.unit; }
            }
            public double value
            {
                get { return m_inner.value; }
            }
            public double dflt_val
            {
                get { return m_inner.dflt_val; }
            }
            public double min_val
            {
                get { return m_inner.min_val; }
            }
            public double max_val
            {
                get { return m_inner.max_val; }
            }

            internal signal_info(util.cstr signame, native.signal_info inner)
            {
                name = signame;
                m_inner = inner;
            }
        }
        public struct unit_info
        {
            public readonly UInt32 code;
            public readonly string text;
            public readonly TypeCode type;

            internal unit_info(UInt32 code, util.cstr text, native.unit_vt type)
            {
                this.code = code;
                this.text = text;
                // Maps the native value type to a TypeCode: vt_bool to Boolean, vt_long to Int32,
                // and any other value, including unknown ones, to Double.
                switch (type)
                {
                    case native.unit_vt.vt_bool: this.type = TypeCode.Boolean; break;
                    case native.unit_vt.vt_long: this.type = TypeCode.Int32; break;
                    default: this.type = TypeCode.Double; break;
                }
            }
        }

        public delegate void DeviceCreatedDelegate(ZalsafenNode node, string devname, Boolean isfixed, UInt32 status);
        public delegate void ParamChangedDelegate(ZalsafenNode node, string devname, UInt32 parno, Double value, DateTime ts);
        public delegate void SignalChangedDelegate(signal_data[] change_list);

        /// <summary>
        /// Event backing fields; add and remove are Synchronized, which for static accessors locks
        /// on the type, while raising uses ?. so the field is read once and a concurrent removal
        /// cannot null it mid-call.
        /// </summary>
        static DeviceCreatedDelegate device_created;
        public static event DeviceCreatedDelegate OnDeviceCreated
        {
            [MethodImpl(MethodImplOptions.Synchronized)] add { device_created += value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { device_created -= value; }
        }
        static ParamChangedDelegate param_changed;
        public static event ParamChangedDelegate OnParamChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)] add { param_changed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { param_changed -= value; }
        }
        static SignalChangedDelegate signal_changed;
        public static event SignalChangedDelegate OnSignalChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)] add { signal_changed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { signal_changed -= value; }
        }
        static void on_dev_create(IntPtr server, IntPtr devname, bool isfixed, UInt32 status)
        {
            /// Called on a random native thread. We throw the callback on the .Net pool.
            NodePath path = (NodePath)server;
            // The device name is copied to a managed string here, on the native thread, so the
            // queued work item never reads the native pointer after this callback returns.
            string deviceName = (string)(util.cstr)devname;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The node is looked up on the pool thread, and a handler added after queueing
                // still receives this notification because device_created is read only when the
                // item runs.
                device_created?.Invoke(ZalsafenClientNode.Instance.FindOrCreateNode(path), deviceName, isfixed, status);
            });
        }
        static void on_par_change(IntPtr server, IntPtr devname, UInt32 parno, double value, long ftime)
        {
            /// Called on a random native thread. We throw the callback on the .Net pool.
            NodePath path = (NodePath)server;
            string deviceName = (string)(util.cstr)devname;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // ftime is a FILETIME and becomes a local DateTime; as with device creation, each
                // change is its own work item, so handlers may run concurrently and out of order.
                param_changed?.Invoke(ZalsafenClientNode.Instance.FindOrCreateNode(path), deviceName, 
                        parno, value, DateTime.FromFileTime(ftime));
            });
        }
        /// <summary>
        /// Shared between on_sig_change, which appends under lock, and change_delivery_thread,
        /// which drains it under the same lock; the list itself serves as the lock object.
        /// </summary>
        static List<util_ips.signal_data> _changes;

        /// <summary>
        /// Auto-reset, so several Set calls before the delivery thread wakes collapse into one
        /// wake-up; nothing is lost because that wake-up drains the whole list.
        /// </summary>
        static AutoResetEvent _change_event;
        static void on_sig_change(IntPtr ptr, UInt32 element_count)
        {
            /// We batch up the changes and let the
            /// change_delivery_thread deliver them on a safer thread.
            ///
            /// Do NOT do anything slow or bad in this code.

            try
            {
                long p = (long)ptr;
                // Native elements lie back to back, so with stride s element i is read at ptr +
                // i*s; for element_count 3 the reads are at ptr, ptr+s and ptr+2s, and
                // element_count 0 adds nothing but still sets the event.
                int stride = Marshal.SizeOf(typeof(signal_data));
                lock (_changes)
                {
                    for (UInt32 i = 0; i < element_count; i++)
                    {
                        _changes.Add((signal_data)Marshal.PtrToStructure(new IntPtr(p), typeof(signal_data)));
                        p += stride;
                    }
                }
                // Signalled after the lock is released so the delivery thread can take the lock at
                // once.
                _change_event.Set();
            }
            catch (OutOfMemoryException)
            {
                Log.Msg(Log.Severity.FATAL, "on_sig_change", 
                    "Memory Exception: List size = {0}, element_count = {1}",
                    _changes != null ? _changes.Count : -1, element_count);
                // The failure is logged and then rethrown to the native caller.
                throw;
            }
        }
        /// <summary>
        /// Runs on the single background thread started by init_once, so OnSignalChanged handlers
        /// run one after another, and a slow handler makes later batches larger rather than
        /// dropping changes.
        /// </summary>
        static void change_delivery_thread()
        {
            /// Loop for ever.
            while (true)
            {
                // sleep until signal_change notification.
                _change_event.WaitOne();

                // extract the change batch.
                signal_data[] batch;
                // Copy and clear happen under one lock so no change is added between them; if a
                // Set arrives for items the previous drain already took, the next batch is an
                // empty array.
                lock (_changes)
                {
                    batch = _changes.ToArray();
                    _changes.Clear();
                }

                // dispatch the signal_changed event to all listeners.
                // we have to batch to prevent the event buffer - overwriting itself at higher trace rates.
                signal_changed?.Invoke(batch);
            }

        }
        /// <summary>
        /// The list and event are created and the delivery thread started before the callbacks are
        /// registered, because on_sig_change uses both as soon as native code calls it.
        /// </summary>
        static void init_once()
        {
            try
            {
                _changes = new List<signal_data>();
                _change_event = new AutoResetEvent(false);

                new Thread(new ThreadStart(change_delivery_thread)) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();

                native.dev_create_cb dev_create = new native.dev_create_cb(on_dev_create);
                native.par_change_cb par_change = new native.par_change_cb(on_par_change);
                native.sig_change_cb sig_change = new native.sig_change_cb(on_sig_change);

                /// Keep them references alive!!
                util.cookie_marshal.MakePtr(dev_create);
                // These cookies are never freed, so the three delegates stay reachable in the
                // cookie map for the life of the process and the native side can keep calling
                // them.
                util.cookie_marshal.MakePtr(par_change);
                util.cookie_marshal.MakePtr(sig_change);

                // A false result is logged but not thrown, so callers get no failure signal from
                // the static constructor.
                if (native.zalsafen_ips_initialize(dev_create, par_change, sig_change) == false)
                    util.LogZalsafenRes("zalsafen_ips_initialize() failed");
            }
            catch (Exception x)
            {
                // Any exception is logged and breaks into an attached debugger instead of escaping
                // the static constructor.
                util.LogException(x, true);
            }
        }

        /// <summary>
        /// The list is returned right after the native call, so this relies on every device_list_cb
        /// call arriving before zalsafen_device_list returns; a non-null result is an error text
        /// that is logged, and whatever entries arrived are still returned.
        /// </summary>
        public static device_entry[] DeviceList(ZalsafenNode host)
        {
            List<device_entry> list = new List<device_entry>();
            IntPtr cookie = util.cookie_marshal.MakePtr(list);
            /// Keep a reference alive
            native.device_list_cbd callback = new native.device_list_cbd(device_list_cb);
            IntPtr result = native.zalsafen_device_list(host, callback, cookie);
            // The delegate must stay reachable until zalsafen_device_list returns. This line marks that
            // point for the GC.
            GC.KeepAlive(callback);
            // Freed only after the call, since device_list_cb resolves the cookie back to the list
            // on each callback; a cookie freed earlier would make GetObject throw.
            util.cookie_marshal.FreePtr(cookie);
            util.LogZalsafenRes(result);
            return list.ToArray();
        }
        static void device_list_cb(IntPtr dev_name, bool fxdev, UInt32 status, IntPtr cookie)
        {
            // Resolves the integer cookie back to the list created by DeviceList.
            List<device_entry> list = util.cookie_marshal.GetObject(cookie) as List<device_entry>;
            list.Add(new device_entry(dev_name, fxdev, status));
        }

        public static signal_info[] SignalList(ZalsafenNode host, string devname)
        {
            List<signal_info> list = new List<signal_info>();
            IntPtr cookie = util.cookie_marshal.MakePtr(list);
            /// Keep a reference alive
            native.signal_list_cbd callback = new native.signal_list_cbd(signal_list_cb);
            // Same cookie pattern as DeviceList, with the device name passed as a cstr.
            IntPtr result = native.zalsafen_signal_list(host, (util.cstr)devname, callback, cookie);
            GC.KeepAlive(callback);
            util.cookie_marshal.FreePtr(cookie);
            util.LogZalsafenRes(result);
            return list.ToArray();
        }
        static void signal_list_cb(IntPtr signame, ref native.signal_info sig_info, IntPtr cookie)
        {
            List<signal_info> list = util.cookie_marshal.GetObject(cookie) as List<signal_info>;
            list.Add(new signal_info(signame, sig_info));
        }

        public static unit_info[] UnitList()
        {
            List<unit_info> list = new List<unit_info>();
            IntPtr cookie = util.cookie_marshal.MakePtr(list);
            /// Keep a reference alive
            native.unit_list_cbd callback = new native.unit_list_cbd(unit_list_cb);
            // The native result is not checked here, unlike the other list calls.
            native.zalsafen_unit_list(callback, cookie);
            GC.KeepAlive(callback);
            util.cookie_marshal.FreePtr(cookie);
            return list.ToArray();
        }
        static void unit_list_cb(UInt32 code, IntPtr text, native.unit_vt type, IntPtr cookie)
        {
            List<unit_info> list = util.cookie_marshal.GetObject(cookie) as List<unit_info>;
            list.Add(new unit_info(code, text, type));
        }

        public static double ReadSignal(ZalsafenNode host, string devname, UInt32 signo)
        {
            // The native call's return value is not checked; the result is whatever the call
            // leaves in value.
            double value = Double.NaN;
            native.zalsafen_read_signal(host, (util.cstr)devname, signo, out value);
            return value;
        }
        public static unsafe bool WriteSignal(ZalsafenNode host, string devname, UInt32 signo, double value, DateTime? trig)
        {
            // Without a trigger time a null pointer is passed in its place.
            if (trig.HasValue)
            {
                // ToFileTime turns the trigger time into a FILETIME whose address is passed; the
                // pointer is valid only during the call because ftime is a local.
                long ftime = trig.Value.ToFileTime();
                return native.zalsafen_write_signal(host, (util.cstr)devname, signo, ref value, new IntPtr(&ftime));
            }
            else
                return native.zalsafen_write_signal(host, (util.cstr)devname, signo, ref value, IntPtr.Zero);
        }
        public static UInt16 CreateDevice(Byte server, string devpath)
        {
            return native.zalsafen_find_or_create_device(server, (util.cstr)devpath);
        }

        public static DeviceConnectionInfo[] GetDeviceConnections(ZalsafenNode host, string devName)
        {
            List<DeviceConnectionInfo> list = new List<DeviceConnectionInfo>();
            IntPtr cookie = util.cookie_marshal.MakePtr(list);
            /// Keep a reference alive
            native.conn_list_cbd callback = new native.conn_list_cbd(on_zalsafen_conn_list);
            IntPtr result = native.zalsafen_conn_list(host, (util.cstr)devName, callback, cookie);
            GC.KeepAlive(callback);
            util.cookie_marshal.FreePtr(cookie);
            util.LogZalsafenRes(result);
            return list.ToArray();
        }
        private static void on_zalsafen_conn_list(IntPtr connectionName, IntPtr devName, UInt32 signo, IntPtr cookie)
        {
            List<DeviceConnectionInfo> list = util.cookie_marshal.GetObject(cookie) as List<DeviceConnectionInfo>;
            // signo is cast to int, so in an unchecked context values above Int32.MaxValue become
            // negative, for example 0xFFFFFFFF gives -1.
            list.Add(new DeviceConnectionInfo((string)(util.cstr)connectionName, (string)(util.cstr)devName, (int)signo));
        }

        public static bool SignalSubscribe(Byte server, UInt16 device, UInt32 signal, Boolean subscribe)
        {
            IntPtr ipr = native.zalsafen_signal_subscribe(server, device, signal, subscribe);
            util.LogZalsafenRes(ipr);
            // The native result is an error text pointer, so success is a null pointer; any text
            // is logged before false is returned.
            return ipr == IntPtr.Zero;
        }
    }
} /// end of zalsafen.ips namespace
