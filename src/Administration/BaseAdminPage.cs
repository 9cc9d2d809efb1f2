using System;
using System.Web.UI;

namespace Zenvera.Service.Administration
{
    /// <summary>
    /// The base of the Central Administration pages of the service.
    /// </summary>
    public class BaseAdminPage : Page
    {
    }
}
