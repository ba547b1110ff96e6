/*
 * Tracks configuration loading for the online nodes below the client node and reports each change
 * through one static event. On first use, the registry subscribes to the client node's state
 * changes and walks the online tree. Each newly online node gets a placeholder entry and a
 * thread-pool task that polls its config_info until loading completes. Going offline removes the
 * entry and raises the event with the last state. Instances narrow the static event to one root's
 * subtree and must be disposed to unsubscribe.
 */
using ABB.Robotics.Paint.Logging;
using System;
using System.Collections.Generic;
using System.Threading;

namespace zalsafen.ips
{
  public class BootWatch : IDisposable
  {
    public delegate void OnProgressDelegate(ZalsafenNode progress_node, config_info old_state);
    public static event OnProgressDelegate OnProgress
    {
      add
      {
        _OnProgress += value;
        // A new subscriber is called at once with the placeholder state for every node already
        // registered, so it sees nodes that came online before it subscribed.
        update_client(value);
      }
      remove
      {
        _OnProgress -= value;
      }
    }

    /// <summary>
    /// Wait at most 30 seconds for a device's SPACEs to
    /// be configured.
    /// </summary>
    /// <param name="dev"></param>
    /// <returns>true if SPACEs are configured</returns>
    public static bool WaitForConfigComplete(Device dev)
    {
      return WaitForConfigComplete(dev, 30000);
    }


    /// <summary>
    /// Wait a number of milliseconds for a device's objects
    /// to be configured.
    /// </summary>
    /// <param name="dev"></param>
    /// <param name="timeout"></param>
    /// <returns>true if SPACEs are configured</returns>
    public static bool WaitForConfigComplete(Device dev, int timeout)
    {
      bool ok = false;
      int delay = 10;

      try
      {
        // Polls every 10 ms and counts each sleep against the timeout, so 30000 allows at most
        // about 3001 sleeps. The result is true only if the structure completed while the budget
        // was zero or above, so a negative timeout gives false at once. An exception is logged and
        // also gives false.
        while (!dev.ConfigStructureComplete && timeout >= 0)
        {
          Thread.Sleep(delay);
          timeout -= delay;
        }
        ok = timeout >= 0;
      }
      catch (Exception xcp)
      {
        Log.Exception(xcp);
      }

      return ok;
    }


    /// <summary>
    /// Must be declared before m_cfg_loaded, because init_once runs in that field's initializer and
    /// stores this value for every online node it finds.
    /// </summary>
    private static config_info m_dummy_info = new config_info();
    /// <summary>
    /// Maps each node to its last known config_info, guarded by locking the dictionary itself.
    /// </summary>
    private static Dictionary<ZalsafenNode, config_info> m_cfg_loaded = init_once();


    /// <summary>
    /// Return the last known loading state of a node.
    /// 
    /// Note: config_info is a lightweight object, cheap to maintain.
    /// 
    /// </summary>
    /// <param name="node">
    /// specifies which node to observe.
    /// 
    /// null always returns null
    /// </param>
    /// <returns></returns>
    public static config_info GetState(ZalsafenNode node)
    {
      config_info state = null;

      try
      {
        lock (m_cfg_loaded)
        {
          if (null == node || !m_cfg_loaded.TryGetValue(node, out state))
          {
            state = null;
          }
        }
      }
      catch (Exception xcp)
      {
        Log.Exception(xcp);
      }

      return state;
    }



    public BootWatch(ZalsafenNode root_node, OnProgressDelegate progress_delegate)
    {
      m_root_node = root_node;
      m_progress_delegate = progress_delegate;
      // The fields are set before subscribing because the subscription replays the placeholder
      // state for known nodes, which may reach the delegate before the constructor returns.
      OnProgress += BootWatch_OnProgress;
    }


    public void Dispose()
    {
      OnProgress -= BootWatch_OnProgress;
      m_progress_delegate = null;
      m_root_node = null; 
    }


    public ZalsafenNode RootNode { get { return m_root_node; } }


    private void BootWatch_OnProgress(ZalsafenNode progress_node, config_info old_state)
    {
      ZalsafenNode node = progress_node;

      // Progress for the root or any descendant reaches the delegate; for a node outside the
      // subtree, the walk runs off the top to null and the update is ignored.
      while (null != node && !ReferenceEquals(node, m_root_node))
      {
        node = node.ParentNode;
      }

      if (null != node)
      {
        m_progress_delegate(progress_node, old_state);
      }
    }


