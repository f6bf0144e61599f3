/*
 * Keys three uint values by value; the hash is computed once in the constructor, and Equals
 * compares each value in its position.
 */
namespace Graph;
internal sealed class InstanceKey {
    private uint first;
    private uint second;
    private uint third;
    private int hashCode;
    internal InstanceKey() {
    }
    internal InstanceKey(uint first, uint second, uint third) {
        this.first = first;
        this.second = second;
        this.third = third;
        // Summing ignores position, so (1,2,3) and (3,2,1) share a hash but still differ under
        // Equals; the parameterless constructor leaves all four fields at zero.
        hashCode = first.GetHashCode() + second.GetHashCode() + third.GetHashCode();
    }
    internal uint GetFirst() {
        return first;
    }
    internal uint GetSecond() {
        return second;
    }
    internal uint GetThird() {
        return third;
    }
    public override int GetHashCode() {
        return hashCode;
    }
    public override bool Equals(object obj) {
        InstanceKey other = obj as InstanceKey;
        return other != null && other.first == first && other.second == second && other.third == third;
    }
}
