/*
 * Wraps a uint as a value-type id whose ==, != and both Equals overloads compare only that uint;
 * Empty is the default value, zero.
 */
using System;
namespace Graph;
public struct InstanceId : IEquatable<InstanceId> {
    private uint value;
    internal InstanceId(uint value) {
        this.value = value;
    }
    internal uint GetValue() {
        return value;
    }
    public static bool operator ==(InstanceId a, InstanceId b) {
        return a.value == b.value;
    }
    public static bool operator !=(InstanceId a, InstanceId b) {
        return !(a.value == b.value);
    }
    public override bool Equals(object obj) {
        return obj is InstanceId && ((InstanceId)obj).value == value;
    }
    /// <summary>
    /// The cast keeps the raw bits, so ids above int.MaxValue hash to negative numbers.
    /// </summary>
    public override int GetHashCode() {
        return (int)value;
    }
    public bool Equals(InstanceId other) {
        return value == other.value;
    }
    internal static readonly InstanceId Empty = default(InstanceId);
}
