/*
 * Answers remote queries on whether Silverlight is installed and on a package's info; each method
 * first calls DemandView(null) on the shared RightsManager singleton, then delegates to
 * SilverlightHelper.
 */
using RS = GaltaVan.Profiler.Remote.Services;
namespace App
{
 internal class SilverlightProvider: RS.ISilverlightProviderService
 {
  private readonly GaltaVan.Profiler.Security.RightsManager rightsManager=GaltaVan.Profiler.Security.RightsManager.Instance;
  public SilverlightProvider()
  {
  }
  private static readonly GaltaVan.Diagnostics.ILogger logger=GaltaVan.Diagnostics.LoggerManager.GetCurrentClassLogger();
  public bool GetIsSilverlightInstalled()
  {
   this.rightsManager.DemandView(null);
   return GaltaVan.Profiler.SilverlightHelper.IsSilverlightInstalled;
  }
  public GaltaVan.Profiler.SilverlightPackageInfo GetSilverlightPackageInfo(string packagePath)
  {
   this.rightsManager.DemandView(null);
   // packagePath is passed on unchanged, with no checks made here.
   return GaltaVan.Profiler.SilverlightHelper.GetSilverlightPackageInfo(packagePath);
  }
 }
}
