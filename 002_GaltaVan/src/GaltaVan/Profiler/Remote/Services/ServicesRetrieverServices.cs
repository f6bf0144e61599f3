using System.ServiceProcess;

using GaltaVan.Diagnostics;
using GaltaVan.Net;

namespace GaltaVan.Profiler.Remote.Services
{
}
