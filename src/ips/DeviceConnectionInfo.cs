namespace zalsafen.ips
{
  /// <summary>
  /// A connection of a device: its name, and the device and signal it connects to.
  /// </summary>
  public class DeviceConnectionInfo
  {
    internal DeviceConnectionInfo(string connectionName, string deviceName, int signalNumber)
    {
      ConnectionName = connectionName;
      DeviceName = deviceName;
      SignalNumber = signalNumber;
    }

    public string ConnectionName { get; private set; }
    public string DeviceName { get; private set; }
    public int SignalNumber { get; private set; }
  }
}
