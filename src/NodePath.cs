using System;
using System.Runtime.InteropServices;

namespace zalsafen
{
  /// <summary>
  /// A node's id: the controller's root id, then one connection id a hop. The local client node
  /// has no bytes, and Undef stands for a node without a valid id.
  /// </summary>
  internal class NodePath
  {
    private readonly byte[] _bytes;

    public static readonly NodePath Undef = new NodePath(new byte[] { 0xFF });
    public static readonly NodePath Local = new NodePath(new byte[0]);

    private NodePath(byte[] bytes)
    {
      _bytes = bytes;
    }

    public byte RootId
    {
      get { return _bytes.Length > 0 ? _bytes[0] : (byte)0; }
    }

    public NodePath Parent
    {
      get
      {
        if (_bytes.Length == 0)
          return Undef;
        byte[] parent = new byte[_bytes.Length - 1];
        Array.Copy(_bytes, parent, parent.Length);
        return new NodePath(parent);
      }
    }

    /// <summary>
    /// True when this path starts with the other one, so a node belongs to itself too.
    /// </summary>
    public bool BelongsTo(NodePath other)
    {
      if (other._bytes.Length > _bytes.Length)
        return false;
      for (int index = 0; index < other._bytes.Length; index++)
        if (_bytes[index] != other._bytes[index])
          return false;
      return true;
    }

    public static NodePath operator +(NodePath path, byte connection_id)
    {
      byte[] bytes = new byte[path._bytes.Length + 1];
      path._bytes.CopyTo(bytes, 0);
      bytes[path._bytes.Length] = connection_id;
      return new NodePath(bytes);
    }

    public static bool operator ==(NodePath a, NodePath b)
    {
      return Equals(a, b);
    }

    public static bool operator !=(NodePath a, NodePath b)
    {
      return !Equals(a, b);
    }

    public override bool Equals(object obj)
    {
      NodePath other = obj as NodePath;
      return (object)other != null && ((ReadOnlySpan<byte>)_bytes).SequenceEqual(other._bytes);
    }

    public override int GetHashCode()
    {
      int hash = _bytes.Length;
      foreach (byte b in _bytes)
        hash = hash * 31 + b;
      return hash;
    }

    /// <summary>
    /// The bytes and a 0 terminator, as the native side reads a node.
    /// </summary>
    public static explicit operator byte[](NodePath path)
    {
      byte[] bytes = new byte[path._bytes.Length + 1];
      path._bytes.CopyTo(bytes, 0);
      return bytes;
    }

    public static explicit operator NodePath(IntPtr ptr)
    {
      int length = 0;
      while (Marshal.ReadByte(ptr, length) != 0)
        length++;
      byte[] bytes = new byte[length];
      Marshal.Copy(ptr, bytes, 0, length);
      return new NodePath(bytes);
    }
  }
}
