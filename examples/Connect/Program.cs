/*
 * Takes one controller address, builds an IPS for it and prints the main node's path and state,
 * its modules, the nodes Who() returns, each device with its signal values, and finally the purge
 * status. The IPS is disposed when the using block ends, after all output is written.
 */
using System;
using System.Net;

using zalsafen;
using zalsafen.ips;

// Connects to the controller at the address on the command line and prints what the library reads.
class Program
{
  static int Main(string[] args)
  {
    if (args.Length != 1)
    {
      Console.Error.WriteLine("usage: Connect <controller address>");
      // A wrong argument count exits with 2 before anything is built; IPAddress.Parse throws on a
      // malformed address instead of returning.
      return 2;
    }
    using (IPS ips = new IPS(IPAddress.Parse(args[0])))
    {
      ZalsafenNode node = ips.MainNode;
      Console.WriteLine("Controller " + node.FullAddressPath + " (" + node.State + ")");
      foreach (ModuleInfo module in node.ModuleInfoList)
        Console.WriteLine("  " + module.Category + " " + module.Name + " " + module.Version);
      foreach (ZalsafenNode child in node.Who())
        Console.WriteLine("  Node " + child.FullAddressPath + " (" + child.State + ")");
      foreach (Device device in ips.Devices)
      {
        Console.WriteLine("  Device " + device.Name);
        foreach (Signal signal in device.Signals)
          Console.WriteLine("    " + signal.Name + " = " + signal.Value);
      }
      Purger purger = ips.Purger;
      // Purge details are printed only for True; both Unknown and False take the else branch,
      // which prints the value itself.
      if (purger.IsPurgeExisting == Existing.True)
        Console.WriteLine("  Purge: " + purger.PurgeState + ", purged " + purger.Purged +
          ", sensors " + purger.PurgeSensor1.Status + " " + purger.PurgeSensor2.Status);
      else
        Console.WriteLine("  Purge: none (" + purger.IsPurgeExisting + ")");
    }
    return 0;
  }
}
