using System.ServiceModel;
using System.ServiceProcess;
using System.Web.Services.Description;

using GaltaVan.Diagnostics;
using GaltaVan.Diagnostics.Downloads;
using GaltaVan.Threading;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Profiler.Server;
using GaltaVan.Mef;


namespace GaltaVan.Profiler.Remote.Services
{
}
