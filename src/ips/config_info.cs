namespace zalsafen.ips
{
  /// <summary>
  /// How far a node has loaded its configuration. Two infos are equal when both values are.
  /// </summary>
  public class config_info
  {
    private const int ConfigCommand = 258;

    /// <summary>
    /// The public fields in field order give the response format "ib".
    /// </summary>
    private struct config_entry
    {
      public bool load_complete;
      public byte percent_loaded;
    }

    public readonly bool load_complete;
    public readonly int percent_loaded;

    /// <summary>
    /// Its percentage is one that no node reports, so the first real read differs from it.
    /// </summary>
    public config_info()
      : this(false, -1)
    {
    }

    private config_info(bool load_complete, int percent_loaded)
    {
      this.load_complete = load_complete;
      this.percent_loaded = percent_loaded;
    }

    /// <summary>
    /// Null when the command fails.
    /// </summary>
    public static config_info GetFrom(ZalsafenNode node)
    {
      object response = typeof(config_entry);
      if (cmd.execute(node, ConfigCommand, null, ref response) != null)
        return null;
      config_entry entry = (config_entry)response;
      return new config_info(entry.load_complete, entry.percent_loaded);
    }

    public override bool Equals(object obj)
    {
      config_info other = obj as config_info;
      return (object)other != null && other.load_complete == load_complete && other.percent_loaded == percent_loaded;
    }

    public override int GetHashCode()
    {
      return percent_loaded * 2 + (load_complete ? 1 : 0);
    }

    public static bool operator ==(config_info a, config_info b)
    {
      return Equals(a, b);
    }

    public static bool operator !=(config_info a, config_info b)
    {
      return !Equals(a, b);
    }
  }
}
