using System.ServiceModel;

using GaltaVan.Net;

namespace GaltaVan.Profiler.Remote.Services
{
}
