// Stand-in for nopCommerce's admin plugin list (Nop.Web.Areas.Admin.Controllers.PluginController): install, uninstall, configure link.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Web.Framework;

namespace Nop.Web.Host.Controllers;

[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public class PluginController : Controller
{
    private readonly PluginHost _pluginHost;
    private readonly INotificationService _notificationService;

    public PluginController(PluginHost pluginHost, INotificationService notificationService)
    {
        _pluginHost = pluginHost;
        _notificationService = notificationService;
    }

    public IActionResult List()
    {
        ViewBag.PageTitle = "Plugins";
        return View(_pluginHost.Plugins);
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        var plugin = _pluginHost.Get(systemName);
        if (plugin is { Descriptor.Installed: false })
        {
            // The plugin is installed at once here; nop's admin only marks it for install, and the
            // install runs after the application restarts.
            await _pluginHost.InstallAsync(plugin, HttpContext.RequestServices);
            _notificationService.SuccessNotification($"The plugin {plugin.Descriptor.FriendlyName} has been installed.");
        }
        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        var plugin = _pluginHost.Get(systemName);
        if (plugin is { Descriptor.Installed: true })
        {
            await _pluginHost.UninstallAsync(plugin, HttpContext.RequestServices);
            _notificationService.SuccessNotification($"The plugin {plugin.Descriptor.FriendlyName} has been uninstalled.");
        }
        return RedirectToAction(nameof(List));
    }
}
