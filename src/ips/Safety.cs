namespace zalsafen.ips
{
  public enum Existing
  {
    Unknown,
    False,
    True
  }

  public enum PurgeState
  {
    Idle,
    Purging,
    Purged,
    Fault
  }

  public enum Status
  {
    OK,
    NotOK
  }

  public class Safety
  {
    /// <summary>
    /// The value PURGE_EXIST of the node's device Safety/Config; Unknown where that device or
    /// value is missing.
    /// </summary>
    public static Existing IsPurgeExisting(ZalsafenNode node)
    {
      Device config = ZalsafenClientNode.Instance.GetDevice(node, "Safety/Config");
      Signal purge_exist = config != null ? config.FindSignal("PURGE_EXIST") : null;
      object value = purge_exist != null ? purge_exist.Value : null;
      if (value == null)
        return Existing.Unknown;
      return IpsUnit.Convert(value) != 0 ? Existing.True : Existing.False;
    }
  }
}
