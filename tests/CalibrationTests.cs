/*
 * Covers the calibration features of one simulated controller: which calibrators exist and which a
 * device offers, the argument ranges, starting and cancelling runs, progress reports, re-reading a
 * report and disposal. Find picks one calibration by calibrator name and device name. Run is the
 * shared driver: it subscribes to the static OnProgress event, starts the calibration, polls until
 * a completed report arrives and then unsubscribes. Every test except the last opens its own
 * connection in a using block. The disposal test disposes its connection itself so that it can
 * query the dropped calibrations afterwards.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Xunit;
using zalsafen.ips;

namespace zalsafen.Tests
{
  public class CalibrationTests
  {
    const string Address = "127.0.0.7";

    /// <summary>
    /// The first assert makes a connection with no calibrators fail here rather than inside Single,
    /// which throws when the device has no calibration with that calibrator name or has more than
    /// one.
    /// </summary>
    static Calibration Find(IPS ips, string calibrator, string device)
    {
      Assert.NotEmpty(ips.Calibrators);
      return Calibration.GetCalibrations(ips.GetDevice(device)).Single(c => c.Calibrator.Name == calibrator);
    }

    /// <summary>
    /// Starts a run and waits for its end; gives the state and percentage of each report.
    /// </summary>
    static string[] Run(Calibration calibration, float[] arguments)
    {
      ConcurrentQueue<string> progress = new ConcurrentQueue<string>();
      // OnProgress is static and fires for every calibration on every connection, so the handler
      // keeps only this instance's reports, each as state and percentage, for example "Started
      // 25".
      ChangedEventHandler<Calibration> handler = c => { if (c == calibration) progress.Enqueue(c.State + " " + c.PercentDone); };
      Calibration.OnProgress += handler;
      try
      {
        Assert.True(calibration.Start(arguments));
        // WaitFor fails the test after its default 5000 ms when no "Completed 100" report arrives.
        Plant.WaitFor(() => progress.Contains("Completed 100"));
      }
      finally
      {
        // Unsubscribing in finally stops a failed start or a timeout from leaving this handler on
        // the static event, where it would collect reports during later tests.
        Calibration.OnProgress -= handler;
      }
      // The snapshot keeps arrival order, which the callers compare against an exact sequence.
      return progress.ToArray();
    }

    [Fact]
    public void Calibrators_and_the_calibrations_of_a_device()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Assert.Equal(new[] { "FlowCal", "ZeroCal" }, ips.Calibrators.Select(c => c.Name));
        Device gun1 = ips.GetDevice("Gun1");
        Calibration[] calibrations = Calibration.GetCalibrations(gun1);
        Assert.Equal(new[] { "FlowCal", "ZeroCal" }, calibrations.Select(c => c.Calibrator.Name));
        Assert.All(calibrations, c => Assert.Same(gun1, c.Device));
        // Gun1 offers both calibrators, but Gun2 offers only FlowCal.
        Assert.Equal("FlowCal", Assert.Single(Calibration.GetCalibrations(ips.GetDevice("Gun2"))).Calibrator.Name);
      }
    }

    [Fact]
    public void Arguments()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        CalibrationArgument[] arguments = Find(ips, "FlowCal", "Gun1").GetArguments();
        // Each argument is shown as name, minimum, maximum and default. Flow ranges from 0 to 500
        // with default 100, and Time ranges from 1 to 10 with default 5.
        Assert.Equal(new[] { "Flow 0 500 100", "Time 1 10 5" }, arguments.Select(a => a.Name + " " + a.Min + " " + a.Max + " " + a.Default));
      }
    }

    [Fact]
    public void Start_reports_progress_until_completed()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Calibration calibration = Find(ips, "FlowCal", "Gun1");
        // Start is expected to refuse one value where FlowCal takes two arguments, and to refuse a
        // Flow of 600, which is above its maximum of 500.
        Assert.False(calibration.Start(new float[] { 100 }));
        Assert.False(calibration.Start(new float[] { 600, 5 }));
        // A valid start reports in steps of 25 percent and ends with a separate Completed report
        // at 100.
        Assert.Equal(new[] { "Started 0", "Started 25", "Started 50", "Started 75", "Started 100", "Completed 100" },
          Run(calibration, new float[] { 250, 5 }));
        Assert.Equal(CalibrationState.Completed, calibration.State);
        Assert.Equal(100, calibration.PercentDone);
        // Report lines end in "\n". The first step line follows the start line, and the completion
        // line comes last.
        Assert.StartsWith("FlowCal started on Gun1\nstep 1: 25%\n", calibration.Report);
        Assert.EndsWith("FlowCal completed on Gun1\n", calibration.Report);
      }
    }

    [Fact]
    public void Cancel_ends_a_run()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Calibration calibration = Find(ips, "FlowCal", "Gun2");
        // Cancel returns false when nothing is running, and Start returns false while a run is
        // active.
        Assert.False(calibration.Cancel());
        Assert.True(calibration.Start(new float[] { 100, 5 }));
        Assert.False(calibration.Start(new float[] { 100, 5 }));
        Assert.True(calibration.Cancel());
        // Cancellation completes asynchronously, so the test polls for the state. A second Cancel
        // after that returns false.
        Plant.WaitFor(() => calibration.State == CalibrationState.Cancelled);
        Assert.False(calibration.Cancel());
      }
    }

    [Fact]
    public void A_cleared_report_is_read_again_from_the_controller()
    {
      using (IPS ips = new IPS(IPAddress.Parse(Address)))
      {
        Calibration calibration = Find(ips, "ZeroCal", "Gun1");
        Run(calibration, new float[0]);
        string report = calibration.Report;
        Assert.Contains("ZeroCal completed on Gun1", report);
        // Setting the report to null clears it, and the next read is expected to give back the
        // same text.
        calibration.Report = null;
        Assert.Equal(report, calibration.Report);
      }
    }

    [Fact]
    public void Disconnecting_drops_the_calibrations()
    {
      // There is no using block because the test calls Dispose itself and then checks the device
      // it kept.
      IPS ips = new IPS(IPAddress.Parse(Address));
      Device gun1 = ips.GetDevice("Gun1");
      Assert.NotEmpty(ips.Calibrators);
      Assert.NotEmpty(Calibration.GetCalibrations(gun1));
      ips.Dispose();
      // After Dispose the device still exists as an object, but it has no calibrations left.
      Assert.Empty(Calibration.GetCalibrations(gun1));
    }
  }
}
