namespace GaltaVan.Util
{
    /// <summary>
    /// The ribbon tab set a command manager's commands belong to.
    /// </summary>
    public enum EltenorRibbonTabs
    {
        Default = 0
    }
}