    private static OnProgressDelegate _OnProgress;
    private OnProgressDelegate m_progress_delegate;
    private ZalsafenNode m_root_node;


    private static void on_node_state_change(
      ZalsafenNode node, 
      NodeState newState,
      NodeState prev_state)
    {
      config_info state = null;

      if (!ReferenceEquals(node, ZalsafenClientNode.Instance))
      {
        lock (m_cfg_loaded)
        {
          if (newState == NodeState.Online)
          {
            if (!m_cfg_loaded.ContainsKey(node))
            {
              // insert node in gui first, all nodes shows immediately
              m_cfg_loaded[node] = m_dummy_info;

              // and then update the gui, progress nodes come on line
              ThreadPool.QueueUserWorkItem(track_progress, node);
            }
          }
          else
          {
            // Any state other than Online drops the node, and its last state is kept for the event
            // below. A node that was never registered yields null, so no event is raised for it.
            state = GetState(node);
            m_cfg_loaded.Remove(node);
          }
        }
      }

      if (null != _OnProgress && null != state)
      {
        _OnProgress(node, state);
      }
    }


    /// <summary>
    /// Replays an online transition for each online node, depth first through its ports, and skips
    /// offline subtrees. Already registered nodes are left as they are.
    /// </summary>
    private static void kick_start(ZalsafenNode node)
    {
      if (node.State == NodeState.Online)
      {
        on_node_state_change(node, NodeState.Online, NodeState.Unavailable);

        try
        {
          foreach (ZalsafenPort port in node.AttachedPorts)
          {
            foreach (ZalsafenNode child in port.AttachedNodes)
            {
              kick_start(child);
            }
          }
        }
        catch(Exception)
        {
          // no action, old versions of ips can abort here.
          Log.Msg(Log.Severity.Debug, "Bootwatch (kickstart) : " + node.ToString() + " failed");
        }
      }
    }


    private static void kick_start(object state)
    {
      kick_start(ZalsafenClientNode.Instance);
    }


    private static Dictionary<ZalsafenNode, config_info> init_once()
    {
      m_cfg_loaded = new Dictionary<ZalsafenNode, config_info>();

      ZalsafenClientNode.Instance.OnStateChange += on_node_state_change;

      lock (m_cfg_loaded)
      {
        kick_start(ZalsafenClientNode.Instance);
      }

      return m_cfg_loaded;
    }


    private static void update_client(OnProgressDelegate client_callback)
    {
      ZalsafenNode[] nodes;

      // The callback runs outside the lock on a snapshot of the keys, so it may take the lock
      // itself.
      lock(m_cfg_loaded)
      {
        nodes = new ZalsafenNode[m_cfg_loaded.Count];
        m_cfg_loaded.Keys.CopyTo(nodes, 0);
      }

      foreach (ZalsafenNode node in nodes)
      {
        client_callback(node, m_dummy_info);
      }
    }


    private static void track_progress(object state)
    {
      ZalsafenNode node = state as ZalsafenNode;

      Log.Msg(Log.Severity.Debug, "Bootwatch (starting) : " + node.ToString());

      config_info ns;
      config_info cs = GetState(node);

      do
      {
        ns = config_info.GetFrom(node);

        // Polls once a second until the state differs from the last one delivered; a null result
        // ends tracking as a communication failure.
        while (null != ns && ns == cs)
        {
          Thread.Sleep(1000);
          ns = config_info.GetFrom(node);
        }

        if (null == ns)
        {
          Log.Msg(Log.Severity.Debug, "Bootwatch (comm fail) : " + node.ToString());
          break;
        }


        lock (m_cfg_loaded)
        {
          // A node dropped meanwhile stays dropped, and its tracker ends.
          if (!m_cfg_loaded.ContainsKey(node))
            break;
          m_cfg_loaded[node] = ns;
        }

        try
        {
          if (null != _OnProgress)
          {
            // Subscribers receive the previous state, while the new state is already stored and
            // readable through GetState. A subscriber's exception is logged so tracking continues.
            _OnProgress(node, cs);
          }
        }
        catch (Exception xcp)
        {
          xcp = new ZalsafenException("Bootwatch (delivery exception!) : " + node.ToString(), xcp);
          util.LogException(xcp, true);
        }


        cs = ns;
      } while (!cs.load_complete);

      Log.Msg(Log.Severity.Debug, "Bootwatch (done) : " + node.ToString());
    }


  }
}
