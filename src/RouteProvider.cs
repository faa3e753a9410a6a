/*
 * Maps the admin OAuth callback URL to the CallbackAuth action on the QuickBooksOnlineSettings
 * controller.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

public class RouteProvider : IRouteProvider
{
    #region Methods

    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The path is fixed, so it has to match the redirect URI registered for the QuickBooks
        // app.
        endpointRouteBuilder.MapControllerRoute("QuickBooksOnline", "admin/quickbooksonlinesettings/callbackauth",
            new { controller = "QuickBooksOnlineSettings", action = "CallbackAuth" });
    }

    #endregion

    #region Properties

    public int Priority => 100;

    #endregion
}
