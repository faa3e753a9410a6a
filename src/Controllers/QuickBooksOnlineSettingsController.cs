/*
 * Admin controller for a nopCommerce plugin that links a store to QuickBooks Online. It shows and
 * saves the plugin's settings for each store scope, runs the OAuth sign-in and token refresh, and
 * offers manual uploads, log download and licence actions. The GET Configure action builds the
 * whole page model, and most other actions end at it, either by redirect or by calling it
 * directly, so notifications queued to persist appear on that page. Most values go through
 * ISettingService, while the refresh token is kept in the plugin's state service. The store scope
 * from IStoreContext decides whether each value is written for one store or shared, and setting
 * caches are cleared after writes so the next load reads the new values.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Constants;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Extensions;
using MelveVo.Plugin.Misc.QuickBooksOnline.Logger;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Intuit.Ipp.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Controllers;

/// <summary>
/// Every action except CallbackAuth requires the MANAGE_SETTINGS permission. Scope 0 means values
/// shared by all stores; a positive scope selects one store, whose own values can override the
/// shared ones.
/// </summary>
public class QuickBooksOnlineSettingsController : BaseAdminController
{
    private readonly IQuickBooksOnlineService _quickBooksOnlineService;
    /// <summary>
    /// Holds the refresh token and the last-updated stamp apart from ordinary settings, and loads
    /// the settings for a given scope.
    /// </summary>
    private readonly IQuickBooksOnlineStateService _stateService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IOrderService _orderService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IStoreContext _storeContext;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IScheduleTaskRunner _scheduleTaskRunner;
    private readonly INopFileProvider _fileProvider;
    private readonly IStaticCacheManager _staticCacheManager;
    /// <summary>
    /// Supplies licence status, trial dates, the store URL and licence messages; it also renews the
    /// trial and refreshes the plugin registration after a save.
    /// </summary>
    private readonly TestDataPlugin _TestData;
    /// <summary>
    /// Copied once from the injected settings in the constructor, so a debug flag saved during this
    /// request does not change NoteDebugInfo until a new controller is built.
    /// </summary>
    private bool _showDebugInfo;
    private readonly ZENDATRALogger _zendaTraLogger;

    public QuickBooksOnlineSettingsController(IQuickBooksOnlineService quickBooksOnlineService, 
    IQuickBooksOnlineStateService stateService,
    ISettingService settingService, 
    IStoreService storeService,
    IOrderService orderService,
    ILocalizationService localizationService,
    INotificationService notificationService,
    IScheduleTaskService scheduleTaskService,
    IStoreContext storeContext,
    IPaymentPluginManager paymentPluginManager,
    IScheduleTaskRunner taskRunner,
    INopFileProvider fileProvider,
    IStaticCacheManager staticCacheManager,
    TestDataPlugin test_data,
    ZENDATRALogger zendatraLogger, 
    QuickBooksOnlineSettings pluginSettings)
    {
        _quickBooksOnlineService = quickBooksOnlineService;
        _stateService = stateService;
        _settingService = settingService;
        _storeService = storeService;
        _orderService = orderService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _storeContext = storeContext;
        _scheduleTaskRunner = taskRunner;
        _fileProvider = fileProvider;
        _staticCacheManager = staticCacheManager;
        _paymentPluginManager = paymentPluginManager;
        _TestData = test_data;
        _showDebugInfo = pluginSettings.showDebugInfo;
        _zendaTraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes to the plugin log only when debug output was enabled at construction; otherwise the
    /// message is dropped.
    /// </summary>
    private async Task NoteDebugInfo(String message)
    {
        if (_showDebugInfo)
        {
            await _zendaTraLogger.LogMessageAsync(message);
        }
    }
    /// <summary>
    /// Both helpers persist by default, which lets their messages survive the redirects back to
    /// Configure.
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
    /// Builds the app-relative path of a view in the plugin's Views folder; for example,
    /// ConfigurationPaymentList.cshtml becomes
    /// ~/Plugins/Misc.MelveVo.QuickBooksOnline/Views/ConfigurationPaymentList.cshtml.
    /// </summary>
    private string GetTemplateFileName(string viewName)
    {
        return "~/Plugins/Misc.MelveVo.QuickBooksOnline/Views/" + viewName;
    }

    /// <summary>
    /// A null or empty message means there is nothing to report; any other text is shown as an
    /// error banner.
    /// </summary>
    private async Task DisplayLicenceMessageAsync()
    {
        string errorMessage = await _TestData.GetMessageAboutLicenceAsync();
        if (!String.IsNullOrEmpty(errorMessage))
        {
            ErrorNotification(errorMessage);
        }
    }

    /// <summary>
    /// The refresh token is stored in the state service, not ISettingService. When the override box
    /// is ticked, or the scope is 0, the token is written, with null stored as an empty string.
    /// When one store is selected without the override, that store's own value is deleted. A
    /// negative scope matches neither branch, so nothing is written. Example: scope 2 with override
    /// false removes store 2's token, and scope 0 writes the shared token.
    /// </summary>
    private async Task SaveRefreshTokenAsync(string refreshToken, bool overrideForStore, int storeScope)
    {
        if (overrideForStore || storeScope == 0)
        {
            await _stateService.SetValueAsync(QuickBooksOnlineDefaults.StateRefreshAccessToken, refreshToken ?? string.Empty, storeScope);
        }
        else if (storeScope > 0)
        {
            await _stateService.DeleteValueAsync(QuickBooksOnlineDefaults.StateRefreshAccessToken, storeScope);
        }
    }

    /// <summary>
    /// Builds the configuration page for the active store scope. It loads the settings, fills the
    /// dropdowns and the mappings for each payment plugin, adds live lists from QuickBooks when a
    /// refresh token is present, and, for a single store, sets the override flags.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        //load settings for a chosen store scope
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The current store is used for scope 0. A positive scope swaps in the chosen store, and
        // its data feeds the callback URL and the token calls below.
        var store = await _storeContext.GetCurrentStoreAsync();
        if (storeScope > 0)
        {
            store = await _storeService.GetStoreByIdAsync(storeScope);
        }
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(storeScope);
        var settingsViewModel = quickBooksOnlineSettings.ToSettingsModel<ConfigurationModel>();
        settingsViewModel.ActiveStoreScopeConfiguration = storeScope;
        // The callback URL is built from the scoped store, so each store lists its own redirect
        // address.
        settingsViewModel.RedirectURIs = store.CallbackAuthUrl();
        settingsViewModel.LicenseStatus = await _TestData.GetLicenseStatusAsync();

        settingsViewModel.StoreUrl = await _TestData.GetStoreUrlAsync();
        settingsViewModel.TrialPeriodEnd = _TestData.GetTrialPeriodEnd();
        // Each enum dropdown gets one item per member. The text is localized and the value is the
        // member name, which is the string the POST action passes to Enum.Parse. The item that
        // matches the stored setting is preselected.
        foreach (ProductKey productKey in Enum.GetValues(typeof(ProductKey)))
        {
            SelectListItem productKeyItem = new()
            {
                Text = await _localizationService.GetLocalizedEnumAsync(productKey),
                Value = productKey.ToString(),
                Selected = productKey == quickBooksOnlineSettings.ProductKey
            };
            settingsViewModel.AvailableProductKeys.Add(productKeyItem);
        }
        foreach (CompanyType companyType in Enum.GetValues(typeof(CompanyType)))
        {
            SelectListItem companyTypeItem = new()
            {
                Text = await _localizationService.GetLocalizedEnumAsync(companyType),
                Value = companyType.ToString(),
                Selected = companyType == quickBooksOnlineSettings.CompanyType
            };
            settingsViewModel.AvailableCompanyTypes.Add(companyTypeItem);
        }
        foreach (QuickBooksDesctination quickBooksDesctination in Enum.GetValues(typeof(QuickBooksDesctination)))
        {
            SelectListItem quickBooksDesctinationItem = new()
            {
                Text = await _localizationService.GetLocalizedEnumAsync(quickBooksDesctination),
                Value = quickBooksDesctination.ToString(),
                Selected = quickBooksDesctination == quickBooksOnlineSettings.QuickBooksDesctination
            };
            settingsViewModel.AvailableQuickBooksDesctinations.Add(quickBooksDesctinationItem);
        }
        foreach (UploadMode uploadMode in Enum.GetValues(typeof(UploadMode)))
        {
            SelectListItem uploadModeItem = new()
            {
                Text = await _localizationService.GetLocalizedEnumAsync(uploadMode),
                Value = uploadMode.ToString(),
                Selected = uploadMode == quickBooksOnlineSettings.UploadMode
            };
            settingsViewModel.AvailableUploadModes.Add(uploadModeItem);
        }
        foreach (IntegrationLogMode logMode in Enum.GetValues(typeof(IntegrationLogMode)))
        {
            SelectListItem logModeItem = new()
            {
                Text = await _localizationService.GetLocalizedEnumAsync(logMode),
                Value = logMode.ToString(),
                Selected = logMode == quickBooksOnlineSettings.LogMode
            };
            settingsViewModel.AvailableLogModes.Add(logModeItem);
        }
        // The POST action saves LogRetentionDays only at scope 0, so when one store is selected
        // the shared value is shown instead.
        if (storeScope > 0)
        {
            settingsViewModel.LogRetentionDays = (await _settingService.LoadSettingAsync<QuickBooksOnlineSettings>(0)).LogRetentionDays;
        }
        // For each payment plugin, three values are read from keys made of a prefix plus the
        // plugin's system name: the QuickBooks payment method, the deposit account and the
        // upload-unpaid flag. The final true asks for the shared value when the store has none. A
        // null system name becomes an empty suffix.
        var paymentMethods = await _paymentPluginManager.LoadAllPluginsAsync();
        foreach (var pm in paymentMethods)
        {
            var pmSystemName = pm.PluginDescriptor.SystemName ?? "";
            var nopPm = new ConfigurationModel.NopcommercePaymentMethod { SystemName = pmSystemName, FriendlyName = pm.PluginDescriptor.FriendlyName };
            nopPm.PaymentMethodId = await _settingService.GetSettingByKeyAsync<string>(QuickBooksOnlineDefaults.PAYMENT_METHODS + pmSystemName, "", storeScope, true);
            nopPm.DepositToAccountId = await _settingService.GetSettingByKeyAsync<string>(QuickBooksOnlineDefaults.PAYMENT_METHODS_DEPOSIT_TO_ACCOUNT + pmSystemName, "", storeScope, true);
            nopPm.UploadUnpaid = await _settingService.GetSettingByKeyAsync<bool>(QuickBooksOnlineDefaults.PAYMENT_METHODS_UPLOAD_UNPAID + pmSystemName, false, storeScope, true);
            settingsViewModel.PaymentMethods.Add(nopPm);
        }
        // Live QuickBooks data is fetched only when the mapped model carries a refresh token.
        // Without one, the tax, payment method and account lists keep whatever the model starts
        // with, and only the placeholders below are added.
        if (!String.IsNullOrEmpty(settingsViewModel.RefreshAccessToken))
        {
            // A blank access token means the token call failed. The page still renders, but with
            // an error banner and no live lists.
            QuickBooksToken qbo_token = await _quickBooksOnlineService.GetAndSaveAccessTokenAsync(quickBooksOnlineSettings, store);
            if (String.IsNullOrWhiteSpace(qbo_token.AccessToken))
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Error.CannotRefreshToken"), true);
            }
            else
            {
                (IList<TaxCode> taxids, string taxCodesError) = await _quickBooksOnlineService.GetTaxIdsAsync(quickBooksOnlineSettings, qbo_token.AccessToken, true);
                // Each list call returns items plus an error text. The items are still shown when
                // an error text comes back, and the error is added as a separate banner.
                settingsViewModel.AvailableTaxIds = taxids.Select(taxcode => new SelectListItem() { Text = taxcode.Name, Value = taxcode.Id }).ToList();
                if (!String.IsNullOrWhiteSpace(taxCodesError))
                {
                    ErrorNotification(String.Concat("Production Notes : ", taxCodesError), true);
                }
                (IList<PaymentMethod> paymentMethodItems, string paymentMethodsError) = await _quickBooksOnlineService.GetPaymentMethodsAsync(quickBooksOnlineSettings, qbo_token.AccessToken);
                // Inactive QuickBooks entries stay selectable, but the NotActive suffix is added
                // to their label.
                settingsViewModel.AvailablePaymentMethods = paymentMethodItems
                    .Select(paymentMethod => new SelectListItem() { Text = paymentMethod.Name + (paymentMethod.Active ? "" : PluginResources.NotActive), Value = paymentMethod.Id })
                    .ToList();
                if (!String.IsNullOrWhiteSpace(paymentMethodsError))
                {
                    ErrorNotification(String.Concat("Production Notes : ", paymentMethodsError), true);
                }
                (IList<Account> availableDepositAccounts, string accountIdsError) = await _quickBooksOnlineService.GetAccountIdsAsync(quickBooksOnlineSettings, qbo_token.AccessToken);
                settingsViewModel.AvailableDepositAccounts = availableDepositAccounts
                    .Select(depositAccount => new SelectListItem() { Text = depositAccount.Name + (depositAccount.Active ? "" : PluginResources.NotActive), Value = depositAccount.Id })
                    .ToList();
                if (!String.IsNullOrWhiteSpace(accountIdsError))
                {
                    ErrorNotification(String.Concat("Production Notes : ", accountIdsError), true);
                }
            }
        }
        // The placeholders are inserted at index 0 after the lists are filled. Their empty value
        // is what a payment plugin with no saved mapping matches.
        settingsViewModel.AvailablePaymentMethods.Insert(0, new SelectListItem() { Text = await _localizationService.GetResourceAsync("ZENDATRA.QBO.Common.SelectOne"), Value = "" });
        settingsViewModel.AvailableDepositAccounts.Insert(0, new SelectListItem() { Text = await _localizationService.GetResourceAsync("ZENDATRA.QBO.Common.SelectOne"), Value = "" });
        if (storeScope > 0)
        {
            // Override flags only matter for a single store, and each is true when a value is
            // saved under that store. The refresh token flag asks the state service, because that
            // is where the token is stored.
            settingsViewModel.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.Enabled, storeScope);
            settingsViewModel.ClientID_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.ClientID, storeScope);
            settingsViewModel.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.ClientSecret, storeScope);
            settingsViewModel.RefreshAccessToken_OverrideForStore = await _stateService.ValueExistsAsync(QuickBooksOnlineDefaults.StateRefreshAccessToken, storeScope);
            settingsViewModel.RealmId_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.RealmId, storeScope);
            settingsViewModel.DefaultTaxId_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.DefaultTaxId, storeScope);
            settingsViewModel.ShippingTaxId_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.ShippingTaxId, storeScope);
            settingsViewModel.TaxExemptId_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.TaxExemptId, storeScope);
            settingsViewModel.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.UseSandbox, storeScope);
            settingsViewModel.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.SupportMultiCurrency, storeScope);
            settingsViewModel.OverwriteTaxes_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.OverwriteTaxes, storeScope);
            settingsViewModel.SupportBundledProducts_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.SupportBundledProducts, storeScope);
            settingsViewModel.PriceMarkup_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.PriceMarkup, storeScope);
            settingsViewModel.UploadPrice_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.UploadPrice, storeScope);
            settingsViewModel.UploadStockQuantity_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.UploadStockQuantity, storeScope);
            settingsViewModel.ProductKey_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.ProductKey, storeScope);
            settingsViewModel.CompanyType_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.CompanyType, storeScope);
            settingsViewModel.QuickBooksDesctination_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.QuickBooksDesctination, storeScope);
            settingsViewModel.UploadMode_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.UploadMode, storeScope);
            settingsViewModel.LogMode_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.LogMode, storeScope);
            settingsViewModel.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(quickBooksOnlineSettings, x => x.MaxUploadAttempts, storeScope);
        }
        // Licence messages are queued last, so they appear alongside any errors raised while the
        // page was built.
        await DisplayLicenceMessageAsync();
        return View(GetTemplateFileName("ConfigurationPaymentList.cshtml"), settingsViewModel);
    }

    /// <summary>
    /// Saves the posted settings for the active scope, then calls the GET action to render the
    /// page. The page therefore shows the values as stored, not as posted.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model, IFormCollection form)
    {
        // With invalid input nothing is saved, and the page is rebuilt from the stored settings.
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        //load settings for a chosen store scope
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(storeScope);

        // The current tax IDs are kept before the model is mapped, so a blank posted tax ID keeps
        // the stored one. For example, a stored DefaultTaxId of 5 with an empty post stays 5.
        string default_tax_id, shipping_tax_id, tax_exempt_id;
        default_tax_id = quickBooksOnlineSettings.DefaultTaxId;
        shipping_tax_id = quickBooksOnlineSettings.ShippingTaxId;
        tax_exempt_id = quickBooksOnlineSettings.TaxExemptId;
        quickBooksOnlineSettings = model.ToSettings(quickBooksOnlineSettings);

        // A null or empty serial number is stored as an empty string; any other value is trimmed.
        quickBooksOnlineSettings.SerialNumber = String.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
        // Each dropdown falls back to a fixed default when nothing was posted. A non-empty value
        // that is not a member name makes Enum.Parse throw, and this action does not catch it.
        ProductKey product_key = ProductKey.Sku;
        if (!String.IsNullOrEmpty(model.ProductKey))
        {
            product_key = (ProductKey)Enum.Parse(typeof(ProductKey), model.ProductKey);
        }
        quickBooksOnlineSettings.ProductKey = product_key;
        CompanyType company_type = CompanyType.USA;
        if (!String.IsNullOrEmpty(model.CompanyType))
        {
            company_type = (CompanyType)Enum.Parse(typeof(CompanyType), model.CompanyType);
        }
        quickBooksOnlineSettings.CompanyType = company_type;
        QuickBooksDesctination quickBooksDesctination = QuickBooksDesctination.SalesReceipt;
        if (!String.IsNullOrEmpty(model.QuickBooksDesctination))
        {
            quickBooksDesctination = (QuickBooksDesctination)Enum.Parse(typeof(QuickBooksDesctination), model.QuickBooksDesctination);
        }
        quickBooksOnlineSettings.QuickBooksDesctination = quickBooksDesctination;
        UploadMode upload_mode = UploadMode.Manual;
        if (!String.IsNullOrEmpty(model.UploadMode))
        {
            upload_mode = (UploadMode)Enum.Parse(typeof(UploadMode), model.UploadMode);
        }
        quickBooksOnlineSettings.UploadMode = upload_mode;

        // Log mode uses TryParse instead, so an unknown name falls back to All rather than
        // throwing.
        IntegrationLogMode log_mode = IntegrationLogMode.All;
        if (!String.IsNullOrEmpty(model.LogMode) && Enum.TryParse(model.LogMode, out IntegrationLogMode log_mode_value))
        {
            log_mode = log_mode_value;
        }
        quickBooksOnlineSettings.LogMode = log_mode;

        // Upload attempts are kept between 1 and 100, so 0 becomes 1 and 250 becomes 100. Negative
        // retention days become 0.
        quickBooksOnlineSettings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);
        quickBooksOnlineSettings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);

        if (string.IsNullOrWhiteSpace(quickBooksOnlineSettings.DefaultTaxId))
        {
            quickBooksOnlineSettings.DefaultTaxId = default_tax_id;
        }
        if (string.IsNullOrWhiteSpace(quickBooksOnlineSettings.ShippingTaxId))
        {
            quickBooksOnlineSettings.ShippingTaxId = shipping_tax_id;
        }
        if (string.IsNullOrWhiteSpace(quickBooksOnlineSettings.TaxExemptId))
        {
            quickBooksOnlineSettings.TaxExemptId = tax_exempt_id;
        }

        // These four values are always written at scope 0, whatever store is selected, so all
        // stores share them.
        await _settingService.SaveSettingAsync(quickBooksOnlineSettings, x => x.showDebugInfo, 0);
        await _settingService.SaveSettingAsync(quickBooksOnlineSettings, x => x.SerialNumber, 0);
        await _stateService.SetValueAsync(QuickBooksOnlineDefaults.StateLastUpdated, quickBooksOnlineSettings.LastUpdated, 0);
        await _settingService.SaveSettingAsync(quickBooksOnlineSettings, x => x.LogRetentionDays, 0);
        // In nopCommerce, SaveSettingOverridablePerStoreAsync writes the value for the scope when
        // the override box is ticked or the scope is 0. Otherwise it deletes the store's own
        // value, which is the same rule SaveRefreshTokenAsync applies.
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.ClientID, model.ClientID_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeScope);
        // The refresh token follows the same override rule, but SaveRefreshTokenAsync writes it to
        // the state service.
        await SaveRefreshTokenAsync(quickBooksOnlineSettings.RefreshAccessToken, model.RefreshAccessToken_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.RealmId, model.RealmId_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.DefaultTaxId, model.DefaultTaxId_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.ShippingTaxId, model.ShippingTaxId_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.TaxExemptId, model.TaxExemptId_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.OverwriteTaxes, model.OverwriteTaxes_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.SupportBundledProducts, model.SupportBundledProducts_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.PriceMarkup, model.PriceMarkup_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.UploadPrice, model.UploadPrice_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.UploadStockQuantity, model.UploadStockQuantity_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.ProductKey, model.ProductKey_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.CompanyType, model.CompanyType_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.QuickBooksDesctination, model.QuickBooksDesctination_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.UploadMode, model.UploadMode_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.LogMode, model.LogMode_OverrideForStore, storeScope);
        await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope);

        // For each payment plugin, the values are read from form fields named with a prefix plus
        // the system name. They are written for the active scope with no override check.
        var paymentMethods = await _paymentPluginManager.LoadAllPluginsAsync();
        foreach (var pm in paymentMethods)
        {
            await _settingService.SetSettingAsync(QuickBooksOnlineDefaults.PAYMENT_METHODS + pm.PluginDescriptor.SystemName, form[$"pmId_{pm.PluginDescriptor.SystemName}"], storeScope);
            await _settingService.SetSettingAsync(QuickBooksOnlineDefaults.PAYMENT_METHODS_DEPOSIT_TO_ACCOUNT + pm.PluginDescriptor.SystemName, form[$"depositAccount_{pm.PluginDescriptor.SystemName}"], storeScope);
            // A checked box posts the text on. A missing field reads as an empty string, so an
            // unchecked box saves false.
            await _settingService.SetSettingAsync(QuickBooksOnlineDefaults.PAYMENT_METHODS_UPLOAD_UNPAID + pm.PluginDescriptor.SystemName, form[$"uploadUnpaid_{pm.PluginDescriptor.SystemName}"].ToString() == "on", storeScope);
        }
        // Both caches are cleared so that the GET call below reads the values just saved, not
        // cached ones.
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        //Refresh plugin Register
        await _TestData.RefreshRegisterAsync();
        // The success banner persists, so it shows on the page rendered by the GET call below.
        string saveMessage = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
        SuccessNotification(saveMessage);
        return await Configure();
    }

    /// <summary>
    /// Reinstalls the plugin's locale resources. Any exception becomes an error banner, and either
    /// way the user is sent back to Configure.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            //Actualiza los locale (Locale resources)
            await InstallLocaleResources.InstallAsync();

            string successMessage = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Install.Success.LocaleResourcesInstalled");
            SuccessNotification(successMessage);
        }
        catch (Exception ex)
        {
            await _notificationService.ErrorNotificationAsync(ex);
        }

        return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
    }

    /// <summary>
    /// Empties the plugin log, then returns to the configuration page.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public IActionResult ClearLogFile()
    {
        _zendaTraLogger.ClearLogFile();

        return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
    }

    /// <summary>
    /// Sends the whole log as a plain text download named after the log file. When the logger
    /// returns null, the user is sent back to Configure instead.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        byte[] data = await _zendaTraLogger.ReadAllBytesAsync();
        if (data is not null)
        {
            string fileName = _fileProvider.GetFileName(_zendaTraLogger.GetLogFilePath());

            return File(data, MimeTypes.TextPlain, fileName);
        }

        return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
    }

    /// <summary>
    /// Takes a task id and answers with JSON holding success and message. Id 0 runs the order
    /// upload within this request, and id 1 runs the plugin's scheduled task through the task
    /// runner. Any other id finds no task and reports an error.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask(int taskid)
    {
        if (taskid == 0)
        {
            try
            {
                // The run result carries counts, a busy flag and error texts, and the reply
                // message is built from them.
                QuickBooksRunResult runResult = await _quickBooksOnlineService.UploadOrdersAsync(null, true);
                string message;
                // Busy with nothing processed means another run held the upload, so only that
                // notice is shown. Otherwise the counts fill the UploadComplete text in this
                // order: processed, succeeded, failed, skipped, payments created, for example 3,
                // 2, 1, 0, 2. The busy notice is appended when the flag is set.
                if (runResult.IsBusy && runResult.Processed == 0)
                {
                    message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Info.UploadAlreadyRunning");
                }
                else
                {
                    message = string.Format(
                        await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Info.UploadComplete"),
                        runResult.Processed,
                        runResult.Succeeded,
                        runResult.Failed,
                        runResult.Skipped,
                        runResult.PaymentsCreated);
                    if (runResult.IsBusy)
                    {
                        message += " " + await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Info.UploadAlreadyRunning");
                    }
                }
                var errors = runResult.Errors;
                // Error texts are appended to the message. Any error makes success false, even
                // when some orders went through.
                if (errors.Any())
                {
                    message += " " + string.Join(" ", errors);
                }
                return Json(new
                {
                    success = runResult.Errors.Any() == false,
                    message = message
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    message = string.Format("Error running manual upload task. ({0})", ex.Message)
                });
            }
        }
        else
        {
            try
            {
                // The task stays null for any id other than 1, and the null check below turns that
                // into an exception that becomes a JSON error.
                ScheduleTask scheduleTask = null;

                if (taskid == 1)
                {
                    scheduleTask = await _scheduleTaskService.GetTaskByTypeAsync(QuickBooksOnlineDefaults.TaskType);
                }

                if (scheduleTask == null)
                {
                    throw new Exception("Schedule task cannot be loaded");
                }

                // In nopCommerce's runner these flags are forceRun, throwException and
                // ensureRunOnOneWebFarmInstance. The task therefore runs now on this instance, and
                // a failure reaches the catch below.
                await _scheduleTaskRunner.ExecuteAsync(scheduleTask, true, true, false);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    message = string.Format("Error running manual upload task. ({0})", ex.Message)
                });
            }

        }
        // Reached only after the scheduled task finishes without throwing; the id 0 branch always
        // returns earlier.
        return Json(new
        {
            success = true,
            message = "Done!",
        });
    }

    /// <summary>
    /// Shares the Configure action name and is chosen when the posted form contains the createtoken
    /// field. It builds the QuickBooks authorization URL for the scoped store and sends the browser
    /// there. On failure it shows the exception text and returns to Configure.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("createtoken")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CreateRefreshToken()
    {
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(storeScope);

        Store store = await _storeContext.GetCurrentStoreAsync();
        if (storeScope != 0)
        {
            store = await _storeService.GetStoreByIdAsync(storeScope);
        }

        String oauthLink = "";
        try
        {
            oauthLink = await _quickBooksOnlineService.GetAuthorizationURLAsync(quickBooksOnlineSettings, store);
        }
        catch (Exception ex)
        {
            ErrorNotification(string.Concat("Ocurrió una Excepción : ", ex.Message), true);
            return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
        }
        return Redirect(oauthLink);
    }

    /// <summary>
    /// Receives the authorization code and realm ID as request values after sign-in. It exchanges
    /// the code for a refresh token and stores the token and realm for the active scope. A blank
    /// token, or any exception, ends with an error banner and a redirect to Configure.
    /// </summary>
    public async Task<IActionResult> CallbackAuth(string code, string realmId)
    {
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(storeScope);

        Store store = await _storeContext.GetCurrentStoreAsync();
        if (storeScope != 0)
        {
            store = await _storeService.GetStoreByIdAsync(storeScope);
        }

        string refreshToken = "";
        try
        {
            refreshToken = await _quickBooksOnlineService.GetRefreshTokenAsync(quickBooksOnlineSettings, store, code);
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Error.CannotRefreshToken"), true);
                return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
            }

            quickBooksOnlineSettings.RefreshAccessToken = refreshToken;
            quickBooksOnlineSettings.RealmId = realmId;
            // storeScope != 0 is passed as the override flag. A store selected in the admin
            // therefore always gets its own token and realm, while scope 0 writes the shared
            // values.
            await SaveRefreshTokenAsync(quickBooksOnlineSettings.RefreshAccessToken, storeScope != 0, storeScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(quickBooksOnlineSettings, x => x.RealmId, storeScope != 0, storeScope);

            // The setting caches and every cache entry under the plugin prefix are cleared, so
            // later token calls use the new values.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            //now clear settings cache
            await _staticCacheManager.RemoveByPrefixAsync(QuickBooksOnlineDefaults.CacheKeyPrefix);
        }
        catch (Exception ex)
        {
            // The exception text is logged only when debug output is on, but it is always shown as
            // a banner.
            await NoteDebugInfo("Callback Auth Exception : " + ex.Message);
            ErrorNotification(String.Concat("Ocurrió Excepción al recuperar el token : ", ex.Message), true);
        }
        return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
    }

    /// <summary>
    /// Chosen when the posted form contains the refreshtoken field. Requests a new access token
    /// with the stored refresh token, then reports success or the returned error text.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("refreshtoken")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RefreshAccessToken()
    {
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(storeScope);

        Store store = await _storeContext.GetCurrentStoreAsync();
        if (storeScope != 0)
        {
            store = await _storeService.GetStoreByIdAsync(storeScope);
        }

        // The stored token is kept so that a rotated refresh token can be detected. When the
        // response carries a non-blank token that differs, it replaces the stored one through
        // SaveRefreshTokenAsync. A matching or blank token leaves storage as it is.
        string storedRefreshToken = quickBooksOnlineSettings.RefreshAccessToken;
        try
        {
            QuickBooksToken qbo_token = await _quickBooksOnlineService.GetAccessTokenAsync(quickBooksOnlineSettings, store);
            if (String.IsNullOrWhiteSpace(qbo_token.ErrorMessage))
            {
                if (!String.IsNullOrWhiteSpace(qbo_token.RefreshToken) && storedRefreshToken != qbo_token.RefreshToken)
                {
                    quickBooksOnlineSettings.RefreshAccessToken = qbo_token.RefreshToken;
                    await SaveRefreshTokenAsync(quickBooksOnlineSettings.RefreshAccessToken, storeScope != 0, storeScope);
                }
                SuccessNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Info.TokenRefreshed"), true);
            }
            else
            {
                ErrorNotification(qbo_token.ErrorMessage ?? "", true);
            }
        }
        catch (Exception ex)
        {
            ErrorNotification(String.Concat("Ocurrió Excepción al recuperar el token : ", ex.Message), true);
        }
        return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
    }

    /// <summary>
    /// Chosen when the posted form contains the pnbtestapi field. Runs the service's API test for
    /// the scoped store. A false result shows the cannot-recover-company-name error, and an
    /// exception shows its message.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("pnbtestapi")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestAPI()
    {
        await NoteDebugInfo("testing Api");
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        Store store = await _storeContext.GetCurrentStoreAsync();
        if (storeScope != 0)
        {
            store = await _storeService.GetStoreByIdAsync(storeScope);
        }

        try
        {
            if (await _quickBooksOnlineService.TestAPIAsync(store))
            {
                SuccessNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Info.ApiSuccess"), true);
            }
            else
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Error.CannotRecoverCompanyName"), true);
            }
        }
        catch (Exception ex)
        {
            ErrorNotification(string.Concat("Ocurrió una Excepción al Recuperar QueryService : ", ex.Message), true);
        }
        return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
    }

    /// <summary>
    /// Asks for a trial renewal. On failure it logs the debug text when debug output is on and
    /// shows each recorded error as its own banner; a failure with no recorded errors shows no
    /// banner. On success it shows the trial-extended message.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        if (!await _TestData.RenewTrialPeriodAsync())
        {
            await NoteDebugInfo(_TestData.GetDebug());
            if (_TestData.HasErrors())
            {
                foreach (var error in _TestData.GetErrors())
                {
                    ErrorNotification(error, true);
                }
            }
        }
        else
        {
            SuccessNotification(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.QBO.Info.TrialExtended"), true);
        }

        return RedirectToAction("Configure", "QuickBooksOnlineSettings", new { area = "Admin" });
    }
}
