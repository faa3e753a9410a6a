/*
 * Moves orders into the QuickBooks upload queue and starts upload runs. QueueOrdersAsync and
 * QueueOnOrderPaidAsync only change QuickBooksOrderSync records. They set either the sales
 * document or its invoice payment back to Pending, clearing attempts, errors and retry times so a
 * later run picks them up. CreatePaymentManuallyAsync takes the per-store upload lock and creates
 * an invoice payment at once through CreatePaymentForRecordAsync. UploadOrdersAsync checks the
 * licence once, then runs UploadOrdersPerStoreAsync for every store, or for one store, collecting
 * errors into one QuickBooksRunResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    /// <summary>
    /// Creates the payment for an invoice that is already uploaded, on demand. The checks run from
    /// cheapest to most expensive: the order exists and is not deleted, the store's settings are
    /// enabled, the licence is valid, and then the store lock is taken. Each failed check returns a
    /// null record with a Failure result.
    /// </summary>
    public virtual async Task<(QuickBooksOrderSync? Record, QuickBooksUploadResult Result)> CreatePaymentManuallyAsync(int orderId)
    {
        Order order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted)
        {
            return (null, Failure($"{b.a("", 58714)}{orderId}{b.a("", 60404)}"));
        }
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(order.StoreId);
        if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
        {
            return (null, Failure(b.a("", 57837)));
        }
        // A non-empty string from GetLicenseStatusAsync is itself the error to report; null or
        // empty means uploads are allowed.
        string licenseError = await GetLicenseStatusAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            return (null, Failure(licenseError));
        }
        // The lock is per store and is shared with other uploads of the same store, so a manual
        // payment cannot overlap a run for that store. The wait is bounded by ManualRunWait. On
        // timeout the lock was never taken, which is why this return sits outside the try/finally
        // that releases it.
        SemaphoreSlim uploadLock = GetUploadLock(order.StoreId);
        if (!(await uploadLock.WaitAsync(QuickBooksOnlineDefaults.ManualRunWait)))
        {
            return (null, Failure(b.a("", 59903)));
        }
        try
        {
            QuickBooksOrderState orderState = await GetOrderStateAsync(order);
            QuickBooksOrderSync syncRecord = orderState.SyncRecord;
            // Only an Uploaded invoice can take a payment. A missing record, a record that is not
            // Uploaded, or another document type is refused; a null document type is compared as
            // the enum's default value.
            if (syncRecord == null || syncRecord.Status != QuickBooksSyncStatus.Uploaded || syncRecord.SalesDocumentType.GetValueOrDefault() != QuickBooksDesctination.Invoice)
            {
                return (syncRecord, Failure(b.a("", 59522)));
            }
            // An existing PaymentId means the payment is already in QuickBooks, and creating
            // another one would duplicate it.
            if (!string.IsNullOrWhiteSpace(syncRecord.PaymentId))
            {
                return (syncRecord, Failure(b.a("", 57497) + syncRecord.PaymentId + b.a("", 59646)));
            }
            // Attempts is reset unless the last payment attempt failed, so a Failed record carries
            // its attempt count into this attempt.
            if (syncRecord.PaymentStatus != QuickBooksPaymentStatus.Failed)
            {
                syncRecord.Attempts = 0;
            }
            // CreatePaymentForRecordAsync persists the final payment status on its success, skip
            // and fail paths.
            syncRecord.PaymentStatus = QuickBooksPaymentStatus.Pending;
            // store and serviceContext are passed as null, so the callee loads the store and
            // fetches a fresh access token itself.
            return (syncRecord, await CreatePaymentForRecordAsync(syncRecord, order, quickBooksOnlineSettings, UploadSource.Manual, null, null));
        }
        finally
        {
            // Released in finally so an exception during payment creation does not leave the store
            // locked for later runs.
            uploadLock.Release();
        }
    }

    /// <summary>
    /// Marks the selected orders for the next upload run and reports how many were queued. Ids are
    /// reduced to distinct positive values. Skipped is the distinct id count minus Queued, so ids
    /// with no matching order also count as skipped. Example: {5, 5, 0, 7, 9} becomes {5, 7, 9}; if
    /// only 7 is queued, the result is (1, 2).
    /// </summary>
    public virtual async Task<(int Queued, int Skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        int[] ids = (orderIds ?? new List<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        if (ids.Length == 0)
        {
            return (Queued: 0, Skipped: 0);
        }
        int queued = 0;
        // Settings are cached per store for the length of this call, so a batch from one store
        // loads them once.
        Dictionary<int, QuickBooksOnlineSettings> settingsByStore = new Dictionary<int, QuickBooksOnlineSettings>();
        foreach (Order order in await _orderService.GetOrdersByIdsAsync(ids))
        {
            // Deleted and cancelled orders, orders CanUploadOrderAsync rejects, and stores that
            // are disabled or not configured are passed over without any write and counted as
            // skipped.
            if (order.Deleted || (order.OrderStatus == OrderStatus.Cancelled))
            {
                continue;
            }
            if (!(await CanUploadOrderAsync(order)))
            {
                continue;
            }
            if (!settingsByStore.TryGetValue(order.StoreId, out QuickBooksOnlineSettings settings))
            {
                settings = await _stateService.LoadSettingsAsync(order.StoreId);
                settingsByStore[order.StoreId] = settings;
            }
            if (!IsEnabledAndConfigured(settings))
            {
                continue;
            }
            QuickBooksOrderState orderState = await GetOrderStateAsync(order);
            // When a sales document already exists, only its invoice payment can be queued again.
            // The order must be Paid in the shop, the document must be an invoice without a
            // PaymentId, and the last payment state must be Failed, Abandoned or Skipped. Anything
            // else is left alone and counts as skipped.
            if (orderState.HasSalesDocument)
            {
                QuickBooksOrderSync syncRecord = orderState.SyncRecord;
                if (syncRecord != null && order.PaymentStatus == PaymentStatus.Paid && syncRecord.SalesDocumentType.GetValueOrDefault() == QuickBooksDesctination.Invoice && string.IsNullOrWhiteSpace(syncRecord.PaymentId) && (syncRecord.PaymentStatus == QuickBooksPaymentStatus.Failed || syncRecord.PaymentStatus == QuickBooksPaymentStatus.Abandoned || syncRecord.PaymentStatus == QuickBooksPaymentStatus.Skipped))
                {
                    syncRecord.PaymentStatus = QuickBooksPaymentStatus.Pending;
                    syncRecord.Attempts = 0;
                    syncRecord.LastError = null;
                    syncRecord.NextAttemptOnUtc = null;
                    syncRecord.LastSource = source;
                    await _orderSyncService.UpdateAsync(syncRecord);
                    queued++;
                }
                continue;
            }
            // Otherwise the record is reused or created, then forced to Pending with its retry
            // fields cleared. This means Failed, Abandoned and Skipped documents are also uploaded
            // again on the next run.
            QuickBooksOrderSync quickBooksOrderSync = orderState.SyncRecord ?? await _orderSyncService.GetOrCreateAsync(order, QuickBooksSyncStatus.Pending, source, null);
            quickBooksOrderSync.Status = QuickBooksSyncStatus.Pending;
            quickBooksOrderSync.Attempts = 0;
            quickBooksOrderSync.LastError = null;
            quickBooksOrderSync.NextAttemptOnUtc = null;
            quickBooksOrderSync.LastSource = source;
            await _orderSyncService.UpdateAsync(quickBooksOrderSync);
            queued++;
        }
        return (Queued: queued, Skipped: ids.Length - queued);
    }

    /// <summary>
    /// Reacts to an order becoming paid. If a sales document exists, it queues the invoice payment
    /// again. Otherwise, and only in Automatic upload mode, it queues the document itself.
    /// Exceptions are logged and swallowed so the caller carries on.
    /// </summary>
    public virtual async Task QueueOnOrderPaidAsync(Order order, QuickBooksOnlineSettings quickBooksOnlineSettings)
    {
        if (order == null || quickBooksOnlineSettings == null)
        {
            return;
        }
        try
        {
            QuickBooksOrderState orderState = await GetOrderStateAsync(order);
            QuickBooksOrderSync? syncRecord = orderState.SyncRecord;
            // This branch runs before the UploadMode and enabled checks, so a payment is queued
            // even in manual mode. Unlike QueueOrdersAsync, it does not check the order's payment
            // status, and it resets any payment state other than Pending or Created.
            if (orderState.HasSalesDocument)
            {
                if (syncRecord != null && syncRecord.SalesDocumentType.GetValueOrDefault() == QuickBooksDesctination.Invoice && string.IsNullOrWhiteSpace(syncRecord.PaymentId) && syncRecord.PaymentStatus != QuickBooksPaymentStatus.Pending && syncRecord.PaymentStatus != QuickBooksPaymentStatus.Created)
                {
                    syncRecord.PaymentStatus = QuickBooksPaymentStatus.Pending;
                    syncRecord.Attempts = 0;
                    syncRecord.LastError = null;
                    syncRecord.NextAttemptOnUtc = null;
                    syncRecord.LastSource = UploadSource.Event;
                    await _orderSyncService.UpdateAsync(syncRecord);
                }
                return;
            }
            if (quickBooksOnlineSettings.UploadMode != UploadMode.Automatic)
            {
                return;
            }
            if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
            {
                return;
            }
            if (order.Deleted || (order.OrderStatus == OrderStatus.Cancelled))
            {
                return;
            }
            // A missing record is created as Pending. An existing record is reset only from
            // Skipped or Abandoned, so Pending, Failed and Uploaded records keep their state, and
            // Failed ones keep their retry time.
            if (syncRecord == null)
            {
                await _orderSyncService.GetOrCreateAsync(order, QuickBooksSyncStatus.Pending, UploadSource.Event, null);
            }
            else if (syncRecord.Status == QuickBooksSyncStatus.Skipped || syncRecord.Status == QuickBooksSyncStatus.Abandoned)
            {
                syncRecord.Status = QuickBooksSyncStatus.Pending;
                syncRecord.Attempts = 0;
                syncRecord.LastError = null;
                syncRecord.NextAttemptOnUtc = null;
                syncRecord.LastSource = UploadSource.Event;
                await _orderSyncService.UpdateAsync(syncRecord);
            }
        }
        catch (Exception ex)
        {
            // order is non-null here because of the guard at the top, so reading order.Id inside
            // the catch cannot throw.
            await LogMessageAsync($"{b.a("", 58379)}{order.Id}{b.a("", 62419)}{ex.Message}");
        }
    }

    /// <summary>
    /// Runs an upload pass over every store, or only over the store whose id is storeId. A licence
    /// error stops the run before any store is touched. Each store runs on its own: an exception is
    /// added to result.Errors, written to the store's Connection log, and the loop moves on to the
    /// next store.
    /// </summary>
    public virtual async Task<QuickBooksRunResult> UploadOrdersAsync(int? storeId = null, bool waitForRun = false)
    {
        QuickBooksRunResult result = new QuickBooksRunResult();
        string licenseError = await GetLicenseStatusAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError, null, null);
            result.Errors.Add(licenseError);
            return result;
        }
        DateTime utcNow = DateTime.UtcNow;
        // clean stays true only if every store visited returned true from
        // UploadOrdersPerStoreAsync.
        bool clean = true;
        foreach (Store store in await _storeService.GetAllStoresAsync())
        {
            if (storeId.HasValue && store.Id != storeId.GetValueOrDefault())
            {
                continue;
            }
            bool resultPerStore;
            try
            {
                resultPerStore = await UploadOrdersPerStoreAsync(store, result, waitForRun);
            }
            catch (Exception exc)
            {
                resultPerStore = false;
                result.Errors.Add(store.Name + b.a("", 63572) + exc.Message);
                await _logger.ErrorAsync($"{b.a("", 62733)}{store.Id}{b.a("", 63416)}{store.Name}{b.a("", 61883)}", exc, null);
                QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(store.Id);
                await _logService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, $"{b.a("", 63356)}{store.Name}{b.a("", 62604)}{exc.Message}", exc.ToString(), 0, null);
            }
            if (_showDebugInfo)
            {
                await LogMessageAsync(string.Format(b.a("", 57861), store.Name, resultPerStore));
            }
            if (!resultPerStore)
            {
                clean = false;
            }
        }
        // utcNow is saved only after a run over all stores with no store failing; a single-store
        // run never saves it, even when clean. It is taken before the loop, so it holds the start
        // time of the run.
        if (clean && !storeId.HasValue)
        {
            await _stateService.SetValueAsync(b.a("", 58831), utcNow, 0);
        }
        return result;
    }
}
