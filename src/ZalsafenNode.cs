/*
 * Models one node in a tree rooted at ZalsafenClientNode.Instance, where each node reaches its
 * children through its ports and is identified by a NodePath. Address, host port, port list,
 * client list and module list are fetched lazily through node_util and ModuleInfo and cached under
 * separate locks. A node built from a path alone learns its address and host port when its parent
 * rereads its client list and calls SetLocation on each child. SetState drives the lifecycle:
 * going Online clears and rebuilds the caches and deletes vanished children, while Deleted and
 * Unavailable cascade to every child, and each change raises an event through the root.
 */
using System.Collections.Generic;	

namespace zalsafen
{
  public class ZalsafenNode : System.IComparable<ZalsafenNode> 
  {
    /// <summary>
    /// Null until set by the constructor or by the parent's SetLocation; GetAddress resolves it on
    /// demand.
    /// </summary>
    private string _address;
    /// <summary>
    /// Port on the parent node through which this node is reached; null until resolved.
    /// </summary>
    private ZalsafenPort _hostport;
    /// <summary>
    /// Set once a port list has been read with the config loaded, so later port reads come from
    /// _ports.
    /// </summary>
    private bool _initialPortList;
    private NodePath _path;
    /// <summary>
    /// Cached copy of the last client list; null means it must be fetched again.
    /// </summary>
    private node_util.client_entry[] _clientList;
    private bool _initDevListCreated;
    /// <summary>
    /// A new node starts as Deleted until SetState moves it.
    /// </summary>
    private NodeState _state = NodeState.Deleted;
    private List<ZalsafenPort> _ports = new List<ZalsafenPort>();
    private List<ModuleInfo> _mod_info = new List<ModuleInfo>();
    /// <summary>
    /// Each cache has its own lock; the module list is locked on the list object itself.
    /// </summary>
    private object _portsLock = new object();
    private object _clientListLock = new object();
    private object _stateLock = new object();

    public bool InitDevListCreated
    {
      get
      {
        return _initDevListCreated;
      }
      internal set
      {
        _initDevListCreated = value;
      }
    }

    /// <summary>
    /// Used for nodes found in a port list: address and host port are known, the path stays Undef.
    /// </summary>
    internal ZalsafenNode(ZalsafenPort host_port, string address)
    {
      _hostport = host_port;
      _address = address;
      _path = NodePath.Undef;
    }

    /// <summary>
    /// Used for nodes known only by path; address and host port are resolved later from the parent.
    /// </summary>
    internal ZalsafenNode(NodePath path)
    {
      _path = path;
    }

    /// <summary>
    /// Makes a node id from a node. The id can be used to access actual functionality.
    /// 
    /// This method internally uses the Path property of the node.
    /// </summary>
    public static implicit operator byte[](ZalsafenNode node)
    {
      return (byte[])node.Path;
    }

    internal NodePath Path
    {
      get
      {
        return _path;
      }
      set
      {
        _path = value;
      }
    }

    /// <summary>
    /// Gets the names and contents of the ports of this node.
    /// </summary>
    public IList<ZalsafenPort> Ports
    {
      get
      {
        // Returns a copy, so callers can enumerate while the port list is being rebuilt.
        lock (_portsLock)
        {
          return _ports.ToArray();
        }
      }
    }

    /// <summary>
    /// Gets the state of this node.
    /// </summary>
    public NodeState State
    {
      get
      {
        // Read without _stateLock; the new value is already visible while SetState is still
        // running UpdateState.
        return _state;
      }
    }
    /// <summary>
    /// 查询并返回节点的宿主端口,
    /// </summary>
    /// <returns>节点的宿主端口</returns>
    public ZalsafenPort HostPort
    {
      get
      {
        // May make the parent reread its client list when the host port is not yet known.
        return GetHostPort();
      }
    }
    public IList<ZalsafenPort> AttachedPorts
    {
      get
      {
        // Loads the port list if it isn't cached yet; the returned list holds ports, not nodes.
        GetClientPorts(null);
        return Ports;
      }
    }


    /// <summary>
    /// The address of the node
    /// </summary>
    public string Address
    {
      get
      {
        return GetAddress();
      }
    }
    public string FullAddress
    {
      get
      {
        // Worked: host port named "P1" and address "7" give "P1:7"; the root, or a node without a
        // host port, gives the address alone.
        return (this != ZalsafenClientNode.Instance && HostPort != null ? HostPort.PortName + ":" : "") + Address;
      }
    }
    public string AddressPath
    {
      get
      {
        // Measured from the root, so the root's own address is left out of child paths; the root
        // itself uses its full path.
        return path_from(this == ZalsafenClientNode.Instance ? null : ZalsafenClientNode.Instance);
      }
    }
    public string FullAddressPath
    {
      get
      {
        // Includes the root's address as the first segment.
        return path_from(null);
      }
    }
    public ZalsafenNode ParentNode
    {
      get
      {
        // The root has no parent, and neither does a node whose host port can't be resolved.
        if (this == ZalsafenClientNode.Instance || HostPort == null)
          return null;
        return HostPort.HostNode;
      }
    }

