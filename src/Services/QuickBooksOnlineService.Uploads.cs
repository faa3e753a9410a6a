/*
 * Uploads nopCommerce orders and their payments to QuickBooks Online, from a scheduled per-store
 * run, from an order event or from a manual request, and tallies each outcome into a
 * QuickBooksRunResult. The scheduled run and manual uploads for a store both take the per-store
 * semaphore from GetUploadLock, so they run one at a time for that store. Each order is tracked
 * through a sync record from _orderSyncService. The scheduled run first queues eligible orders as
 * Pending records when the mode is automatic, then works through the due records and due payments
 * using one service context that they all share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Intuit.Ipp.Core;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    public partial class QuickBooksOnlineService : IQuickBooksOnlineService
    {
        #region Methods

        /// <summary>
        /// Scheduled entry point. After the licence check it waits zero time for the store lock, so
        /// a run that is already busy makes this call return false at once instead of queuing
        /// behind it.
        /// </summary>
        public virtual async Task<bool> UploadOrdersPerStoreAsync(Store store)
        {
            var licenseError = await GetLicenseStatusAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                await _logger.WarningAsync(licenseError);
                return false;
            }

            return await UploadOrdersPerStoreAsync(store, new QuickBooksRunResult(), waitForRun: false);
        }

        /// <summary>
        /// When waitForRun is true it waits up to ManualRunWait for the lock; otherwise it gives up
        /// immediately and sets result.IsBusy. The early return true for a disabled store happens
        /// before the lock is taken.
        /// </summary>
        protected virtual async Task<bool> UploadOrdersPerStoreAsync(Store store, QuickBooksRunResult result, bool waitForRun)
        {
            QuickBooksUploadResult uploadResult = null;
            Exception failure = null;

            var quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(store.Id);
            if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
                return true;

            var uploadLock = GetUploadLock(store.Id);
            if (!await uploadLock.WaitAsync(waitForRun ? QuickBooksOnlineDefaults.ManualRunWait : TimeSpan.Zero))
            {
                result.IsBusy = true;
                return false;
            }

            try
            {
                if (quickBooksOnlineSettings.UploadMode == UploadMode.Automatic)
                {
                    var nowUtc = DateTime.UtcNow;
                    var searchLimitUtc = nowUtc.AddDays(-30);
                    // The search starts from whichever is earlier: LastUpdated or 30 days ago.
                    // Example: if LastUpdated is 45 days ago, the search covers 45 days; if it is
                    // 2 days ago, the search still covers 30 days.
                    var searchFromUtc = quickBooksOnlineSettings.LastUpdated < searchLimitUtc
                        ? quickBooksOnlineSettings.LastUpdated
                        : searchLimitUtc;

                    if (_showDebugInfo)
                        await LogMessageAsync($"AutomaticSearchStart, Store: {store.Id}, SinceUtc: {searchFromUtc:O}");

                    var paymentStatusIds = new List<int>
                    {
                        (int)PaymentStatus.Paid,
                        (int)PaymentStatus.Pending,
                        (int)PaymentStatus.Authorized
                    };

                    // Every order status except Cancelled is included, combined with the Paid,
                    // Pending and Authorized payment statuses.
                    var orderStatusIds = Enum.GetValues(typeof(OrderStatus))
                        .Cast<OrderStatus>()
                        .Where(status => status != OrderStatus.Cancelled)
                        .Select(status => (int)status)
                        .ToList();

                    var pageIndex = 0;
                    // Pages of 200 orders are read until HasNextPage is false, so every matching
                    // order in the window is visited.
                    while (true)
                    {
                        var orders = await _orderService.SearchOrdersAsync(
                            store.Id,
                            createdFromUtc: searchFromUtc,
                            osIds: orderStatusIds,
                            psIds: paymentStatusIds,
                            pageIndex: pageIndex,
                            pageSize: 200);

                        foreach (var order in orders)
                        {
                            if (await CanUploadOrderAsync(order))
                            {
                                var state = await GetOrderStateAsync(order);
                                // Orders that already have a sales document are left alone; the
                                // others get a new Pending record, or have their Skipped record
                                // reset.
                                if (!state.HasSalesDocument)
                                {
                                    if (state.SyncRecord == null)
                                    {
                                        await _orderSyncService.GetOrCreateAsync(order, QuickBooksSyncStatus.Pending, UploadSource.Scheduled);
                                    }
                                    else if (state.SyncRecord.Status == QuickBooksSyncStatus.Skipped)
                                    {
                                        // Resetting Attempts, LastError and NextAttemptOnUtc gives
                                        // a skipped order a fresh retry cycle, as if it were new.
                                        state.SyncRecord.Status = QuickBooksSyncStatus.Pending;
                                        state.SyncRecord.Attempts = 0;
                                        state.SyncRecord.LastError = null;
                                        state.SyncRecord.NextAttemptOnUtc = null;
                                        state.SyncRecord.LastSource = UploadSource.Scheduled;
                                        await _orderSyncService.UpdateAsync(state.SyncRecord);
                                    }
                                }
                            }
                        }

                        if (!orders.HasNextPage)
                            break;

                        pageIndex++;
                    }
                }

                var dueRecords = await _orderSyncService.GetDueAsync(store.Id, DateTime.UtcNow, 100);
                var duePayments = await _orderSyncService.GetDuePaymentsAsync(store.Id, DateTime.UtcNow, 100);

                // In non-automatic mode with nothing due, the run ends before asking for a token,
                // so an idle store makes no QuickBooks calls.
                if (quickBooksOnlineSettings.UploadMode != UploadMode.Automatic && !dueRecords.Any() && !duePayments.Any())
                    return true;

                var accessToken = await GetAndSaveAccessTokenAsync(quickBooksOnlineSettings, store);
                if (string.IsNullOrWhiteSpace(accessToken.AccessToken))
                    return false;

                var serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken.AccessToken);
                // The tax caches are loaded once, before any record is uploaded, using the same
                // token as the service context.
                await EnsureTaxCachesAsync(quickBooksOnlineSettings, accessToken.AccessToken, store.Id);

                foreach (var record in dueRecords)
                {
                    // Processed counts order records only; payment records are not added to it.
                    result.Processed++;
                    try
                    {
                        uploadResult = await UploadRecordAsync(record, null, quickBooksOnlineSettings, UploadSource.Scheduled, store, serviceContext);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }

                    // An exception from one record is turned into a logged failure for that record
                    // and does not stop the loop. failure and uploadResult are cleared on every
                    // pass so that one record's outcome cannot carry over to the next.
                    if (failure != null)
                        uploadResult = await FailUploadAsync(record, null, quickBooksOnlineSettings, failure.Message, failure.ToString(), QuickBooksLogType.OrderUpload, true);
                    failure = null;
                    AddUploadResult(result, uploadResult);
                    uploadResult = null;
                }

                foreach (var record in duePayments)
                {
                    try
                    {
                        uploadResult = await CreatePaymentForRecordAsync(record, null, quickBooksOnlineSettings, UploadSource.Scheduled, store, serviceContext);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }

                    if (failure != null)
                        uploadResult = await FailPaymentAsync(record, null, quickBooksOnlineSettings, failure.Message, failure.ToString(), QuickBooksLogType.Payment, true);
                    failure = null;
                    AddPaymentResult(result, uploadResult);
                    uploadResult = null;
                }

                return true;
            }
            finally
            {
                // Releasing in finally frees the lock on every exit inside the try, including the
                // early returns for no due work and for a missing token.
                uploadLock.Release();
            }
        }

        /// <summary>
        /// An Uploaded outcome also counts its payment. AlreadyUploaded counts as a success only
        /// when it has no error message, and as skipped otherwise. Any outcome not named here
        /// counts as failed.
        /// </summary>
        private static void AddUploadResult(QuickBooksRunResult run, QuickBooksUploadResult upload)
        {
            switch (upload.Outcome)
            {
                case QuickBooksUploadResult.UploadOutcome.Uploaded:
                    run.Succeeded++;
                    AddPaymentResult(run, upload);
                    break;
                case QuickBooksUploadResult.UploadOutcome.AlreadyUploaded:
                    if (string.IsNullOrWhiteSpace(upload.ErrorMessage))
                        run.Succeeded++;
                    else
                        run.Skipped++;
                    break;
                case QuickBooksUploadResult.UploadOutcome.Skipped:
                    run.Skipped++;
                    break;
                default:
                    run.Failed++;
                    break;
            }
        }

        private static void AddPaymentResult(QuickBooksRunResult run, QuickBooksUploadResult upload)
        {
            // A payment counts as created only when it also has a non-blank PaymentId; Failed and
            // Abandoned count as failed, and every other status is not counted.
            if (upload.PaymentStatus == QuickBooksPaymentStatus.Created && !string.IsNullOrWhiteSpace(upload.PaymentId))
                run.PaymentsCreated++;
            else if (upload.PaymentStatus == QuickBooksPaymentStatus.Failed || upload.PaymentStatus == QuickBooksPaymentStatus.Abandoned)
                run.PaymentsFailed++;
        }

        public virtual async Task<QuickBooksResponce> CreatetQuickBooksPaymentAsync(Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, string invoiceId)
        {
            var quickBooksPaymentResponce = new QuickBooksResponce();
            var licenseError = await GetLicenseStatusAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                quickBooksPaymentResponce.ErrorMessage = licenseError;
                await _logger.WarningAsync(licenseError);
                return quickBooksPaymentResponce;
            }

            var state = await GetOrderStateAsync(order);
            // A payment needs an existing sync record, so an order with no record returns an error
            // message instead of creating a payment.
            if (state.SyncRecord == null)
            {
                quickBooksPaymentResponce.ErrorMessage = $"Order {order.CustomOrderNumber} has already been uploaded without an invoice. Payment {invoiceId} was not created.";
                return quickBooksPaymentResponce;
            }

            var result = await CreatePaymentForRecordAsync(state.SyncRecord, order, quickBooksOnlineSettings, UploadSource.Event, null, null);
            // The response Id is set only when the payment status is Created, while the result's
            // error message is always copied.
            quickBooksPaymentResponce.Id = result.PaymentStatus == QuickBooksPaymentStatus.Created ? result.PaymentId : null;
            quickBooksPaymentResponce.ErrorMessage = result.ErrorMessage;
            return quickBooksPaymentResponce;
        }

        /// <summary>
        /// Throws on a null order. A licence failure returns a result marked not retryable.
        /// Otherwise the record is fetched or created as Pending and uploaded; this method takes no
        /// upload lock itself.
        /// </summary>
        public virtual async Task<QuickBooksUploadResult> UploadOneOrderAsync(Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, UploadSource source, Store store = null, ServiceContext serviceContext = null)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var licenseError = await GetLicenseStatusAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                await _logger.WarningAsync(licenseError);
                var licenseBlockedResult = Failure(licenseError);
                licenseBlockedResult.Retryable = false;
                return licenseBlockedResult;
            }

            var record = await _orderSyncService.GetOrCreateAsync(order, QuickBooksSyncStatus.Pending, source);
            return await UploadRecordAsync(record, order, quickBooksOnlineSettings, source, store, serviceContext);
        }

        /// <summary>
        /// Runs an order's upload on demand.
        /// It locks its store, gets or makes its sync row, then works it.
        /// </summary>
        /// <param name="orderId">The nopCommerce order id.</param>
        /// <returns>The order's sync row and the result. The row is null when the upload could not start.</returns>
        public virtual async Task<(QuickBooksOrderSync Record, QuickBooksUploadResult Result)> UploadOrderManuallyAsync(int orderId)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted)
                return (null, Failure($"No order with id {orderId} was found."));

            var settings = await _stateService.LoadSettingsAsync(order.StoreId);
            if (!IsEnabledAndConfigured(settings))
                return (null, Failure("The plugin does not have all of its settings yet."));

            var licenseError = await GetLicenseStatusAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (null, Failure(licenseError));

            var uploadLock = GetUploadLock(order.StoreId);
            if (!await uploadLock.WaitAsync(QuickBooksOnlineDefaults.ManualRunWait))
                return (null, Failure("The store's QuickBooks upload is busy. Try again in a moment."));

            try
            {
                var record = await _orderSyncService.GetOrCreateAsync(order, QuickBooksSyncStatus.Pending, UploadSource.Manual);
                // An order already uploaded with a sales document id is returned as
                // AlreadyUploaded straight from the record, with no call to QuickBooks.
                if (record.Status == QuickBooksSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.SalesDocumentId))
                {
                    return (record, new QuickBooksUploadResult
                    {
                        Outcome = QuickBooksUploadResult.UploadOutcome.AlreadyUploaded,
                        Id = record.SalesDocumentId,
                        DocumentType = record.SalesDocumentType,
                        DocNumber = record.DocNumber,
                        PaymentId = record.PaymentId,
                        PaymentStatus = record.PaymentStatus
                    });
                }

                // Abandoned and Skipped records have their attempt count cleared so the manual run
                // starts over; other records keep their count.
                if (record.Status == QuickBooksSyncStatus.Abandoned || record.Status == QuickBooksSyncStatus.Skipped)
                    record.Attempts = 0;

                record.Status = QuickBooksSyncStatus.Pending;

                // The manual upload passes no store or service context, so UploadRecordAsync is
                // left to provide its own.
                var result = await UploadRecordAsync(record, order, settings, UploadSource.Manual, null, null);
                return (record, result);
            }
            finally
            {
                uploadLock.Release();
            }
        }

        #endregion
    }
}
