namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    /// <summary>
    /// Test framework referenced by a profiled test process.
    /// </summary>
    public enum UnitTestFramework
    {
        VsTest = 0
    }
}
