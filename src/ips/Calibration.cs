/*
 * Keeps one shared object per calibration, identified by node, calibration id and device name, and
 * updates it from multicast messages. Creating the first instance subscribes to those messages.
 * Each message then finds or creates the matching object, stores its state and progress, appends
 * report text and raises the static OnProgress event. A report not held locally is fetched from
 * the node when read, and Start and Cancel send control commands. DropNode forgets the
 * calibrations belonging to a node.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;


namespace zalsafen.ips
{
  /// <summary>
  /// Calibration instance of a calibrator
  /// </summary>
  public class Calibration
  {
    /// <summary>
    /// Each received message arrives in mcast_callback boxed as this struct, whose type is handed
    /// to the subscription in mcast_init.
    /// </summary>
    private struct mcast_data
    {
      public uint cal_id;
      public string device_name;
      public byte status;
      public float percent_done;
      public string report_text;
    }



    internal static Calibration find_or_create(ZalsafenNode node, uint cal_id, string device_name)
    {
      foreach (Calibration c in _calibrations)
      {
        // The device name matches without regard to case. A miss creates a new object, and its
        // constructor adds it to the shared list.
        if (ReferenceEquals(c._node, node) && c._cal_id == cal_id && 0 == string.Compare(c._device_name, device_name, true))
        {
          return c;
        }
      }

      return new Calibration(node, cal_id, device_name);
    }


    internal static void DropNode(ZalsafenNode node)
    {
      // Matches are gathered first and removed afterwards, because removing from a List inside its
      // foreach would throw.
      List<Calibration> to_remove = new List<Calibration>();

      foreach (Calibration c in _calibrations)
      {
        if (c._node.BelongsTo(node))
        {
          to_remove.Add(c);
        }
      }

      foreach (Calibration c in to_remove)
      {
        _calibrations.Remove(c);
      }

      Calibrator.DropNode(node);
    }


    private static void mcast_callback(ZalsafenNode server, object mcast)
    {
      mcast_data d = (mcast_data)mcast;
      Calibration c = find_or_create(server, d.cal_id, d.device_name);

      CalibrationState newState = (CalibrationState)d.status;
      // Only a step into Started from another state begins a fresh report, and repeated Started
      // messages keep appending to it. While no report is held, message text is dropped.
      if (CalibrationState.Started == newState &&
        CalibrationState.Started != c._state)
      {
        c._report = new StringBuilder();
      }

      c._state = newState;
      c._progress = d.percent_done;
      if (null != c._report)
      {
        c._report.Append(d.report_text);
      }

      if (null != _OnProgress)
      {
        _OnProgress(c);
      }
    }


    private static bool _initialized = false;


    private static void mcast_init()
    {
      if (!_initialized)
      {
        cmd.misc_mcast_subscribe(
          2,
          typeof(mcast_data),
          new cmd.mcast_delegate(mcast_callback));

        _initialized = true;
      }
    }


    public static event ChangedEventHandler<Calibration> OnProgress
    {
      // On static accessors, Synchronized locks on the Calibration type, so add and remove cannot
      // interleave.
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
         _OnProgress += value;
      }

      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
         _OnProgress -= value;
      }
    }

    public static Calibration[] GetCalibrations(Device device)
    {
      List<Calibration> calibrations = new List<Calibration>();

      foreach (Calibration c in _calibrations)
      {
        // The device name matches without regard to case, as in find_or_create.
        if (ReferenceEquals(c._node, device.HostNode) && 0 == string.Compare(c._device_name, device.Name, true))
        {
          calibrations.Add(c);
        }
      }

      return calibrations.ToArray();
    }


    private Calibration(ZalsafenNode node, uint cal_id, string device_name)
    {
      // The first construction subscribes to the multicast messages.
      mcast_init();

      _node = node;
      _cal_id = cal_id;
      _device_name = device_name;
      _state = CalibrationState.Unknown;
      _progress = 0.0f;

      _calibrations.Add(this);
    }

    
    public Device Device
    {
      get
      {
        return ZalsafenClientNode.Instance.GetDevice(_node, _device_name);
      }
    }

    public Calibrator Calibrator
    {
      get
      {
        return Calibrator.find_or_create(_node, _cal_id);
      }
    }


    public CalibrationState State
    {
      get
      {
        return _state;
      }
    }


    public float PercentDone
    {
      get
      {
        return _progress;
      }
    }


    public string Report
    {
      get
      {
        // With no report held, the text is fetched from the node. If that fails, the getter
        // returns an empty string and tries again on the next read.
        if (null == _report)
        {
          _report = get_old_report();
        }

        return ((null == _report) ? string.Empty : _report.ToString());
      }

      set
      {
        // The assigned value is ignored. An assignment only discards the held report, except while
        // Started, so the next read fetches it again.
        if (CalibrationState.Started != State)
        {
          _report = null;
        }
      }
    }


    private StringBuilder get_old_report()
    {
      object[] call_arg = { (byte)Calibrator.Subcmd.GetCalibrationReport, _cal_id, _device_name };
      object resultType = typeof(string);
      // resultType carries the expected type into cmd_exec and comes back holding the result.
      bool ok = Calibrator.cmd_exec(_node, (uint)Calibrator.Cmd.Control, call_arg, ref resultType);

      if (ok && null != resultType)
      {
        return new StringBuilder(resultType as string);
      }

      return null;
    }


    public CalibrationArgument[] GetArguments()
    {
      CalibrationArgument[] arguments = null;
      object[] call_arg = { (byte)Calibrator.Subcmd.GetArgumentInfo, _cal_id, _device_name };
      object resultType = typeof(CalibrationArgument[]);
      bool ok = Calibrator.cmd_exec(_node, (uint)Calibrator.Cmd.Control, call_arg, ref resultType);

      if (ok)
      {
        arguments = resultType as CalibrationArgument[];
      }

      return arguments;
    }


    public bool Start(float[] arguments)
    {
      object[] call_arg = { (byte)Calibrator.Subcmd.Start, _cal_id, _device_name };

      // Arguments follow subcommand, id and device name, so two values give a five-element call.
      if (null != arguments)
      {
        List<object> carg = new List<object>(call_arg);
        foreach(float t in arguments)
        {
          carg.Add(t);
        }
        call_arg = carg.ToArray();
      }

      // A null result from cmd.execute counts as success.
      return null == cmd.execute(_node, (int)Calibrator.Cmd.Control, call_arg);
    }


    public bool Cancel()
    {
      // This command carries the device name but no calibration id.
      object[] call_arg = { (byte)Calibrator.Subcmd.CancelCalibration, _device_name };

      return null == cmd.execute(_node, (int)Calibrator.Cmd.Control, call_arg);

    }


    private ZalsafenNode _node;
    private uint _cal_id;
    private string _device_name;
    private CalibrationState _state;
    private float _progress;
    private StringBuilder _report;


    private static List<Calibration> _calibrations = new List<Calibration>();
    private static ChangedEventHandler<Calibration> _OnProgress;
  }
}
