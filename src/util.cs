/*
 * Shared helpers for the zalsafen wrapper. Error texts from native calls are logged or thrown,
 * with null meaning success. cstr converts between .NET strings, native null-terminated strings
 * and zero-terminated sbyte arrays. cookie_marshal maps objects to integer keys that are passed to
 * native code as pointers and resolved back in callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32.SafeHandles;

using ABB.Robotics.Paint.Logging;

namespace zalsafen
{
    internal class util
    {
        /// <summary>
        /// Zalsafen result code handling functions
        /// </summary>
        internal static void ThrowZalsafenRes(string message)
        {
            // Logs before throwing, so each thrown error also appears in the log; a null message
            // does neither.
            LogZalsafenRes(message);
            if (message != null)
                throw new ZalsafenException(message);
        }
        internal static void LogZalsafenRes(string message)
        {
            if (message != null)
                LogMessage.Send(Log.Severity.ERROR, "** zalsafen err ** : " + message);
        }
        internal static void LogZalsafenRes(IntPtr cstr)
        {
            // A null pointer converts to a null string, so a successful native result logs
            // nothing.
            LogZalsafenRes((string)((util.cstr)cstr));
        }

        /// <summary>
        /// General exception handling functions
        /// </summary>
        internal static void LogException(Exception ex, bool DbgBreak)
        {
            Log.Exception(ex);

            if (DbgBreak && Debugger.IsAttached)
                Debugger.Break();
        }

        /// <summary>
        /// String wrapper to handle conversions that avoiding the default marshal semantics.
        /// </summary>
        internal class cstr
        {
            private readonly String m_str;

            private cstr(String str) { m_str = str; }

            public static implicit operator String(cstr cstr) { return cstr.m_str; }
            public static implicit operator cstr(String str) { return new cstr(str); }
	        public static implicit operator cstr(IntPtr cptr)
	        {
		        unsafe
		        {
                    sbyte* cstr = (sbyte*)cptr;
		            // A null pointer yields a cstr holding null rather than throwing.
		            if((IntPtr)cstr != IntPtr.Zero)
			            return new cstr(new string(cstr));
		        }
		        return new cstr(null);
	        }
            public static implicit operator SByte[](cstr cstr)
	        {
                SByte[] rslt = null;
                if (cstr.m_str != null)
                {
                    // Example: "ab" gives {97, 98, 0}; characters outside ASCII become '?' from
                    // the ASCII encoder, and a null string gives a null array.
                    int len = cstr.m_str.Length;
                    rslt = new SByte[len + 1];
                    Buffer.BlockCopy(ASCIIEncoding.ASCII.GetBytes(cstr.m_str), 0, rslt, 0, len);
                    rslt[len] = 0;
                }
		        return rslt;
	        }
        }   // cstr

        /// <summary>
        /// Class helps to marshal arbitrary objects across native calls.
        /// </summary>
        internal class cookie_marshal
        {
            private static Dictionary<int, object> m_map = new Dictionary<int, object>();
            private static int m_key = 0;

            public static IntPtr MakePtr(object obj)
            {
                lock (m_map)
                {
                    // m_key is never reset, so keys keep rising from the last one used and a freed
                    // key below it is not reused; the first key handed out is 0, which is
                    // IntPtr.Zero.
                    while (m_map.ContainsKey(m_key))
                        ++m_key;
                    m_map.Add(m_key, obj);
                    return new IntPtr(m_key);
                }
            }
            public static object GetObject(IntPtr obj)
            {
                lock (m_map)
                {
                    // An unknown key throws KeyNotFoundException, so a callback whose cookie was
                    // already freed fails.
                    return m_map[(int)obj];
                }
            }
            public static void FreePtr(IntPtr obj)
            {
                lock (m_map)
                {
                    // Removing an absent key does nothing.
                    m_map.Remove((int)obj);
                }
            }
        }   // cookie_marshal
    }
} /// end of zalsafen namespace
