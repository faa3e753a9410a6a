/*
 * Manages the plugin's lifecycle and shows its admin widget on two order-page zones. Install runs
 * an order backfill from generic attributes, saves default settings, records install state,
 * activates the widget and creates two scheduled tasks. Uninstall removes those tasks, the widget
 * entry, the settings and prefixed generic attributes. Update compares the stored settings Version
 * with 205 and migrates step by step. Install and update both write 205, and both record whether
 * the backfill finished instead of letting a backfill failure stop them.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Logger;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

/// <summary>
/// QuickBooks Online plugin
/// </summary>
public class QuickBooksOnlinePlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Fields

    private readonly ISettingService _settingService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Used only during uninstall, to bulk-delete generic attributes whose key starts with the
    /// plugin's admin prefix.
    /// </summary>
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;

    #endregion

    #region Ctor

    public QuickBooksOnlinePlugin(ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        IWebHelper webHelper,
        IRepository<GenericAttribute> genericAttributeRepository)
    {
        this._settingService = settingService;
        this._scheduleTaskService = scheduleTaskService;
        this._webHelper = webHelper;
        this._genericAttributeRepository = genericAttributeRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // The route name is appended directly to the store location with no separator added, so
        // the result depends on the format of both values.
        return $"{_webHelper.GetStoreLocation()}{QuickBooksOnlineDefaults.ConfigurationRouteName}";
    }

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    /// <returns>Task with the list of zone names</returns>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // A new list is built on each call, so callers can change it without affecting later
        // calls.
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.OrderDetailsBlock,
            AdminWidgetZones.OrderListButtons
        });
    }

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    /// <returns>View component type</returns>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // Only null is rejected; any non-null zone name, even one not returned by
        // GetWidgetZonesAsync, gets the same view component.
        if (widgetZone == null)
            throw new ArgumentNullException(nameof(widgetZone));

        return typeof(Components.QuickBooksOnlineViewComponent);
    }

    /// <summary>
    /// Gets a value indicating whether to hide in the widget list
    /// </summary>
    public bool HideInWidgetList => true;

    /// <summary>
    /// Install the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task InstallAsync()
    {
        ////locales
        await InstallLocaleResources.InstallAsync();

        // Stays false if the backfill throws, and that false is later stored in the state service.
        bool backfillCompleted = false;
        try
        {
            var syncService = EngineContext.Current.Resolve<IQuickBooksOrderSyncService>();
            await syncService.BackfillFromGenericAttributesAsync(QuickBooksOnlineDefaults.BackfillPageSize);
            backfillCompleted = true;
        }
        catch (Exception ex)
        {
            var logger = EngineContext.Current.Resolve<ILogger>();
            // The exception is logged and not rethrown, so installation goes on without the
            // backfill.
            await logger.ErrorAsync("QuickBooks Online: Order backfill failed during install.", ex);
        }

        // One timestamp is captured so the settings' LastUpdated and the stored install date match
        // exactly.
        var installedOnUtc = DateTime.UtcNow;
        // Version is set to 205, the same threshold UpdateAsync checks, so a fresh install skips
        // every migration block.
        await this._settingService.SaveSettingAsync(new QuickBooksOnlineSettings
        {
            Enabled = true,
            SerialNumber = string.Empty,
            showDebugInfo = false,
            LastUpdated = installedOnUtc,
            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,
            MaxUploadAttempts = 5,
            Version = 205
        });

        var stateService = EngineContext.Current.Resolve<IQuickBooksOnlineStateService>();
        await stateService.SetValueAsync(QuickBooksOnlineDefaults.InstallDateStateKey, installedOnUtc);
        await stateService.SetValueAsync(QuickBooksOnlineDefaults.StateOrderSyncBackfillCompleted, backfillCompleted);

        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // The Contains check keeps a repeated install from adding the system name to the active
        // widget list twice.
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await this._settingService.SaveSettingAsync(widgetSettings);
        }

        // A task is inserted only when none of this type exists; it runs every 600 seconds (10
        // minutes), and StopOnError false keeps it scheduled after failures.
        if (await this._scheduleTaskService.GetTaskByTypeAsync(QuickBooksOnlineDefaults.TaskType) == null)
        {
            await this._scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = QuickBooksOnlineDefaults.TaskName,
                Seconds = 600,
                Type = QuickBooksOnlineDefaults.TaskType,
                Enabled = true,
                StopOnError = false
            });
        }

        // Same guard for the second task, which runs every 3600 seconds (hourly).
        if (await this._scheduleTaskService.GetTaskByTypeAsync(QuickBooksOnlineDefaults.PriceQuantityTaskType) == null)
        {
            await this._scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = QuickBooksOnlineDefaults.PriceQuantityTaskName,
                Seconds = 3600,
                Type = QuickBooksOnlineDefaults.PriceQuantityTaskType,
                Enabled = true,
                StopOnError = false
            });
        }

        // The base install is called last, after all plugin-specific setup has finished.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task UninstallAsync()
    {
        ////locales
        await InstallLocaleResources.UnInstallAsync("QuickBooksOnline");

        ////schedule tasks
        var scheduleTask = await this._scheduleTaskService.GetTaskByTypeAsync(QuickBooksOnlineDefaults.TaskType);
        // The null check lets uninstall succeed when the task was already deleted.
        if (scheduleTask != null)
            await this._scheduleTaskService.DeleteTaskAsync(scheduleTask);

        var priceQuantityScheduleTask = await this._scheduleTaskService.GetTaskByTypeAsync(QuickBooksOnlineDefaults.PriceQuantityTaskType);
        if (priceQuantityScheduleTask != null)
            await this._scheduleTaskService.DeleteTaskAsync(priceQuantityScheduleTask);

        ////widgets
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // Remove does nothing if the name is absent, but the widget settings are saved either way.
        widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
        await this._settingService.SaveSettingAsync(widgetSettings);

        ////Settings
        await this._settingService.DeleteSettingAsync<QuickBooksOnlineSettings>();
        // Deletes every generic attribute row, for any entity type, whose key starts with the
        // admin prefix.
        await this._genericAttributeRepository.DeleteAsync(x => x.Key.StartsWith(QuickBooksOnlineDefaults.AdminPageAttributePrefix));

        await base.UninstallAsync();
    }

    /// <summary>
    /// Runs when the plugin's version increments
    /// </summary>
    /// <param name="currentVersion">Current version of the plugin</param>
    /// <param name="targetVersion">Target version of the plugin</param>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        var settingService = EngineContext.Current.Resolve<ISettingService>();
        var settings = await settingService.LoadSettingAsync<QuickBooksOnlineSettings>();

        //plugin update flag to overwrite resource files
        var isUpdated = settings.Version < 205;
        // The flag is passed on so locale resources are overwritten only when the stored version
        // is below 205.
        await InstallLocaleResources.UpdateAsync(isUpdated);

        if (isUpdated)
        {
            // With a stored version of 200, both this block and the one below run; with 201 only
            // the next block runs; with 202 to 204 neither runs, but the version is still raised
            // to 205.
            if (settings.Version < 201)
            {
                settings.PriceMarkup = decimal.Zero;
                // The zero markup is saved at store 0 with cache clearing off, and the loop below
                // then deletes each store-specific override so the shared value applies
                // everywhere.
                await settingService.SaveSettingAsync(settings, x => x.PriceMarkup, 0, false);

                var storeService = EngineContext.Current.Resolve<IStoreService>();
                var allStores = await storeService.GetAllStoresAsync();
                foreach (var store in allStores)
                {
                    await settingService.DeleteSettingAsync<QuickBooksOnlineSettings, decimal>(settings, x => x.PriceMarkup, store.Id);
                }
            }

            if (settings.Version < 202)
            {
                settings.LogMode = IntegrationLogMode.All;
                settings.LogRetentionDays = 30;
                // LogMode and LogRetentionDays are always overwritten, but MaxUploadAttempts is
                // reset to 5 only when it is zero or negative, so a positive value is kept.
                if (settings.MaxUploadAttempts <= 0)
                    settings.MaxUploadAttempts = 5;
                // Each save skips cache clearing; a single ClearCacheAsync after the version save
                // covers them all.
                await settingService.SaveSettingAsync(settings, x => x.LogMode, 0, false);
                await settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, 0, false);
                await settingService.SaveSettingAsync(settings, x => x.MaxUploadAttempts, 0, false);

                // Same pattern as install: a failure is logged, and the completion flag stays
                // false in the state service.
                var backfillCompleted = false;
                try
                {
                    var syncService = EngineContext.Current.Resolve<IQuickBooksOrderSyncService>();
                    await syncService.BackfillFromGenericAttributesAsync(QuickBooksOnlineDefaults.BackfillPageSize);
                    backfillCompleted = true;
                }
                catch (Exception ex)
                {
                    var logger = EngineContext.Current.Resolve<ILogger>();
                    await logger.ErrorAsync("QuickBooks Online: Order backfill failed during update.", ex);
                }

                var stateService = EngineContext.Current.Resolve<IQuickBooksOnlineStateService>();
                await stateService.SetValueAsync(QuickBooksOnlineDefaults.StateOrderSyncBackfillCompleted, backfillCompleted);
            }

            // The version is saved only after the migration steps, so if any earlier save throws,
            // the stored version stays below 205 and the migration runs again on the next update.
            settings.Version = 205;
            await settingService.SaveSettingAsync(settings, x => x.Version, 0, false);
            await settingService.ClearCacheAsync();
        }

        // The base update runs whether or not any migration ran.
        await base.UpdateAsync(currentVersion, targetVersion);
    }

    #endregion
}
