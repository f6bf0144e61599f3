using System.ServiceModel;

using GaltaVan.Profiler.Remote;

namespace GaltaVan.Profiler
{
}
