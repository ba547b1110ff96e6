/*
 * The states a node can be in; moving to Deleted takes it out of the client's node list.
 */
namespace zalsafen
{
  public enum NodeState
  {
    Deleted,
    Online,
    Unavailable
  }
}
