namespace GaltaVan.Profiler.Remote
{
}
