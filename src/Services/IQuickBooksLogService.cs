/*
 * Declares the integration log: rows of QuickBooksLog written per settings.LogMode, purged by
 * LogRetentionDays, counted per order.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    public interface IQuickBooksLogService
    {
        Task LogAsync(QuickBooksOnlineSettings settings, int storeId, QuickBooksLogType logType, QuickBooksLogLevel logLevel,
            string message, string comment = null, int orderId = 0, string sku = null);
        Task DeleteOldRecordsAsync();
        Task<int> CountByOrderAsync(int orderId);
    }
}
