// Stand-in for nopCommerce's admin common pages (Nop.Web.Areas.Admin.Controllers.CommonController): system warnings and the store scope switch.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Events;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;

namespace Nop.Web.Host.Controllers;

[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public class CommonController : Controller
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IWorkContext _workContext;

    public CommonController(IEventPublisher eventPublisher, IGenericAttributeService genericAttributeService, IWorkContext workContext)
    {
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _workContext = workContext;
    }

    /// <summary>Publishes SystemWarningCreatedEvent and shows the warnings the consumers added.</summary>
    public async Task<IActionResult> Warnings()
    {
        var systemWarnings = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(systemWarnings);

        ViewBag.PageTitle = "System warnings";
        return View(systemWarnings.SystemWarnings);
    }

    /// <summary>Sets the admin's active store scope configuration (0 = all stores), as nop does.</summary>
    [HttpPost]
    public async Task<IActionResult> SetStoreScope(int storeId, string returnUrl = "")
    {
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
            NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeId);

        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : RedirectToAction("List", "Plugin");
    }
}
