namespace GaltaVan.Profiler
{
}
