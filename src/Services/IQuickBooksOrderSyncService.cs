/*
 * Declares storage for per-order QuickBooksOrderSync records: lookups by order or record id,
 * insert and update, a filtered paged search, batches of invoice and payment work due at a given
 * time, counts per status, get-or-create and a backfill.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    public interface IQuickBooksOrderSyncService
    {
        Task<QuickBooksOrderSync> GetByOrderIdAsync(int orderId);
        Task<QuickBooksOrderSync> GetByIdAsync(int id);
        Task InsertAsync(QuickBooksOrderSync record);
        Task UpdateAsync(QuickBooksOrderSync record);
        /// <summary>
        /// The default pageSize is int.MaxValue, so default paging returns everything as one page.
        /// </summary>
        Task<IPagedList<QuickBooksOrderSync>> SearchAsync(int? storeId = null, int? statusId = null,
            int? paymentStatusId = null, int? orderId = null, string documentText = null,
            int pageIndex = 0, int pageSize = int.MaxValue);
        /// <summary>
        /// The caller supplies the current UTC time and the batch size, so the due check is not
        /// tied to the clock.
        /// </summary>
        Task<IList<QuickBooksOrderSync>> GetDueAsync(int storeId, System.DateTime utcNow, int batchSize);
        Task<IList<QuickBooksOrderSync>> GetDuePaymentsAsync(int storeId, System.DateTime utcNow, int batchSize);
        Task<IReadOnlyDictionary<QuickBooksSyncStatus, int>> CountByStatusAsync(int? storeId = null);

        /// <summary>
        /// prepareNew is an optional callback that receives a QuickBooksOrderSync and can fill in
        /// fields.
        /// </summary>
        Task<QuickBooksOrderSync> GetOrCreateAsync(Nop.Core.Domain.Orders.Order order,
            MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksSyncStatus initialStatus,
            MelveVo.Plugin.Misc.QuickBooksOnline.Domain.UploadSource source,
            System.Action<MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksOrderSync> prepareNew = null);

        /// <summary>
        /// Processes in pages of 500 by default and returns an int count.
        /// </summary>
        Task<int> BackfillFromGenericAttributesAsync(int pageSize = QuickBooksOnlineDefaults.BackfillPageSize);
    }
}
