/*
 * Converts between managed values and the native command format: each value maps to a letter (b,
 * w, u, i, f, d, s), structs expand to their fields, and a single '+' marks a repeated array part.
 * Requests become a format plus one IntPtr per argument; responses are described by sample values,
 * encoded as a format for native code, and decoded from rsp_buf by walking the samples while
 * advancing one read position. Broadcast subscriptions reuse the same format and decoding, with
 * one pinned static buffer and one static native callback shared by all receivers.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace zalsafen
{
	public partial class cmd
	{
		/// <summary>
		/// Results that execute treats as normal outcomes and doesn't log.
		/// </summary>
		public const string false_return = "false returned";
		public const string cmd_not_found = "cmd not found";

    /// <summary>
    /// Receives the node that sent a broadcast and the decoded value.
    /// </summary>
    public delegate void mcast_delegate(ZalsafenNode server, object mcast);

		private static void add_fmt(System.Type type, ref string cmd_fmt)
		{
			// Once null, the format stays null, so one unsupported type rejects the whole format.
			if (cmd_fmt != null)
			{
				switch (Type.GetTypeCode(type))
				{
				case TypeCode.Byte:		cmd_fmt = cmd_fmt + 'b';	break;
				case TypeCode.UInt16:	cmd_fmt = cmd_fmt + 'w';	break;
				case TypeCode.UInt32:	cmd_fmt = cmd_fmt + 'u';	break;
				case TypeCode.Boolean:
				// bool goes to native code as a 32-bit integer.
				case TypeCode.Int32:	cmd_fmt = cmd_fmt + 'i';	break;
				case TypeCode.Single:	cmd_fmt = cmd_fmt + 'f';	break;
				case TypeCode.Double:	cmd_fmt = cmd_fmt + 'd';	break;
				case TypeCode.String:	cmd_fmt = cmd_fmt + 's';	break;
				// A null type, from a null argument, maps to TypeCode.Empty and lands here too.
				default:				cmd_fmt = null;				break;
				}
			}
		}

    private static string make_rspfmt(object cmd_arg)
    {
      string cmd_fmt = "";
      // No response gives an empty format; a response that yields no letters gives null, which
      // execute2 reports as illegal.
      if (cmd_arg != null)
        make_rspfmt(cmd_arg, ref cmd_fmt);
      return cmd_fmt;
    }

		private static void make_rspfmt(object cmd_arg, ref string cmd_fmt)
		{
			if (cmd_arg != null)
			{
				System.Type cmd_type = cmd_arg.GetType();

				if (cmd_type.IsPrimitive || cmd_type == typeof(string))
				{
					add_fmt(cmd_type, ref cmd_fmt);
				}
				else if (cmd_type.IsValueType)
				{
					// Each field type becomes a sample first, so an array field adds '+'. Worked:
					// minfo gives wwwws.
					FieldInfo[] fields = cmd_type.GetFields();

					foreach (FieldInfo field in fields)
					{
						object type_spec = response_normalize(field.FieldType);
						make_rspfmt(type_spec, ref cmd_fmt);
					}
				}
				else if (cmd_type.IsArray)
				{
					Array rsp_arr = (Array)cmd_arg;

					// Only one '+' per format: a second array, including one nested in the first,
					// rejects it. Worked: typeof(minfo[]) becomes a one-element minfo array and
					// gives +wwwws.
					if (cmd_fmt == null || cmd_fmt.Contains("+"))
						cmd_fmt = null;
					else
					{
						cmd_fmt += '+';

						foreach (object rsp in rsp_arr)
							make_rspfmt(rsp, ref cmd_fmt);
					}
				}
			}
			// Runs on every recursive call, so a step that leaves the format empty, such as a
			// struct without fields or a leading null, rejects it.
			if (String.IsNullOrEmpty(cmd_fmt))
				cmd_fmt = null;
		}

    /// <summary>
    /// Integers and bools go by value in the IntPtr slot. Float, double and string values go as the
    /// address of an array copy on the pinned heap, so a collection cannot move it, and that copy
    /// replaces the element in cmd_args so it stays referenced. Any unsupported element makes the
    /// result null.
    /// </summary>
    private static unsafe string make_request(object[] cmd_args, out IntPtr[] args)
    {
      args = null;
      string cmd_fmt = string.Empty;
      if (cmd_args != null)
      {
			  int  index, count = cmd_args.Length;
			  args = new IntPtr[count];
			  for (index = 0; index < count; index++)
			  {
				  // A null element has no type and rejects the request.
				  object cmd_arg = cmd_args[index];
				  Type cmd_type = cmd_arg != null ? cmd_arg.GetType() : null;

				  add_fmt(cmd_type, ref cmd_fmt);

				  switch (Type.GetTypeCode(cmd_type))
				  {
					  case TypeCode.Boolean:
						  // bool, byte, ushort, uint and int are passed by value in the slot.
						  args[index] = ((bool)cmd_arg) ? (IntPtr)1 : (IntPtr)0;
						  break;
					  case TypeCode.Byte:
						  args[index] = (IntPtr)(Byte)cmd_arg;
						  break;
					  case TypeCode.UInt16:
						  args[index] = (IntPtr)(UInt16)cmd_arg;
						  break;
					  case TypeCode.UInt32:
						  args[index] = (IntPtr)(UInt32)cmd_arg;
						  break;
					  case TypeCode.Int32:
						  args[index] = (IntPtr)(Int32)cmd_arg;
						  break;
					  case TypeCode.Single:
						  {
							  float[] single = GC.AllocateArray<float>(1, true);
							  single[0] = (float)cmd_arg;
							  fixed (float* pin = &single[0])
								  args[index] = (IntPtr)pin;
							  // Swapping in the pinned copy keeps it reachable through cmd_args,
							  // which execute2 holds with GC.KeepAlive; cmd_args is already a
							  // copy, so the caller's data is unchanged.
							  cmd_args[index] = single;
							  break;
						  }
					  case TypeCode.Double:
						  {
							  double[] single = GC.AllocateArray<double>(1, true);
							  single[0] = (double)cmd_arg;
							  fixed (double* pin = &single[0])
								  args[index] = (IntPtr)pin;
							  cmd_args[index] = single;
							  break;
						  }
					  case TypeCode.String:
						  {
							  sbyte[] bytes = (sbyte[])(util.cstr)((string)cmd_arg);
							  sbyte[] text = GC.AllocateArray<sbyte>(bytes.Length, true);
							  bytes.CopyTo(text, 0);
							  fixed (sbyte* pin = &text[0])
								  args[index] = (IntPtr)pin;
							  cmd_args[index] = text;
							  break;
						  }
					  default:
						  // Any other type makes the whole request illegal.
						  return null;
				  }
			  }
      }
			return cmd_fmt;
		}

		/// <summary>
		/// Reads four bytes at pos in machine byte order and advances pos by four; callers check
		/// bounds first.
		/// </summary>
		private static unsafe int get_int32(byte[] data, ref uint pos)
		{
			fixed (byte* pin = &data[pos])
			{
				pos += sizeof(Int32);
				return Marshal.ReadInt32((IntPtr)pin);
			}
		}

    /// <summary>
    /// Reads one value of the type at pos and advances pos. A struct is read field by field, an
    /// array element by element to the end of the data. Past the end, pos becomes uint.MaxValue.
    /// </summary>
    private static object get_rsp_val(Type type, rsp_buf buf, ref uint pos)
    {
      if (type == typeof(string))
      {
        // Strings are ASCII ending in a zero byte. Worked: bytes 'a', 'b', 0 at pos 0 give "ab"
        // and pos 3; with no terminator before data_len the read fails.
        int end = pos < buf.data_len ? Array.IndexOf(buf.data, (byte)0, (int)pos, buf.data_len - (int)pos) : -1;
        if (end < 0)
        {
          pos = uint.MaxValue;
          return null;
        }
        string text = System.Text.Encoding.ASCII.GetString(buf.data, (int)pos, end - (int)pos);
        pos = (uint)end + 1;
        return text;
      }
      if (type.IsArray)
      {
        Type item_type = type.GetElementType();
        System.Collections.ArrayList items = new System.Collections.ArrayList();
        // Reads items until the data is used up; a failed read sets pos to uint.MaxValue, which
        // ends the loop.
        while (pos < buf.data_len)
          items.Add(get_rsp_val(item_type, buf, ref pos));
        return items.ToArray(item_type);
      }
      if (!type.IsPrimitive)
      {
        // The struct is boxed, so SetValue changes the copy that is returned.
        object value = Activator.CreateInstance(type);
        foreach (FieldInfo field in type.GetFields())
          field.SetValue(value, get_rsp_val(field.FieldType, buf, ref pos));
        return value;
      }

      uint size;
      switch (Type.GetTypeCode(type))
      {
        case TypeCode.Byte:   size = 1; break;
        case TypeCode.UInt16: size = 2; break;
        case TypeCode.Double: size = 8; break;
        default:              size = 4; break;
      }
      // Worked: data_len 6 and pos 4 leave 2 bytes, too few for a double's 8, so the read fails.
      if (pos > buf.data_len || buf.data_len - pos < size)
      {
        pos = uint.MaxValue;
        return null;
      }
      switch (Type.GetTypeCode(type))
      {
        case TypeCode.Byte:    return buf.data[pos++];
        case TypeCode.UInt16:
          {
            ushort value = BitConverter.ToUInt16(buf.data, (int)pos);
            pos += 2;
            return value;
          }
        case TypeCode.UInt32:  return (uint)get_int32(buf.data, ref pos);
        case TypeCode.Int32:   return get_int32(buf.data, ref pos);
        case TypeCode.Boolean: return get_int32(buf.data, ref pos) != 0;
        case TypeCode.Single:
          {
            _float_union value = new _float_union();
            value.ival = get_int32(buf.data, ref pos);
            return value.fval;
          }
        case TypeCode.Double:
          {
            _double_union value = new _double_union();
            // C# evaluates left to right, so the first read is the low word; the uint cast stops
            // it from sign-extending over the high half.
            value.ival = (uint)get_int32(buf.data, ref pos) | ((long)get_int32(buf.data, ref pos) << 32);
            return value.fval;
          }
      }
      // Primitive types without a case, such as long or char, fail decoding.
      pos = uint.MaxValue;
      return null;
    }

    /// <summary>
    /// The address of the buffer's data, zero for no buffer.
    /// </summary>
    private static unsafe IntPtr get_ptr(rsp_buf buf)
    {
      if (buf == null)
        return IntPtr.Zero;
      // The address stays valid after fixed, since rsp_buf data lives on the pinned heap.
      fixed (byte* pin = &buf.data[0])
        return (IntPtr)pin;
    }

    /// <summary>
    /// Fills one sample: primitives and strings are replaced, structs boxed in rsp get their fields
    /// set, and each array slot is read as the runtime type of the value already in it, so every
    /// slot must hold a sample. Any other type fails.
    /// </summary>
    private static void append_response(rsp_buf buf, ref uint pos, ref object rsp)
    {
      Type rsp_type = rsp.GetType();

      if (rsp_type.IsPrimitive || rsp_type == typeof(string))
      {
        rsp = get_rsp_val(rsp_type, buf, ref pos);
      }
      else if (rsp_type.IsValueType)
      {
        foreach (FieldInfo field in rsp_type.GetFields())
          field.SetValue(rsp, get_rsp_val(field.FieldType, buf, ref pos));
      }
      else if (rsp_type.IsArray)
      {
        Array rsp_arr = (Array)rsp;
        for (int index = 0; index < rsp_arr.Length; index++)
          rsp_arr.SetValue(get_rsp_val(rsp_arr.GetValue(index).GetType(), buf, ref pos), index);
      }
      else
      {
        pos = uint.MaxValue;
        rsp = null;
      }
    }

    private static string make_response(rsp_buf buf, ref object rsp)
    {
      uint pos = 0;
      make_response(buf, ref pos, ref rsp);
      // Every byte must be consumed exactly. Worked: asking for an int when 8 bytes came back
      // leaves pos 4 and reports a larger response; a failed read leaves pos at uint.MaxValue and
      // reports a decode failure.
      if (pos != buf.data_len)
      {
        if (pos >= buf.data_len)
          return "response decode failed";
        return "response larger than asked for";
      }
      return null;
    }

    private static void make_response(rsp_buf buf, ref uint pos, ref object rsp)
    {
      if (rsp != null)
      {
        Array rsp_arr = rsp as Array;
        // A one-element array is a template for a repeated record: it is decoded as often as the
        // data allows, growing the array by one each time.
        if (rsp_arr != null && rsp_arr.Length == 1)
        {
          object item = rsp_arr.GetValue(0);
          if (item == null)
          {
            pos = uint.MaxValue;
            rsp = null;
            return;
          }
          Type item_type = item.GetType();
          if (buf.data_len == 0)
          {
            // No data gives an empty array of the sample's type.
            rsp = Array.CreateInstance(item_type, 0);
            item = null;
          }
          while (item != null)
          {
            append_response(buf, ref pos, ref item);
            rsp_arr.SetValue(item, rsp_arr.Length - 1);
            if (pos < buf.data_len)
            {
              // A fresh sample for the next record, so decoding doesn't overwrite the one just
              // stored.
              if (item_type.IsArray)
                item = ((Array)item).Clone();
              else if (item_type == typeof(string))
                item = string.Empty;
              else
                item = Activator.CreateInstance(item_type);

              // Worked: minfo is 8 bytes plus a string; 22 bytes holding two records with
              // 2-character names end the first record at pos 11, so the array grows to 2, and the
              // second record ends at 22.
              Array grown = Array.CreateInstance(item_type, rsp_arr.Length + 1);
              Array.Copy(rsp_arr, grown, rsp_arr.Length);
              rsp = rsp_arr = grown;
            }
            else
              item = null;
          }
          return;
        }
        append_response(buf, ref pos, ref rsp);
      }
    }

    private static object[] request_normalize(object cmd_arg)
    {
      Type cmd_type = cmd_arg.GetType();

      if (cmd_type.IsPrimitive || cmd_type == typeof(string))
        return new object[] { cmd_arg };

      if (cmd_type.IsValueType)
      {
        FieldInfo[] fields = cmd_type.GetFields();
        int count = fields.Length;
        // A struct without fields gives null, which execute1 reports as illegal.
        object[] result = count > 0 ? new object[count] : null;
        for (int index = 0; index < count; index++)
        {
          object value = fields[index].GetValue(cmd_arg);
          // Null string fields go as empty strings, since a null element would reject the request.
          if (value == null && fields[index].FieldType == typeof(string))
            value = string.Empty;
          result[index] = value;
        }
        return result;
      }

      object[] cmd_args = cmd_arg as object[];
      if (cmd_args != null)
        cmd_args = (object[])cmd_args.Clone();
      return cmd_args;
    }

    /// <summary>
    /// Turns a Type into a sample to fill: an array type becomes a one-element array, the
    /// repeated-record template, and other types a default instance or empty string. An array
    /// argument has each element normalized in place, so Types nested in the caller's array are
    /// replaced there.
    /// </summary>
    private static object response_normalize(object rsp_arg)
    {
      Type rsp_type = rsp_arg as Type;
      if (rsp_type != null)
      {
        if (rsp_type.IsArray)
        {
          rsp_type = rsp_type.GetElementType();
          Array rsp_arr = Array.CreateInstance(rsp_type, 1);
          if (rsp_type == typeof(string))
            rsp_arr.SetValue(string.Empty, 0);
          rsp_arg = rsp_arr;
        }
        else if (rsp_type == typeof(string))
          rsp_arg = string.Empty;
        else
          rsp_arg = Activator.CreateInstance(rsp_type);
      }
      else
      {
        Array rsp_arr = rsp_arg as Array;
        if (rsp_arr != null)
        {
          for (int index = 0; index < rsp_arr.Length; index++)
            rsp_arr.SetValue(response_normalize(rsp_arr.GetValue(index)), index);
        }
      }
      return rsp_arg;
    }

    /// <summary>
    /// These unions reinterpret the raw bits read from the buffer as float or double.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct _float_union { [FieldOffset(0)] public float fval; [FieldOffset(0)] public int ival; }
    [StructLayout(LayoutKind.Explicit)]
    private struct _double_union { [FieldOffset(0)] public double fval; [FieldOffset(0)] public long ival; }
    /// <summary>
    /// One receiver per subscription, found again in the callback through its cookie.
    /// </summary>
    private class mcast_receiver
    {
      public readonly static rsp_buf buffer = new rsp_buf();
      /// <summary>
      /// Pinned once, because native code writes later broadcasts into the buffer after subscribe
      /// returns. The handle is never freed.
      /// </summary>
      public readonly static IntPtr pinned_data = GCHandle.Alloc(buffer.data, GCHandleType.Pinned).AddrOfPinnedObject();
      /// <summary>
      /// The static field keeps the one delegate reachable while native code holds its pointer
      /// after subscribe returns.
      /// </summary>
      public static native.zalsafen_misc_mcast_cb zalsafen_misc_mcast_cb;
      private readonly mcast_delegate callback;
      private readonly Type multicast;

      public mcast_receiver(Type mcast, mcast_delegate cb)
      {
        if (zalsafen_misc_mcast_cb == null)
        {
          zalsafen_misc_mcast_cb = mcast_callback;
          util.cookie_marshal.MakePtr(zalsafen_misc_mcast_cb);
        }
        multicast = mcast;
        callback = cb;
      }

      private static void mcast_callback(IntPtr server, int data_sz, IntPtr cookie)
      {
        mcast_receiver obj = util.cookie_marshal.GetObject(cookie) as mcast_receiver;
        // Each broadcast decodes into a fresh sample built from the subscribed Type.
        object rsp = cmd.response_normalize(obj.multicast);

        // data_sz is the byte count native code wrote into the shared buffer.
        buffer.data_len = data_sz;
        string error_message = make_response(buffer, ref rsp);

        // On success the sender is looked up or created from its path; a decode failure is logged
        // and the callback isn't called.
        if (error_message == null)
          obj.callback(ZalsafenClientNode.Instance.FindOrCreateNode((NodePath)server), rsp);
        else
          util.LogException(new ZalsafenException(error_message), true);
      }
    }
    /// <summary>
    /// Fixed 2000-byte capacity, on the pinned heap because native code writes into it by address.
    /// data_len holds how many bytes of data are valid.
    /// </summary>
    private class rsp_buf
    {
      public readonly byte[] data;
      public int data_len;

      public rsp_buf()
      {
        data = GC.AllocateArray<byte>(2000, true);
        data_len = 0;
      }
    }

    public static void misc_mcast_subscribe(int code, Type mcast, mcast_delegate callback)
    {
      // The Type gives both the format sent to native code here and the shape each broadcast is
      // later decoded into.
      string mcast_fmt = make_rspfmt(response_normalize(mcast));

      if (mcast_fmt != null && callback != null)
      {
        mcast_receiver client = new mcast_receiver(mcast, callback);
        IntPtr client_ptr = util.cookie_marshal.MakePtr(client);

        // Every subscription shares the static callback and buffer; only the cookie tells
        // receivers apart.
        native.zalsafen_misc_mcast_subscribe(
          code, (sbyte[])(util.cstr)mcast_fmt, mcast_receiver.zalsafen_misc_mcast_cb, 
          mcast_receiver.pinned_data, mcast_receiver.buffer.data.Length, client_ptr);
      }
      else
        util.LogException(new ZalsafenException("misc-mcast ; invalid subscribe"), true);
    }
  }
}
