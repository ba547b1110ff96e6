using System.Collections.Generic;

namespace zalsafen.ips
{
  public enum CalibrationState
  {
    Unknown,
    Started,
    Completed,
    Cancelled
  }

  /// <summary>
  /// An argument that a calibration's Start takes. The public fields in field order give the
  /// response format "sfff".
  /// </summary>
  public struct CalibrationArgument
  {
    public string Name;
    public float Min;
    public float Max;
    public float Default;
  }

  /// <summary>
  /// A calibrator of a node; each device it calibrates has a Calibration.
  /// </summary>
  public class Calibrator
  {
    public enum Cmd
    {
      Control = 260
    }

    public enum Subcmd : byte
    {
      GetCalibrators,
      GetArgumentInfo,
      Start,
      GetCalibrationReport,
      CancelCalibration
    }

    /// <summary>
    /// The public fields in field order give the response format "uss".
    /// </summary>
    private struct calibrator_entry
    {
      public uint cal_id;
      public string name;
      public string device_name;
    }

    private static List<Calibrator> _calibrators = new List<Calibrator>();
    private readonly ZalsafenNode _node;
    private readonly uint _cal_id;

    private Calibrator(ZalsafenNode node, uint cal_id)
    {
      _node = node;
      _cal_id = cal_id;
      _calibrators.Add(this);
    }

    public string Name { get; private set; }

    /// <summary>
    /// One record a calibrator and device; each pair also makes its Calibration, so
    /// Calibration.GetCalibrations finds it.
    /// </summary>
    public static Calibrator[] GetCalibrators(ZalsafenNode node)
    {
      List<Calibrator> result = new List<Calibrator>();
      object response = typeof(calibrator_entry[]);
      if (cmd_exec(node, (uint)Cmd.Control, new object[] { (byte)Subcmd.GetCalibrators }, ref response))
      {
        foreach (calibrator_entry entry in (calibrator_entry[])response)
        {
          Calibrator calibrator = find_or_create(node, entry.cal_id);
          calibrator.Name = entry.name;
          Calibration.find_or_create(node, entry.cal_id, entry.device_name);
          if (!result.Contains(calibrator))
            result.Add(calibrator);
        }
      }
      return result.ToArray();
    }

    internal static Calibrator find_or_create(ZalsafenNode node, uint cal_id)
    {
      foreach (Calibrator c in _calibrators)
        if (ReferenceEquals(c._node, node) && c._cal_id == cal_id)
          return c;
      return new Calibrator(node, cal_id);
    }

    internal static void DropNode(ZalsafenNode node)
    {
      _calibrators.RemoveAll(c => c._node.BelongsTo(node));
    }

    /// <summary>
    /// True when cmd.execute returns null; result carries the expected type in and the reply out.
    /// </summary>
    internal static bool cmd_exec(ZalsafenNode node, uint code, object[] args, ref object result)
    {
      return null == cmd.execute(node, (int)code, args, ref result);
    }
  }
}
