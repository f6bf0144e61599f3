using System.ServiceModel;
using System.ServiceProcess;
using System.Web.Services.Description;

using GaltaVan.Diagnostics;
using GaltaVan.Threading;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Profiler.Remote.Server;


namespace GaltaVan.Profiler.Remote.Services
{
}
