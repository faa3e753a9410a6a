/*
 * Serves the admin pages for tax mappings, which tie a store, a country and optionally a state or
 * province to a QuickBooks Online tax code. The GET actions build models and fill their dropdowns
 * through PrepareAreasAsync, and the POST actions copy form values onto the stored entity and
 * redirect back to the list. The tax-code dropdown and each saved TaxName come live from
 * QuickBooks. This uses the stored refresh token to get an access token, so every form render and
 * every save makes service calls. Success and error messages go through the notification service
 * and survive the redirect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Intuit.Ipp.Data;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Controllers;

public class QuickBooksOnlineTaxMappingController : Nop.Web.Areas.Admin.Controllers.BaseAdminController
{
    #region Fields
    private readonly IAdvancedTaxMappingService _advancedTaxMappingService;
    private readonly IQuickBooksOnlineService _quickBooksOnlineService;
    private readonly IQuickBooksOnlineStateService _stateService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly TestDataPlugin _testDataPlugin;

    #endregion

    #region Ctor

    public QuickBooksOnlineTaxMappingController(
        IAdvancedTaxMappingService advancedTaxMappingService,
        IQuickBooksOnlineService quickBooksOnlineService,
        IQuickBooksOnlineStateService stateService,
        IStoreContext storeContext,
        IStoreService storeService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        TestDataPlugin testDataPlugin)
    {
        _advancedTaxMappingService = advancedTaxMappingService;
        _quickBooksOnlineService = quickBooksOnlineService;
        _stateService = stateService;
        _storeContext = storeContext;
        _storeService = storeService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _testDataPlugin = testDataPlugin;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Messages default to persisting for the next request, so they still show after the
    /// RedirectToAction results returned by the save and delete actions.
    /// </summary>
    private void ErrorNotification(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.ErrorNotification(message, persistForTheNextRequest);
    }

    private void SuccessNotification(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.SuccessNotification(message, persistForTheNextRequest);
    }

    /// <summary>
    /// Only posts the licence message as an error notification. The action carries on and renders
    /// its view whatever the message says.
    /// </summary>
    private async Task EnsureLicenceAsync()
    {
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            ErrorNotification(message);
    }

    private string GetViewPath(string viewName)
    {
        return "~/Plugins/Misc.MelveVo.QuickBooksOnline/Areas/Admin/Views/QuickBooksOnlineTaxMapping/" + viewName + ".cshtml";
    }
    #endregion
    #region Methods

    /// <summary>
    /// Sends the plugin's configure entry point straight to the mapping list.
    /// </summary>
    public IActionResult Configure()
    {
        return RedirectToAction("List");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var searchModel = new Models.AdvancedTaxMappingSearchModel();
        searchModel.SetGridPageSize();
        await EnsureLicenceAsync();
        return View(GetViewPath("List"), searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(Models.AdvancedTaxMappingSearchModel searchModel)
    {
        // The grid's page number starts at one, so subtracting one gives the zero-based page index
        // the service query takes.
        var mappings = await _advancedTaxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
        var model = await new Models.AdvancedTaxMappingListModel().PrepareToGridAsync(searchModel, mappings, () =>
        {
            // The projection is lazy and runs only when PrepareToGridAsync enumerates it. Each row
            // then resolves its store, country and state names through PrepareModelAsync.
            return mappings.SelectAwait(async x => await PrepareModelAsync(x));
        });
        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create()
    {
        var model = new Models.AdvancedTaxMappingModel();
        await PrepareAreasAsync(model);
        await EnsureLicenceAsync();
        return View(GetViewPath("Create"), model);
    }

    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create(Models.AdvancedTaxMappingModel model, bool continueEditing)
    {
        // The posted model brings back only the chosen values, not the dropdown lists, so an
        // invalid post must refill them before the form is shown again.
        if (ModelState.IsValid)
        {
            var entity = new Domain.AdvancedTaxMapping();
            entity.StoreId = model.StoreId;
            entity.CountryId = model.CountryId;
            entity.StateProvinceId = model.StateProvinceId;
            entity.TaxId = model.TaxId;
            // No tax-code list is passed here, so this fetches the codes from QuickBooks again
            // just to look up the display name.
            entity.TaxName = await GetTaxNameAsync(model.TaxId);
            await _advancedTaxMappingService.InsertAsync(entity);
            var message = await _localizationService.GetResourceAsync(MelveVoResourceKey.TaxMapping.Added);
            SuccessNotification(message);
            // With "save and continue", the redirect uses the Id the entity holds after insertion
            // to open the new record's edit page.
            return continueEditing ? RedirectToAction("Edit", new { id = entity.Id }) : RedirectToAction("List");
        }
        await PrepareAreasAsync(model);
        return View(GetViewPath("Create"), model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(int id)
    {
        var entity = await _advancedTaxMappingService.GetByIdAsync(id);
        if (entity is null)
            return RedirectToAction("List");
        var model = new Models.AdvancedTaxMappingModel
        {
            Id = entity.Id,
            StoreId = entity.StoreId,
            CountryId = entity.CountryId,
            StateProvinceId = entity.StateProvinceId,
            TaxId = entity.TaxId,
            TaxName = entity.TaxName
        };
        await PrepareAreasAsync(model);
        await EnsureLicenceAsync();
        return View(GetViewPath("Edit"), model);
    }

    [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(Models.AdvancedTaxMappingModel model, bool continueEditing)
    {
        // The entity is loaded before validation. A missing id therefore redirects to the list
        // even when the form itself is invalid.
        var entity = await _advancedTaxMappingService.GetByIdAsync(model.Id);
        if (entity is null)
            return RedirectToAction("List");
        if (ModelState.IsValid)
        {
            entity.StoreId = model.StoreId;
            entity.CountryId = model.CountryId;
            entity.StateProvinceId = model.StateProvinceId;
            entity.TaxId = model.TaxId;
            // TaxName is rebuilt on every save rather than taken from the posted model. If
            // QuickBooks cannot be reached or the code is gone, the raw TaxId is stored as the
            // name.
            entity.TaxName = await GetTaxNameAsync(model.TaxId);
            await _advancedTaxMappingService.UpdateAsync(entity);
            var message = await _localizationService.GetResourceAsync(MelveVoResourceKey.TaxMapping.Updated);
            SuccessNotification(message);
            return continueEditing ? RedirectToAction("Edit", new { id = entity.Id }) : RedirectToAction("List");
        }
        await PrepareAreasAsync(model);
        return View(GetViewPath("Edit"), model);
    }

    /// <summary>
    /// The action name is set explicitly, so the grid's delete post is routed here. An unknown id
    /// is ignored quietly with a redirect.
    /// </summary>
    [HttpPost, ActionName("Delete")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        var entity = await _advancedTaxMappingService.GetByIdAsync(id);
        if (entity is null)
            return RedirectToAction("List");
        await _advancedTaxMappingService.DeleteAsync(entity);
        var message = await _localizationService.GetResourceAsync(MelveVoResourceKey.TaxMapping.Deleted);
        SuccessNotification(message);
        return RedirectToAction("List");
    }
    #endregion

    #region Utilities

    private async Task<Models.AdvancedTaxMappingModel> PrepareModelAsync(Domain.AdvancedTaxMapping entity)
    {
        var model = new Models.AdvancedTaxMappingModel
        {
            Id = entity.Id,
            StoreId = entity.StoreId,
            CountryId = entity.CountryId,
            StateProvinceId = entity.StateProvinceId,
            TaxId = entity.TaxId,
            TaxName = entity.TaxName
        };
        // Store id 0 means every store and shows as "All". A store id that no longer resolves also
        // falls back to "All", so a deleted store looks like a global mapping.
        model.StoreName = entity.StoreId == 0 ? "All" : (await _storeService.GetStoreByIdAsync(entity.StoreId))?.Name ?? "All";
        // Countries have no "all" option, so a missing country shows as an empty name instead.
        model.CountryName = (await _countryService.GetCountryByIdAsync(entity.CountryId))?.Name ?? "";
        // Same rule as stores: state id 0 shows as "All". For example, a mapping with
        // StateProvinceId 0 for Canada lists as "Canada / All".
        model.StateProvinceName = entity.StateProvinceId == 0 ? "All" : (await _stateProvinceService.GetStateProvinceByIdAsync(entity.StateProvinceId))?.Name ?? "All";
        return model;
    }

    private async Task PrepareAreasAsync(Models.AdvancedTaxMappingModel model)
    {
        // A "0" entry comes before the real stores, matching the zero that PrepareModelAsync shows
        // as "All".
        model.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Text = "All", Value = "0" });
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Text = store.Name, Value = store.Id.ToString() });
        // Hidden countries are included so a mapping can still point at a country that is not
        // shown to shoppers.
        var countries = await _countryService.GetAllCountriesAsync(showHidden: true);
        foreach (var country in countries)
            model.AvailableCountries.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Text = country.Name, Value = country.Id.ToString() });
        model.AvailableStates.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Text = "All", Value = "0" });
        // The states list follows the model's country. A new model with CountryId 0 uses the first
        // country returned. For example, if that country has id 5, its states are listed, matching
        // what the country dropdown shows first. With no countries at all, only the "All" state
        // entry remains.
        var countryId = model.CountryId > 0 ? model.CountryId : countries.FirstOrDefault()?.Id ?? 0;
        if (countryId > 0)
            foreach (var state in await _stateProvinceService.GetStateProvincesByCountryIdAsync(countryId, showHidden: true))
                model.AvailableStates.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Text = state.Name, Value = state.Id.ToString() });
        model.AvailableTaxIds = await GetAvailableTaxIdsAsync();
    }

    private async Task<IList<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>> GetAvailableTaxIdsAsync()
    {
        var availableTaxIds = new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();
        // The active scope picks which settings are loaded, and 0 stands for the shared settings.
        // The store handed to the token service is the current store unless a specific store scope
        // is active.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        if (storeScope > 0)
            store = await _storeService.GetStoreByIdAsync(storeScope);
        var settings = await _stateService.LoadSettingsAsync(storeScope);
        // Without a refresh token the plugin is not yet connected. The list comes back empty with
        // no notification, and tax names then fall back to the raw id.
        if (string.IsNullOrEmpty(settings.RefreshAccessToken))
            return availableTaxIds;
        // This may refresh and store a new access token, so a plain page render can change saved
        // settings.
        var accessToken = await _quickBooksOnlineService.GetAndSaveAccessTokenAsync(settings, store);
        if (string.IsNullOrWhiteSpace(accessToken.AccessToken))
        {
            // Reaching this branch means a refresh token exists but did not give a usable access
            // token.
            this.ErrorNotification("No Token for Quickbooks", true);
            return availableTaxIds;
        }
        // Whatever codes came back are still offered when a message is also returned. The message
        // only adds an error notification and does not empty the list.
        var (taxCodes, message) = await _quickBooksOnlineService.GetTaxIdsAsync(settings, accessToken.AccessToken, true);
        availableTaxIds = taxCodes.Select(taxcode => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
        {
            Text = taxcode.Name,
            Value = taxcode.Id
        }).ToList();
        if (!string.IsNullOrWhiteSpace(message))
            this.ErrorNotification("Error loading tax codes: " + message, true);
        return availableTaxIds;
    }

    /// <summary>
    /// A caller that already holds the tax-code list can pass it in to skip a second fetch from
    /// QuickBooks.
    /// </summary>
    private async Task<string> GetTaxNameAsync(string taxId, IList<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem> availableTaxIds = null)
    {
        // An empty or blank tax id stores an empty name without calling QuickBooks.
        if (string.IsNullOrWhiteSpace(taxId))
            return "";
        if (availableTaxIds is null)
            availableTaxIds = await GetAvailableTaxIdsAsync();
        // Matches on the option's Value, which holds the QuickBooks tax code id, and returns its
        // Name. When there is no match, the id itself is returned, so TaxName is never null.
        return availableTaxIds.FirstOrDefault(t => t.Value == taxId)?.Text ?? taxId;
    }

    #endregion
}
