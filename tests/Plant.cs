using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// The tests share one client and one simulated plant (test.sim), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zalsafen.Tests
{
  /// <summary>
  /// The stand-in's operator calls, through which a test acts as the plant.
  /// </summary>
  static class Plant
  {
    [DllImport("zalsafen")]
    public static extern int sim_set_value(string node, string device, uint signo, double value);

    [DllImport("zalsafen")]
    public static extern int sim_set_curve(string node, string device, int index, float min_x, float max_x, float[] points, int count);

    [DllImport("zalsafen")]
    public static extern int sim_set_points(string node, string device, int index, float[] points, int count);

    [DllImport("zalsafen")]
    public static extern int sim_log(string node, int severity, string text);

    [DllImport("zalsafen")]
    public static extern int sim_elog(string node, uint number, string text);

    [DllImport("zalsafen")]
    public static extern int sim_set_online(string node, int online);

    /// <summary>
    /// Asserts that the condition comes true within the timeout.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int timeout_ms = 5000)
    {
      Stopwatch watch = Stopwatch.StartNew();
      while (!condition())
      {
        Assert.True(watch.ElapsedMilliseconds < timeout_ms, "timed out");
        Thread.Sleep(10);
      }
    }
  }
}