    /// <summary>
    /// Returns the application module.
    /// </summary>
    public ModuleInfo Application
    {
      get
      {
        // Reads through the cached module list and returns the first Application module, or null.
        foreach (ModuleInfo mod in ModuleInfoList)
          if (mod.Category == ModuleInfo.InfoCategory.Application)
            return mod;
        return null;
      }
    }




    /// <summary>
    /// 获取该node所有的library
    /// </summary>
    public ModuleInfo[] Libraries
    {
      get
      {
        List<ModuleInfo> libs = new List<ModuleInfo>();
        foreach (ModuleInfo mod in ModuleInfoList)
          if (mod.Category == ModuleInfo.InfoCategory.Library)
            libs.Add(mod);
        return libs.ToArray();
      }
    }

    public ModuleInfo[] ModuleInfoList
    {
      get
      {
        return get_modinfo();
      }
    }
    public byte RootId
    {
      get
      {
        return _path.RootId;
      }
    }

    public bool IsConfigLoaded
    {
      get
      {
        // False until BootWatch has a state for this node that reports loading complete.
        var config = zalsafen.ips.BootWatch.GetState(this);
        if (config == null)
          return false;
        return config.load_complete;
      }
    }
    #region private

    private bool HasInitialPortList
    {
      get
      {
        lock (_portsLock)
        {
          return _initialPortList;
        }
      }
      set
      {
        lock (_portsLock)
        {
          _initialPortList = value;
        }
      }
    }

    /// <summary>
    /// With a null node_list, the port list is loaded only when not yet cached; with a list (from
    /// Who) it is always reread and the attached nodes are collected and returned sorted.
    /// </summary>
    private ZalsafenNode[] GetClientPorts(List<ZalsafenNode> node_list)
    {
      ZalsafenNode[] result = null;
      try
      {
        bool get_node_list = node_list != null;
        if (!HasInitialPortList || get_node_list)
        {
          // The flag is kept only once config is loaded, so before that every call rereads the
          // port list. It is set before the read and cleared in the catch if the read throws, so
          // the next call retries.
          if (IsConfigLoaded)
            HasInitialPortList = true;
          node_util.port_entry[] ports = node_util.PortList(this, get_node_list);
          // now map set of port records into Ports and clients into connected nodes
          foreach (node_util.port_entry port_spec in ports)
          {
            if (port_spec.host_address != null)
            {
              ZalsafenPort cur_port = FindOrCreatePort(port_spec.network_name, port_spec.host_portname, port_spec.host_address);
              if (port_spec.server_address != null)
              {
                // Client nodes are looked up or created in the root's registry by port and
                // address.
                ZalsafenNode node = ZalsafenClientNode.Instance.FindOrCreateNode(cur_port, port_spec.server_address);
                node_list.Add(node);
              }
            }
          }
        }

        if (node_list != null)
          node_list.Sort();
        result = get_node_list ? node_list.ToArray() : null;
      }
      catch (System.Exception)
      {
        HasInitialPortList = false;
        throw;
      }
      return result;
    }

    private ModuleInfo[] get_modinfo()
    {
      lock (_mod_info)
      {
        // Fetched once and kept until ResetCache; if the fetch returns no modules, the next call
        // fetches again.
        if (_mod_info.Count == 0)
          _mod_info.AddRange(ModuleInfo.GetFrom(this));
        return _mod_info.ToArray();
      }
    }

    private string path_from(ZalsafenNode root)
    {
      string result = string.Empty;
      if (this != root)
      {
        ZalsafenNode parent = ParentNode;
        if (parent != null && parent != root)
          result = parent.path_from(root) + '/';
        result += FullAddress;
      }
      return result;
    }
    /// <summary>
    /// Matches by port name only; an existing port keeps its first network name and host address.
    /// </summary>
    private ZalsafenPort FindOrCreatePort(string network_name, string host_portname, string host_address)
    {
      ZalsafenPort result = null;
      lock (_portsLock)
      {
        foreach (ZalsafenPort port in _ports)
        {
          if (port.PortName == host_portname)
          {
            result = port;
            break;
          }
        }
        if (result == null)
        {
          result = new ZalsafenPort(this, network_name, host_portname, host_address);
          _ports.Add(result);
        }
      }
      return result;
    }
    /// <summary>
    /// Drops every cached list, so the next reads go back to the node.
    /// </summary>
    private void ResetCache()
    {
      lock (_portsLock)
      {
        _ports = new List<ZalsafenPort>();
        _initialPortList = false;
      }
      lock (_clientListLock)
      {
        _clientList = null;
      }
      lock (_mod_info)
      {
        _mod_info.Clear();
      }
    }

