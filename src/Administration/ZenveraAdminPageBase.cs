namespace Zenvera.Service.Administration
{
  using System;
  using System.Web.UI;
  using Microsoft.SharePoint.ApplicationPages;
  using System.ServiceModel.Administration;
  using System.ServiceModel.Description;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Administration;

  /// <summary>
  /// Administration Base Page for when we deploy is as a feature not as 
  /// administration page extinsions.
  /// </summary>
  public class ZenveraAdminPageBase
  {
    /// <summary>
    /// Resolves the current RAU application id.
    /// </summary>
    internal static Guid GetCurrentRauApplicationId(System.Web.HttpRequest request)
    {
      Guid applicationID = Guid.Empty;
      // A missing AppId and a malformed one both yield Guid.Empty, so callers cannot tell the two
      // apart.
      if (string.IsNullOrEmpty(request.QueryString["AppId"]))
      {
        // this is absolutely fine
        return applicationID;
      }
      try
      {
        return new Guid(request.QueryString["AppId"]);
      }
      catch (System.FormatException)
      {
        return Guid.Empty;
      }
    }
    /// <summary>
    /// Gets RAU application by QSP App ID.
    /// </summary>
    internal static ZenveraServiceApplication GetRauApplicationByQspAppId(System.Web.HttpRequest request, bool cached)
    {
      Guid applicationID = GetCurrentRauApplicationId(request);
      // An empty id returns null without looking up the farm service.
      if (applicationID == Guid.Empty)
      {
        return null;
      }

      ZenveraService rauService = SPFarm.Local.Services.GetValue<ZenveraService>();

      ZenveraServiceApplication rauServiceApp = rauService.Applications.GetValue<ZenveraServiceApplication>(applicationID);
      // When cached is false, the Clone() result is returned instead of the instance held by the
      // farm's service.
      if (rauServiceApp != null && !cached)
      {
        rauServiceApp = rauServiceApp.Clone() as ZenveraServiceApplication;
      }
      return rauServiceApp;
    }
  }
}
