namespace GaltaVan.Profiler.Remote.Services
{
}
