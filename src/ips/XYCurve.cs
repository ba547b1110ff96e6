/*
 * Exposes the XY curves that devices on a node hold, and keeps them current from server
 * multicasts. GetCurveOwnersFrom asks the node which devices own curves, attaches a curve array to
 * each device it finds, and returns those devices. Each curve fetches its own data when
 * constructed. It subscribes both multicast handlers once per process. The curve handlers find a
 * curve by device name and index through the device's Curves array, update its data and raise the
 * static CurveChanged event.
 */
using System.Collections.Generic;

namespace zalsafen.ips
{
    /// <summary>
    /// Wrapper for IPS CF XY Curves.
    /// </summary>
    public class XYCurve
    {
        #region Data structures

        const int XYCurveCommand = 261;

        // Same structure as on the IPS Server
#pragma warning disable 0169, 0649
        struct XYCurveInfo
        {
            public byte IdxMax;
            public byte IdxMask;
            public string DeviceName;
        }

        struct CurvePath
        {
            public string device_name;
            public byte index;
        }
		struct CurveData
		{
			public float MinX;
			public float MaxX;
			public float[] Points;
		}
		struct CurveMcast
		{
			public CurvePath path;
			public CurveData data;
		}
		struct PointMcast
		{
			public CurvePath path;
			public float[] Points;
		}
#pragma warning restore 0169, 0649
        #endregion


        #region Public interface

        public static event ChangedEventHandler<XYCurve> CurveChanged;
        
		CurveData _data;
		public float MinX {get{return _data.MinX;}}
		public float MaxX {get{return _data.MaxX;}}
		public float[] Points {get{return _data.Points;}}
		
		/// <summary>
		/// Spacing between neighbouring points, with the first point at MinX and the last at MaxX:
		/// 5 points from 0 to 10 give 4 intervals and a step of 2.5. With no points or one point it
		/// is NaN.
		/// </summary>
		public float Step 
		{
			get 
			{
				int pts = ( Points != null ) ? Points.Length - 1 : 0;
				
				return ( pts > 0 ) 
					? (MaxX - MinX) / pts
					: float.NaN;
			}
		}

        public override string ToString()
        {
        	return "{ "+CurveNo+" : "+MinX+" -> "+MaxX+" }";
        }
        #endregion


        #region Library interface

        internal static IList<Device> GetCurveOwnersFrom(ZalsafenNode node)
        {
            IList<Device> ret = new List<Device>();

            object value = typeof(XYCurveInfo[]);
            // Subcommand 2 asks for the whole table, one entry per device that owns curves.
            string err = cmd.execute(node, XYCurveCommand, (byte)2/*FullArray*/, ref value);
            if (err == null)
            {
                XYCurveInfo[] info_arr = value as XYCurveInfo[];
                foreach (XYCurveInfo info in info_arr)
                {
                    // Entries whose device this client does not know are skipped and are not
                    // returned.
                    Device dev = ZalsafenClientNode.Instance.GetDevice(node, info.DeviceName);
                    if (dev != null)
                    {
                        // Slots follow IdxMask bits: IdxMax 3 with mask 0b101 creates curves 0 and
                        // 2 and leaves slot 1 null, so readers of Curves must allow null slots.
                        XYCurve[] xy = new XYCurve[info.IdxMax];
                        for (int index = 0; index < xy.Length; index++)
                        {
                            int mask = 1 << index;
                            if ((info.IdxMask & mask) != 0)
                            {
                                xy[index] = new XYCurve(dev, index);
                            }
                        }
                        dev.Curves = xy;
                        ret.Add(dev);
                    }
                }
            }
            return ret;
        }

        #endregion


        #region Last effort to make this easy-to-use

		public int CurveNo { get { return _index; } }
		#endregion



		#region El generico

		static bool _initialized = false;
		readonly Device _owner;
		readonly int _index;
		
		/// <summary>
		/// Private, so curves are only created by GetCurveOwnersFrom. The data fetch needs _owner
		/// and _index, so it must come after they are set.
		/// </summary>
		XYCurve(Device owner, int index)
		{
			mcast_init();
			
			this._owner = owner;
			_index = index;
			
			GetCurveData(ref _data);
		}

		static void mcast_init()
		{
			if (!_initialized)
			{
				cmd.misc_mcast_subscribe(0, typeof(CurveMcast), new cmd.mcast_delegate(curve_mcast_callback));
				cmd.misc_mcast_subscribe(1, typeof(PointMcast), new cmd.mcast_delegate(point_mcast_callback));
				_initialized = true;
			}
		}

		/// <summary>
		/// A full update that replaces range and points together.
		/// </summary>
		static void curve_mcast_callback(ZalsafenNode node, object _mcast)
		{
			CurveMcast mcast = (CurveMcast)_mcast;
			XYCurve curve = lookup(node, ref mcast.path);
			if (curve != null)
			{
				curve._data = mcast.data;
				FireCurveChanged(curve);
			}
		}

		/// <summary>
		/// A points-only update: MinX and MaxX keep their previous values.
		/// </summary>
		static void point_mcast_callback(ZalsafenNode node, object _mcast)
		{
			PointMcast mcast = (PointMcast)_mcast;
			XYCurve curve = lookup(node, ref mcast.path);
			if (curve != null)
			{
				curve._data.Points = mcast.Points;
				FireCurveChanged(curve);
			}
		}

		/// <summary>
		/// Gives null when the device is unknown or has no curve array, and also for a slot whose
		/// mask bit was clear.
		/// </summary>
		static XYCurve lookup(ZalsafenNode node, ref CurvePath path)
		{
			Device dev = ZalsafenClientNode.Instance.GetDevice(node, path.device_name);
			XYCurve[] curves = (dev != null) ? dev.Curves : null;
			if (curves == null)
				return null;
			return curves[path.index];
		}

		void GetCurveData(ref CurveData data)
		{
			// Subcommand 3 reads one curve, identified by the owner's host name and the curve
			// index.
			object[] args = new object[] { (byte)3, _owner.ipsHostName, (byte)_index };
			object value = typeof(CurveData);
			string err = cmd.execute(_owner.ipsHostNode, XYCurveCommand, args, ref value);
			// On error the target is left as it was, so a new curve keeps zero range and null
			// Points.
			if (err == null)
				data = (CurveData)value;
		}

		static void FireCurveChanged(XYCurve curve)
		{
			if (CurveChanged != null)
				CurveChanged(curve);
		}
        #endregion El generico
	}
}
