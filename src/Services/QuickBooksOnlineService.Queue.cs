using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    public virtual async Task<(QuickBooksOrderSync? Record, QuickBooksUploadResult Result)> CreatePaymentManuallyAsync(int orderId)
    {
        Order order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted)
        {
            DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(25, 1);
            handler.AppendLiteral(b.a("", 58714));
            handler.AppendFormatted(orderId);
            handler.AppendLiteral(b.a("", 60404));
            return ((QuickBooksOrderSync)null, Failure(handler.ToStringAndClear()));
        }
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(order.StoreId);
        if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
        {
            return ((QuickBooksOrderSync)null, Failure(b.a("", 57837)));
        }
        string licenseError = await GetLicenseStatusAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            return ((QuickBooksOrderSync)null, Failure(licenseError));
        }
        SemaphoreSlim uploadLock = GetUploadLock(order.StoreId);
        if (!(await uploadLock.WaitAsync(QuickBooksOnlineDefaults.ManualRunWait)))
        {
            return ((QuickBooksOrderSync)null, Failure(b.a("", 59903)));
        }
        try
        {
            QuickBooksOrderState orderState = await GetOrderStateAsync(order);
            QuickBooksOrderSync syncRecord = orderState.SyncRecord;
            if (syncRecord == null || syncRecord.Status != QuickBooksSyncStatus.Uploaded || syncRecord.SalesDocumentType.GetValueOrDefault() != QuickBooksDesctination.Invoice)
            {
                return (syncRecord, Failure(b.a("", 59522)));
            }
            if (!string.IsNullOrWhiteSpace(syncRecord.PaymentId))
            {
                return (syncRecord, Failure(b.a("", 57497) + syncRecord.PaymentId + b.a("", 59646)));
            }
            if (syncRecord.PaymentStatus != QuickBooksPaymentStatus.Failed)
            {
                syncRecord.Attempts = 0;
            }
            syncRecord.PaymentStatus = QuickBooksPaymentStatus.Pending;
            QuickBooksUploadResult item = await CreatePaymentForRecordAsync(syncRecord, order, quickBooksOnlineSettings, UploadSource.Manual, null, null);
            return (syncRecord, item);
        }
        finally
        {
            uploadLock.Release();
        }
    }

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
        Dictionary<int, QuickBooksOnlineSettings> settingsByStore = new Dictionary<int, QuickBooksOnlineSettings>();
        foreach (Order order in await _orderService.GetOrdersByIdsAsync(ids))
        {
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
            QuickBooksOrderSync quickBooksOrderSync = orderState.SyncRecord ?? await _orderSyncService.GetOrCreateAsync(order, QuickBooksSyncStatus.Pending, source, null);
            QuickBooksOrderSync quickBooksOrderSync2 = quickBooksOrderSync;
            quickBooksOrderSync2.Status = QuickBooksSyncStatus.Pending;
            quickBooksOrderSync2.Attempts = 0;
            quickBooksOrderSync2.LastError = null;
            quickBooksOrderSync2.NextAttemptOnUtc = null;
            quickBooksOrderSync2.LastSource = source;
            await _orderSyncService.UpdateAsync(quickBooksOrderSync2);
            queued++;
        }
        return (Queued: queued, Skipped: ids.Length - queued);
    }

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
            DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(44, 2);
            handler.AppendLiteral(b.a("", 58379));
            handler.AppendFormatted(order.Id);
            handler.AppendLiteral(b.a("", 62419));
            handler.AppendFormatted(ex.Message);
            await LogMessageAsync(handler.ToStringAndClear());
        }
    }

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
                DefaultInterpolatedStringHandler errorHandler = new DefaultInterpolatedStringHandler(46, 2);
                errorHandler.AppendLiteral(b.a("", 62733));
                errorHandler.AppendFormatted(store.Id);
                errorHandler.AppendLiteral(b.a("", 63416));
                errorHandler.AppendFormatted(store.Name);
                errorHandler.AppendLiteral(b.a("", 61883));
                await _logger.ErrorAsync(errorHandler.ToStringAndClear(), exc, null);
                QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(store.Id);
                DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(31, 2);
                handler.AppendLiteral(b.a("", 63356));
                handler.AppendFormatted(store.Name);
                handler.AppendLiteral(b.a("", 62604));
                handler.AppendFormatted(exc.Message);
                await _logService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, handler.ToStringAndClear(), exc.ToString(), 0, null);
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
        if (clean && !storeId.HasValue)
        {
            await _stateService.SetValueAsync(b.a("", 58831), utcNow, 0);
        }
        return result;
    }
}
