namespace App
{
    /// <summary>
    /// An unmanaged resource that an allocation record can carry as its payload.
    /// </summary>
    public class UnmanagedResource
    {
    }
}
