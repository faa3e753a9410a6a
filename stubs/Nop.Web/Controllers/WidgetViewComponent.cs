// Stand-in for nopCommerce's widget view component (Nop.Web.Components.WidgetViewComponent): renders the active widget plugins of a zone.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Host.Controllers;

public record WidgetZoneModel(string WidgetZone, object AdditionalData, IList<Type> ViewComponents);

public class WidgetViewComponent : ViewComponent
{
    private readonly PluginHost _pluginHost;

    public WidgetViewComponent(PluginHost pluginHost)
    {
        _pluginHost = pluginHost;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        var viewComponents = await _pluginHost.GetWidgetViewComponentsAsync(widgetZone, HttpContext.RequestServices);
        return View(new WidgetZoneModel(widgetZone, additionalData, viewComponents));
    }
}
