/*
 * Value key pairing a scope with two unsigned numbers, set once in the constructor and compared
 * field by field for use in hashed collections.
 */
using System;

namespace Layout
{
  internal struct ResourceKey : IEquatable<ResourceKey>
  {
    private ResourceScope scope;
    private uint major;
    private uint minor;

    internal ResourceKey(ResourceScope scope, uint major, uint minor)
    {
      this.scope = scope;
      this.major = major;
      this.minor = minor;
    }

    internal ResourceScope GetScope()
    {
      return scope;
    }

    internal uint GetMajor()
    {
      return major;
    }

    internal uint GetMinor()
    {
      return minor;
    }

    public override int GetHashCode()
    {
      // An int plus a uint is added as long, then truncated to int; major 1, minor 2 and major 2,
      // minor 1 hash alike, and Equals still tells them apart.
      return (int)(scope.GetHashCode() + major + minor);
    }

    public override bool Equals(object obj)
    {
      return obj is ResourceKey && Equals((ResourceKey)obj);
    }

    public bool Equals(ResourceKey other)
    {
      // All three fields must match.
      return other.scope.Equals(scope) && other.major.Equals(major) && other.minor.Equals(minor);
    }
  }
}
