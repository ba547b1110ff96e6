/*
 * Describes the value type and optional text of a unit, obtained by implicit conversion from a
 * TypeCode or from a uint code looked up in a table loaded once from util_ips.UnitList(), and
 * converts doubles into that type.
 */
using System;
using System.Collections.Generic;

using ABB.Robotics.Paint.Logging;

namespace zalsafen.ips
{
  public class IpsUnit
  {
    public readonly string Text = null;
    private readonly TypeCode m_type;

    public static implicit operator IpsUnit(TypeCode type)
    {
      return new IpsUnit(type, null);
    }
    /// <summary>
    /// The table is filled under the lock on first use; an unknown code yields the shared Double
    /// unit with null Text instead of throwing.
    /// </summary>
    public static implicit operator IpsUnit(uint code)
    {
      lock (m_units)
      {
        if (m_units.Count == 0)
        {
          util_ips.unit_info[] lst = util_ips.UnitList();
          foreach (util_ips.unit_info unit_info in lst)
          {
            m_units.Add(unit_info.code, new IpsUnit(unit_info.type, unit_info.text));
          }
        }
      }
      if (!m_units.ContainsKey(code))
        return m_dummy;
      return m_units[code];
    }

    //------------------------------------------
    public static double Convert(object value)
    {
      return (double)System.Convert.ChangeType(value, TypeCode.Double);
    }

    //------------------------------------------
    public object Convert(double v)
    {
      // For Int32 units out-of-range values clamp first, e.g. 3e9 gives int.MaxValue and so does
      // positive infinity; NaN, infinities for other types and failed conversions (logged) return
      // null.
      object result = null;
      try
      {
        if (TypeCode.Int32 == m_type)
        {
          if (v < int.MinValue)
            return int.MinValue;
          if (int.MaxValue < v)
            return int.MaxValue;
        }
        result = double.IsNaN(v) || double.IsInfinity(v) ? null :
          System.Convert.ChangeType(v, m_type);
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
      }
      return result;
    }

    //--------------------------------------------
    private IpsUnit(TypeCode type, string text)
    {
      m_type = type;
      this.Text = text;
    }
    public TypeCode UnitTypeCode { get { return m_type; } }

    static Dictionary<uint, IpsUnit> m_units = new Dictionary<uint, IpsUnit>();
    static IpsUnit m_dummy = TypeCode.Double;
  }
}
