/*
 * Runs a numbered command on a node through the native zalsafen_execute call. execute logs every
 * message except success and the two plain results; execute1 turns the request and response
 * arguments into object arrays and sample values, and writes the decoded response back only on
 * success. execute2 builds the format strings, pins argument copies and a response buffer, and
 * decodes what native code wrote. A null result means success; any other string is an error
 * message.
 */
using System;

namespace zalsafen
{
  public partial class cmd
  {
    /// <summary>
    /// For commands with no response to read.
    /// </summary>
    public static string execute(ZalsafenNode host, int command_code, object request_arg)
    {
      object response_arg = null;
      return execute(host, command_code, request_arg, ref response_arg);
    }

    public static string execute(ZalsafenNode host, int command_code, object request_arg, ref object response_arg)
    {
      string msg = execute1(host, command_code, request_arg, ref response_arg);
      // Null is success; false_return and cmd_not_found are expected outcomes and aren't logged.
      if (msg != null && msg != false_return && msg != cmd_not_found)
      {
        util.LogZalsafenRes(msg);
      }
      return msg;
    }

    private static string execute1(ZalsafenNode host, int command_code, object request_arg, ref object response_arg)
    {
      object[] request = null;
      object response = null;
      if (request_arg != null)
      {
        // An argument that can't be expanded returns null, and the call ends with a message naming
        // its type.
        request = request_normalize(request_arg);
        if (request == null)
          return "illegal request arg : " + request_arg.GetType().ToString();
      }
      if (response_arg != null)
      {
        // A Type becomes a sample value to fill, so the caller may pass typeof(T) or typeof(T[]).
        response = response_normalize(response_arg);
        if (response == null)
          return "illegal response arg : " + response_arg.GetType().ToString();
      }
      string msg = execute2(host, command_code, request, ref response);
      // On failure the caller's response argument is left as it was.
      if (msg == null)
        response_arg = response;
      return msg;
    }

    private static string execute2(ZalsafenNode host, int cmd_code, object[] cmd_args, ref object rsp_args)
    {
      IntPtr[] args;
      // Also replaces float, double and string elements of cmd_args with pinned copies whose
      // addresses go into args.
      string cmd_fmt = make_request(cmd_args, out args);
      string rsp_fmt = make_rspfmt(rsp_args);
      if (cmd_fmt == null)
        return "illegal request args";
      if (rsp_fmt == null)
        return "illegal response args";

      // A buffer is made only when a response was asked for; rsp_len passes its capacity in and
      // comes back as the byte count written.
      rsp_buf buffer = rsp_fmt.Length > 0 ? new rsp_buf() : null;
      IntPtr rsp_ptr = get_ptr(buffer);
      int rsp_len = rsp_ptr != IntPtr.Zero ? buffer.data.Length : 0;

      IntPtr error = native.zalsafen_execute(
        (byte[])host, cmd_code, (sbyte[])(util.cstr)cmd_fmt, args,
        (sbyte[])(util.cstr)rsp_fmt, rsp_ptr, ref rsp_len);
      // Only raw addresses reach the native call, so these keep the pinned copies and the buffer
      // reachable until it returns.
      GC.KeepAlive(cmd_args);
      GC.KeepAlive(buffer);

      // The native call returns a message pointer; null means success, and only then is the buffer
      // decoded.
      string msg = (string)(util.cstr)error;
      if (msg == null && buffer != null)
      {
        buffer.data_len = rsp_len;
        msg = make_response(buffer, ref rsp_args);
      }
      return msg;
    }

    #region Test
    /// <summary>
    /// Record layout used by test: four ushorts then a string, giving the format wwwws.
    /// </summary>
    private struct minfo
    {
      public ushort major;
      public ushort minor;
      public ushort revision;
      public ushort build;
      public string name;
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static void test()
    {
      object var0 = new object[] { (ushort)0, (ushort)0, (ushort)0, (ushort)0, string.Empty };
      execute(ZalsafenClientNode.Instance, 255, (byte)0, ref var0);
      object var1 = new object[] { new object[] { (ushort)0, 
			(ushort)0, 	(ushort)0, 	(ushort)0, 	string.Empty	} };
      execute(ZalsafenClientNode.Instance, 255, (byte)0, ref var1);
      object var2 = new object[] { typeof(minfo) };
      execute(ZalsafenClientNode.Instance, 255, (byte)0, ref var2);
      object var3 = typeof(minfo[]);
      execute(ZalsafenClientNode.Instance, 255, (byte)0, ref var3);

      object var4 = typeof(int);
      execute(ZalsafenClientNode.Instance, 255, (byte)0, ref var4);

      minfo item = new minfo();
      // A Type as request is neither a primitive, a struct nor an object[], so it is refused as an
      // illegal request arg.
      execute(ZalsafenClientNode.Instance, 255, typeof(minfo));
      execute(ZalsafenClientNode.Instance, 255, item);
      execute(ZalsafenClientNode.Instance, 255, null);
    }
    #endregion
  }
}