    /// <summary>
    /// Collects the children that were Online before the refresh, then rereads the client list;
    /// each one whose path (this path plus a connection id) is missing from the fresh list is set
    /// Deleted. Worked: online children 5 and 6, fresh list holds 5 only, so 6 is deleted.
    /// </summary>
    private void RebuildCache()
    {
      List<ZalsafenNode> possible_deletions = new List<ZalsafenNode>();
      foreach (ZalsafenNode node in ZalsafenClientNode.Instance.Nodes)
        if (node.State == NodeState.Online && node.Path.Parent == _path)
          possible_deletions.Add(node);

      // Relies on ResetCache having nulled _clientList, since UpdateChildNodes only fetches when
      // nothing is cached.
      UpdateChildNodes();
      // Children that the fresh client list still holds are kept.
      lock (_clientListLock)
        if (_clientList != null)
          foreach (node_util.client_entry client in _clientList)
            possible_deletions.RemoveAll(node => node.Path == _path + client.connection_id);
      foreach (ZalsafenNode node in possible_deletions)
        if (node.State == NodeState.Online)
          node.SetState(NodeState.Deleted);
    }

    private void SetChildrenState(NodeState new_state)
    {
      // Children are found by parent path; SetState on each recurses, so the change reaches the
      // whole subtree.
      foreach (ZalsafenNode node in ZalsafenClientNode.Instance.Nodes)
        if (node.Path.Parent == _path)
          node.SetState(new_state);
    }

    private void FireStateChange(NodeState newState, NodeState oldState)
    {
      ZalsafenClientNode.Instance.FireStateChange(this, newState, oldState);
    }

    private ZalsafenPort GetHostPort()
    {
      // A node without a host port asks its parent to reread its client list, which calls
      // SetLocation on this node if it is listed; otherwise null is returned.
      if (this != ZalsafenClientNode.Instance && _hostport == null)
      {
        ZalsafenNode parent_node = ZalsafenClientNode.Instance.FindOrCreateNode(_path.Parent);
        parent_node.UpdateLocation();
      }
      return _hostport;
    }

    private string GetAddress()
    {
      // Non-root nodes get the address from the parent's client list through SetLocation; the root
      // takes the application module's name and stays null without one, so the lookup repeats next
      // time.
      if (_address == null)
      {
        if (this != ZalsafenClientNode.Instance)
        {
          ZalsafenNode parent_node = ZalsafenClientNode.Instance.FindOrCreateNode(_path.Parent);
          parent_node.UpdateLocation();
        }
        else if (Application != null)
          _address = Application.Name;
      }
      return _address;
    }

    /// <summary>
    /// Returns a copy of a freshly fetched list, or null when the cached list was reused, so
    /// callers act only after a real fetch.
    /// </summary>
    private node_util.client_entry[] GetClientList(bool force)
    {
      node_util.client_entry[] result = null;
      lock (_clientListLock)
      {
        if (_clientList == null || force)
        {
          _clientList =
         node_util.ClientList(this);
          result = new node_util.client_entry[_clientList.Length];
          _clientList.CopyTo(result, 0);
        }
      }
      return result;
    }

    private void UpdateLocation()
    {
      // Forces a fetch so location data is current; states are left untouched.
      node_util.client_entry[] client_list = GetClientList(true);
      if (client_list != null)
      {
        foreach (node_util.client_entry client in client_list)
        {
          ZalsafenNode node = ZalsafenClientNode.Instance.FindOrCreateNode(_path + client.connection_id);
          node.SetLocation(this, client.host_portname, client.server_address);
        }
      }
    }

		internal void UpdateChildNodes()
		{
			// Without force, nothing happens while a client list is already cached.
			node_util.client_entry[] client_list = GetClientList(false);
			if (client_list != null)
			{
				foreach (node_util.client_entry client in client_list)
				{
					ZalsafenNode node = ZalsafenClientNode.Instance.FindOrCreateNode(_path + client.connection_id);
					node.SetLocation(this, client.host_portname, client.server_address);
          // A listed but disconnected client becomes Unavailable; the state is set only on a
          // change, since SetState always fires an event and going Online rebuilds caches.
          NodeState client_state = client.connected ? NodeState.Online : NodeState.Unavailable;
          if (node.State != client_state)
            node.SetState(client_state);
				}
			}
    }

