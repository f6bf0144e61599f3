using System.ServiceProcess;

using GaltaVan.Diagnostics;
using GaltaVan.Net;
using GaltaVan.Profiler.OS;

namespace GaltaVan.Profiler.Remote.Services
{
}
