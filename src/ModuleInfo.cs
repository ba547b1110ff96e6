/*
 * Reads the software modules a node reports with one cmd.execute call and wraps each record as a
 * ModuleInfo with a four-part Version. The response object goes in holding the expected array type
 * and comes back holding the parsed array. A non-null return from cmd.execute means failure and
 * leaves the list empty.
 */
using System;
using System.Collections.Generic;

namespace zalsafen
{
  /// <summary>
  /// A software module of a node; the first one a node reports is its application.
  /// </summary>
  public class ModuleInfo
  {
    public enum InfoCategory
    {
      Application,
      Library
    }

    private const int ModuleListCommand = 255;

    private struct module_entry
    {
      public ushort major;
      public ushort minor;
      public ushort revision;
      public ushort build;
      public string name;
    }

    private ModuleInfo(string name, Version version, InfoCategory category)
    {
      Name = name;
      Version = version;
      Category = category;
    }

    public string Name { get; private set; }
    public Version Version { get; private set; }
    public InfoCategory Category { get; private set; }

    /// <summary>
    /// Empty when the command fails.
    /// </summary>
    public static List<ModuleInfo> GetFrom(ZalsafenNode node)
    {
      List<ModuleInfo> result = new List<ModuleInfo>();
      object response = typeof(module_entry[]);
      if (cmd.execute(node, ModuleListCommand, (byte)0, ref response) == null)
      {
        foreach (module_entry entry in (module_entry[])response)
        {
          result.Add(new ModuleInfo(entry.name,
            new Version(entry.major, entry.minor, entry.revision, entry.build),
            result.Count == 0 ? InfoCategory.Application : InfoCategory.Library));
        }
      }
      return result;
    }
  }
}