    /// <summary>
    /// portspec may match either a port name or a host address; an empty portspec sets only the
    /// address.
    /// </summary>
    internal void SetLocation(ZalsafenNode parent, string portspec
      , string address)
    {
      _address = address;
      if (!string.IsNullOrEmpty(portspec))
      {
        // Loads the parent's ports first if they were never read.
        if (!parent.HasInitialPortList)
          parent.GetClientPorts(null);

        // this assumes an existing port list
        foreach (ZalsafenPort port in parent.Ports)
        {
          if (portspec == port.PortName || portspec == port.HostAddress)
          {
            _hostport = port;
            return;
          }
        }
        // if we reach here, the port_list is out of synchronization
        parent.HasInitialPortList = false;
        parent.GetClientPorts(null);
        foreach (ZalsafenPort port in parent.Ports)
        {
          if (portspec == port.PortName || portspec == port.HostAddress)
          {
            _hostport = port;
            return;
          }
        }
        util.LogException(new ZalsafenException("ZalsafenNode::SetLocation internal error"), true);
      }
    }

    /// <summary>
    /// The whole update, including refreshes, child cascades and the event, runs under this node's
    /// lock; the event fires even if the state did not change.
    /// </summary>
    internal void SetState(NodeState newState)
    {
      NodeState oldState;
      lock (_stateLock)
      {
        oldState = _state;
        _state = newState;
        UpdateState(oldState, newState);
      }
    }

    private void UpdateState(NodeState oldState, NodeState newState)
    {

      // For the Local path, a non-Online state is logged as an internal error and only the event
      // fires; children are untouched.
      if (newState == NodeState.Online)
      {
        // Reset must come before rebuild, because RebuildCache only refetches a client list that
        // is empty.
        ResetCache();
        RebuildCache();
      }
      else if (_path == NodePath.Local)
        util.LogException(new ZalsafenException("internal error"), true);
      else if (newState == NodeState.Deleted)
      {
        // Children are cascaded before _path becomes Undef, since SetChildrenState finds them by
        // comparing their parent path with _path.
        SetChildrenState(NodeState.Deleted);
        _path = NodePath.Undef;
      }
      else
      {
        // Any other state, such as Unavailable, makes every child Unavailable.
        SetChildrenState(NodeState.Unavailable);
      }
      FireStateChange(newState, oldState);
    }

    #endregion  //private

    #region public

    /// <summary>
    /// Retrieves the client nodes attached to the ports of this node.
    /// 
    /// This method verifies by network communication if the paths are still valid, even if
    /// the PortList is cached.
    /// </summary>
    public ZalsafenNode[] Who()
    {
      return GetClientPorts(new List<ZalsafenNode>());
    }

    /// <summary>
    /// returns true if the node belongs to the node provided.
    /// </summary>
    public bool BelongsTo(ZalsafenNode node)
    {
      return _path.BelongsTo(node.Path);
    }

    public override string ToString()
    {
      return AddressPath;
    }

    public int CompareTo(ZalsafenNode other)
    {
      // Culture-sensitive comparison of addresses; reading Address may trigger a lookup on either
      // node.
      return this.Address.CompareTo(other.Address);
    }
   
    internal bool HaveSupportForSinglePointOfControl()
    {
      // Only the minor version is checked: 1.59 gives false, 1.60 true, and 2.10 false.
      if (this.Application.Version.Minor >= 60)
        return true;
      return false;
    }

    internal bool InManualMode()
    {
      // Only nodes directly under the root read the safety signals; deeper nodes defer up the
      // parent chain to that ancestor.
      if (ParentNode == ZalsafenClientNode.Instance)
      {
        var inport1 = ZalsafenClientNode.Instance.FindDevice(this, "Safety/InPort1");
        var auto1 = inport1.FindSignal("AUTO1");
        var auto2 = inport1.FindSignal("AUTO2");

        var outport1 = ZalsafenClientNode.Instance.FindDevice(this, "Safety/OutPort1");
        var auto_mode = outport1.FindSignal("AUTO_MODE");

        //  If not in auto mode ; return true

        var auto1_b = (bool)auto1.Value;
        var auto2_b = (bool)auto2.Value;
        var relays_b = (bool)auto_mode.Value;
        // Manual when any of AUTO1, AUTO2 or AUTO_MODE is false; all three true means automatic.
        return auto1_b == false || auto2_b == false || relays_b == false;
      }
      return ParentNode.InManualMode();
    }
    #endregion  //public
  }
}
