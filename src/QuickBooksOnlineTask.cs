/*
 * Runs the main scheduled sync with QuickBooks Online. Each run checks that the plugin is
 * installed, fills order sync state from generic attributes once, uploads orders, and then deletes
 * old integration log records. Every step has its own try/catch, so an exception in one step is
 * logged and the later steps still run. The one exception is the install check, which ends the
 * run.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

public class QuickBooksOnlineTask : IScheduleTask
{
    #region Fields

    private readonly IPluginService _pluginService;
    private readonly IQuickBooksOnlineService _quickBooksOnlineService;
    private readonly IQuickBooksLogService _logService;
    private readonly IQuickBooksOrderSyncService _orderSyncService;
    private readonly IQuickBooksOnlineStateService _stateService;
    private readonly ILogger _logger;
    #endregion

    #region Ctor

    public QuickBooksOnlineTask(IPluginService pluginService, 
        IQuickBooksOnlineService quickBooksOnlineService, 
        IQuickBooksLogService logService,
        IQuickBooksOrderSyncService orderSyncService,
        IQuickBooksOnlineStateService stateService,
        ILogger logger)
    {
        _pluginService = pluginService;
        _quickBooksOnlineService = quickBooksOnlineService;
        _logService = logService;
        _orderSyncService = orderSyncService;
        _stateService = stateService;
        _logger = logger;
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        try
        {
            var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName, LoadPluginsMode.InstalledOnly);
            // Returning here skips the backfill, the upload and the cleanup, so nothing touches
            // QuickBooks or the log while the plugin is not installed.
            if (plugin is not { Installed: true })
                return;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("QuickBooksOnline.Task.BaseCheck %(ExecuteAsync)", ex);
            return;
        }

        // One-time backfill from generic attributes.
        // Per-block so a failure here never blocks sync.
        try
        {
            // Reads the completion flag with false as the fallback, so a store that has never run
            // the backfill starts it on the first run.
            var backfilled = await _stateService.GetValueAsync(QuickBooksOnlineDefaults.StateOrderSyncBackfillCompleted, false, 0, true);
            if (!backfilled)
            {
                await _orderSyncService.BackfillFromGenericAttributesAsync(QuickBooksOnlineDefaults.BackfillPageSize);
                // The flag is set only after the backfill returns without throwing, so an
                // interrupted backfill runs again in full on the next run.
                await _stateService.SetValueAsync(QuickBooksOnlineDefaults.StateOrderSyncBackfillCompleted, true, 0);
            }
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("QuickBooksOnline.Task.GaBackfill %(ExecuteAsync)", ex);
        }

        // Per-block try/catch so a failure in the orders block does not skip log cleanup.
        try
        {
            await _quickBooksOnlineService.UploadOrdersAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("QuickBooksOnline.Task.BaseCheck %(ExecuteAsync)", ex);
        }

        try
        {
            // Cleanup sits in its own block after the upload, so an upload failure does not keep
            // the log table from being pruned.
            await _logService.DeleteOldRecordsAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("QuickBooksOnline.Task.Cleanup %(ExecuteAsync)", ex);
        }
    }

    #endregion
}
