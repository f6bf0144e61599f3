using System.ServiceModel;

using GaltaVan.Net;
using GaltaVan.Diagnostics.Downloads;
using GaltaVan.Windows.Security;

namespace GaltaVan.Profiler.Remote.Services
{
}
