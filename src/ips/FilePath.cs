namespace zalsafen.ips
{
  public class FilePath
  {
    public enum PathType
    {
      IndexPath
    }

    private const int FilePathCommand = 259;

    /// <summary>
    /// Null when the node has no path of that type.
    /// </summary>
    public static string GetFrom(ZalsafenNode node, PathType type)
    {
      object response = typeof(string);
      if (cmd.execute(node, FilePathCommand, (byte)type, ref response) != null)
        return null;
      return (string)response;
    }
  }
}
