/*
 * Declares the P/Invoke entry points and callback signatures of the native library. Calls that can
 * fail return a pointer to an error C string, zero on success. The list calls report each record
 * through a callback and hand back the caller's cookie pointer unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace zalsafen
{
  /// <summary>
  /// The calls into the native zalsafen runtime. Strings in are C strings, strings out and errors
  /// are pointers to C strings (zero on success), and a node is its NodePath bytes.
  /// </summary>
  internal static class native
  {
    /// <summary>
    /// The runtime probes this name with platform prefixes and suffixes, such as zalsafen.dll on
    /// Windows or libzalsafen.so on Linux.
    /// </summary>
    private const string lib = "zalsafen";

    /// <summary>
    /// Filled in by the native side for each signal during zalsafen_signal_list. Its type separates
    /// signals from writable and read-only parameters, and value, default, min and max all arrive
    /// as doubles.
    /// </summary>
    public struct signal_info
    {
      public enum signal_type
      {
        signal,
        param,
        ro_param
      }

      public signal_type type;
      public UInt32 signo;
      public UInt32 unit;
      public double value;
      public double dflt_val;
      public double min_val;
      public double max_val;
    }

    /// <summary>
    /// The value kind each unit reports in zalsafen_unit_list.
    /// </summary>
    public enum unit_vt
    {
      vt_bool,
      vt_long,
      vt_double
    }

    /// <summary>
    /// A delegate handed to native code must stay referenced from managed code while native code
    /// may call it, or the garbage collector can reclaim it.
    /// </summary>
    public delegate void dev_create_cb(IntPtr server, IntPtr devname, bool isfixed, UInt32 status);
    public delegate void par_change_cb(IntPtr server, IntPtr devname, UInt32 parno, double value, long ftime);
    public delegate void sig_change_cb(IntPtr records, UInt32 count);
    public delegate void zalsafen_misc_mcast_cb(IntPtr server, int data_sz, IntPtr cookie);
    public delegate void device_list_cbd(IntPtr dev_name, bool fxdev, UInt32 status, IntPtr cookie);
    public delegate void signal_list_cbd(IntPtr signame, ref signal_info sig_info, IntPtr cookie);
    public delegate void unit_list_cbd(UInt32 code, IntPtr text, unit_vt type, IntPtr cookie);
    public delegate void conn_list_cbd(IntPtr connectionName, IntPtr devName, UInt32 signo, IntPtr cookie);

    /// <summary>
    /// A bool return without MarshalAs is marshalled as a four-byte Win32 BOOL.
    /// </summary>
    [DllImport(lib)]
    public static extern bool zalsafen_ips_initialize(dev_create_cb dev_create, par_change_cb par_change, sig_change_cb sig_change);

    [DllImport(lib)]
    public static extern IntPtr zalsafen_connect(sbyte[] address, out byte root_id);

    [DllImport(lib)]
    public static extern IntPtr zalsafen_disconnect(byte[] node);

    /// <summary>
    /// fmt describes args and rsp_fmt the layout written into rsp, in letter codes such as "uss" or
    /// "ib".
    /// </summary>
    [DllImport(lib)]
    public static extern IntPtr zalsafen_execute(byte[] node, int code, sbyte[] fmt, IntPtr[] args, sbyte[] rsp_fmt, IntPtr rsp, ref int rsp_len);

    [DllImport(lib)]
    public static extern void zalsafen_misc_mcast_subscribe(int code, sbyte[] fmt, zalsafen_misc_mcast_cb cb, IntPtr buffer, int size, IntPtr cookie);

    [DllImport(lib)]
    public static extern IntPtr zalsafen_device_list(byte[] node, device_list_cbd cb, IntPtr cookie);

    [DllImport(lib)]
    public static extern IntPtr zalsafen_signal_list(byte[] node, sbyte[] devname, signal_list_cbd cb, IntPtr cookie);

    [DllImport(lib)]
    public static extern void zalsafen_unit_list(unit_list_cbd cb, IntPtr cookie);

    [DllImport(lib)]
    public static extern IntPtr zalsafen_read_signal(byte[] node, sbyte[] devname, UInt32 signo, out double value);

    [DllImport(lib)]
    public static extern bool zalsafen_write_signal(byte[] node, sbyte[] devname, UInt32 signo, ref double value, IntPtr ftime);

    /// <summary>
    /// Takes only the root id byte, not a full path, and returns the handle Device stores, where
    /// Device treats 0 as not yet created.
    /// </summary>
    [DllImport(lib)]
    public static extern UInt16 zalsafen_find_or_create_device(byte server, sbyte[] devpath);

    [DllImport(lib)]
    public static extern IntPtr zalsafen_conn_list(byte[] node, sbyte[] devname, conn_list_cbd cb, IntPtr cookie);

    /// <summary>
    /// Addresses the device by root id and the handle from zalsafen_find_or_create_device;
    /// subscribe selects subscribing or not.
    /// </summary>
    [DllImport(lib)]
    public static extern IntPtr zalsafen_signal_subscribe(byte server, UInt16 device, UInt32 signal, bool subscribe);
  }
}
