/*
 * Runs as a scheduled job that pulls stock quantities from QuickBooks Online, but only while the
 * plugin is installed. Any exception, from the install check or the download, is caught and
 * logged, so the scheduler never sees a failure from this task.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

public class QuickBooksOnlinePriceQuantityTask : IScheduleTask
{
    #region Fields

    private readonly IPluginService _pluginService;
    private readonly IQuickBooksOnlineService _quickBooksOnlineService;
    private readonly ILogger _logger;

    #endregion

    #region Ctor

    public QuickBooksOnlinePriceQuantityTask(IPluginService pluginService, IQuickBooksOnlineService quickBooksOnlineService, ILogger logger)
    {
        _pluginService = pluginService;
        _quickBooksOnlineService = quickBooksOnlineService;
        _logger = logger;
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        try
        {
            var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName, LoadPluginsMode.InstalledOnly);
            // The pattern also covers a null descriptor, so a missing plugin makes the run return
            // quietly instead of throwing.
            if (plugin is not { Installed: true })
                return;

            await _quickBooksOnlineService.DownloadStockQuantitiesAsync();
        }
        catch (Exception ex)
        {
            // The error is only logged, so a failed download waits for the next scheduled run.
            await _logger.ErrorAsync("QuickBooksOnline.Task %(ExecuteAsync)", ex);
        }
    }

    #endregion
}
