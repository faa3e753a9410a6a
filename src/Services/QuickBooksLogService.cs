/*
 * Stores integration log rows through the repository, deletes rows older than the retention age
 * read from the all-stores settings, and counts rows per order. Rows below the configured level
 * are dropped before insert. LogAsync takes its settings from the caller instead of loading them,
 * so the filter follows whatever settings object the caller holds.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Writes, purges and counts the integration log rows.
/// </summary>
public class QuickBooksLogService : IQuickBooksLogService
{
    #region Fields

    private readonly IRepository<QuickBooksLog> _logRepository;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public QuickBooksLogService(IRepository<QuickBooksLog> logRepository, ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    public virtual async Task LogAsync(QuickBooksOnlineSettings settings, int storeId, QuickBooksLogType logType, QuickBooksLogLevel logLevel,
        string message, string comment = null, int orderId = 0, string sku = null)
    {
        // A null settings object logs everything; with LogMode Errors only Warning and Error rows
        // are written.
        if (settings?.LogMode == IntegrationLogMode.Errors && logLevel == QuickBooksLogLevel.Information)
            return;

        // The false argument suppresses the entity-inserted event, so event consumers never see
        // log rows.
        await _logRepository.InsertAsync(new QuickBooksLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            Sku = sku,
            Message = message,
            Details = comment == null ? null : CommonHelper.EnsureMaximumLength(comment, QuickBooksOnlineDefaults.MaxLoggedDetailsLength),
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    public virtual async Task DeleteOldRecordsAsync()
    {
        // Store id 0 loads the all-stores value. For example, 30 deletes rows created more than 30
        // days ago, and 0 or less keeps everything.
        var retentionDays = (await _settingService.LoadSettingAsync<QuickBooksOnlineSettings>(0)).LogRetentionDays;
        if (retentionDays <= 0)
            return;

        var olderThanUtc = DateTime.UtcNow.AddDays(-retentionDays);
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        // Rows logged without an order keep the default OrderId 0, so passing 0 counts those rows.
        return await _logRepository.Table.CountAsync(log => log.OrderId == orderId);
    }

    #endregion
}
