/*
 * Covers XY curve devices on one controller. Curves is indexed by curve number and has null where
 * a number has no curve. The step is derived from the range and the point count. The static
 * CurveChanged event follows sim_set_curve and sim_set_points, updating the same XYCurve objects
 * in place. The changing test restores both curves in finally for the later tests.
 */
using System.Collections.Concurrent;
using System.Net;
using Xunit;
using zalsafen.ips;

namespace zalsafen.Tests
{
  public class XYCurveTests
  {
    const string Address = "127.0.0.8";

    [Fact]
    public void Curve_devices_and_their_curves()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Device pump = Assert.Single(ips.GetXYCurveDevices());
        Assert.Equal("Pump1", pump.Name);
        XYCurve[] curves = pump.Curves;
        Assert.Equal(3, curves.Length);
        Assert.Null(curves[1]);
        Assert.Equal(new float[] { 0, 1, 2, 3, 4 }, curves[0].Points);
        // Step is the range divided by the number of intervals: from 0 to 10 with five points, 10
        // / 4 = 2.5. Curve 2, from 5 to 15 with two points, has a step of 10.
        Assert.Equal(2.5f, curves[0].Step);
        // ToString shows the curve number, then the minimum and maximum of X.
        Assert.Equal("{ 0 : 0 -> 10 }", curves[0].ToString());
        Assert.Equal(2, curves[2].CurveNo);
        Assert.Equal(new float[] { 5, 15, 10 }, new[] { curves[2].MinX, curves[2].MaxX, curves[2].Step });
      }
    }

    [Fact]
    public void CurveChanged_follows_the_controller()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        XYCurve[] curves = ips.GetXYCurveDevices()[0].Curves;
        ConcurrentQueue<XYCurve> changed = new ConcurrentQueue<XYCurve>();
        ChangedEventHandler<XYCurve> handler = curve => changed.Enqueue(curve);
        XYCurve.CurveChanged += handler;
        try
        {
          Assert.Equal(1, Plant.sim_set_curve(Address, "Pump1", 0, 2, 6, new float[] { 1, 2, 3 }, 3));
          // The event has already fired when the sim call returns, and it passes the same object
          // held in the array. The new range of 2 to 6 with three points gives a step of 2.
          Assert.Equal(new[] { curves[0] }, changed);
          Assert.Equal(new float[] { 2, 6, 2 }, new[] { curves[0].MinX, curves[0].MaxX, curves[0].Step });
          Assert.Equal(new float[] { 1, 2, 3 }, curves[0].Points);

          Assert.Equal(1, Plant.sim_set_points(Address, "Pump1", 2, new float[] { 7, 8, 9 }, 3));
          // sim_set_points replaces only the points, so curve 2 keeps its range.
          Assert.Equal(new[] { curves[0], curves[2] }, changed);
          Assert.Equal(new float[] { 5, 15 }, new[] { curves[2].MinX, curves[2].MaxX });
          Assert.Equal(new float[] { 7, 8, 9 }, curves[2].Points);
        }
        finally
        {
          // The static handler is removed first, so restoring the curves adds nothing to this
          // queue and nothing reaches later tests.
          XYCurve.CurveChanged -= handler;
          Plant.sim_set_curve(Address, "Pump1", 0, 0, 10, new float[] { 0, 1, 2, 3, 4 }, 5);
          Plant.sim_set_points(Address, "Pump1", 2, new float[] { 1, 1 }, 2);
        }
      }
    }
  }
}
