/*
 * Uploads one order's sales document to QuickBooks Online and records the outcome on its sync
 * record. UploadRecordAsync returns early for records already uploaded or already carrying a
 * document id, and skips orders that cannot be uploaded. It then gets a token and service context
 * if none was passed, resolves the customer, and hands the order to UploadOrderAsync. The result's
 * outcome picks the finishing step: LinkUploadedOrderAsync for a new document,
 * LinkFromMarkersAsync for a duplicate, SkipRecordAsync for a skip and FailUploadAsync for
 * anything else.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using Intuit.Ipp.QueryFilter;
using Intuit.Ipp.Security;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Http;
using CustomerRole = Nop.Core.Domain.Customers.CustomerRole;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Intuit.Ipp.OAuth2PlatformClient;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using CustomerData = Intuit.Ipp.Data.Customer;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    /// <summary>
    /// Represents the QuickbooksOnline Service
    /// </summary>
    public partial class QuickBooksOnlineService : IQuickBooksOnlineService
    {
        /// <summary>
        /// The order of checks matters. An Uploaded record with a document id returns without any
        /// write. A stored document id is linked before the order's deleted or cancelled state is
        /// looked at, so such an order is linked rather than skipped.
        /// </summary>
        protected virtual async Task<QuickBooksUploadResult> UploadRecordAsync(QuickBooksOrderSync record, Order order,
            QuickBooksOnlineSettings quickBooksOnlineSettings, UploadSource source, Store store = null,
            ServiceContext serviceContext = null)
        {
            if (record.Status == QuickBooksSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.SalesDocumentId))
                return new QuickBooksUploadResult
                {
                    Outcome = QuickBooksUploadResult.UploadOutcome.AlreadyUploaded,
                    Id = record.SalesDocumentId,
                    DocumentType = record.SalesDocumentType,
                    DocNumber = record.DocNumber,
                    PaymentId = record.PaymentId,
                    PaymentStatus = record.PaymentStatus
                };

            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);

            if (order != null && !string.IsNullOrWhiteSpace(record.SalesDocumentId))
                return await LinkFromMarkersAsync(
                    record,
                    order,
                    quickBooksOnlineSettings,
                    ToOrderState(record),
                    "Existing QuickBooks marker linked.");

            if (order == null || order.Deleted)
                return await SkipRecordAsync(record, order, quickBooksOnlineSettings, "Order was not found or was deleted.");

            // Cancelled orders and payment statuses that CanUploadOrderAsync rejects are Skipped,
            // not failed, so they get no retry time. For Pending or Authorized payments, the
            // reason adds that the order is waiting for paid or refunded status.
            if (order.OrderStatus == OrderStatus.Cancelled)
                return await SkipRecordAsync(record, order, quickBooksOnlineSettings,
                    $"Skipping cancelled order {order.CustomOrderNumber}.");

            if (!await CanUploadOrderAsync(order))
                return await SkipRecordAsync(record, order, quickBooksOnlineSettings,
                    $"Skipping order {order.CustomOrderNumber} with payment status {order.PaymentStatus}.{(order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized ? " It is waiting for paid or refunded status." : "")}");

            // Markers on the order are checked before a token is fetched. DocNumber is overwritten
            // with CustomOrderNumber before linking.
            var existingState = await GetQuickBooksOrderStateAsync(order);
            if (existingState.HasSalesDocument)
            {
                existingState.DocNumber = order.CustomOrderNumber;
                return await LinkFromMarkersAsync(record, order, quickBooksOnlineSettings, existingState,
                    "Existing QuickBooks marker linked.");
            }

            store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
            // A missing store is a permanent failure with retryable false.
            if (store == null)
                return await FailUploadAsync(record, order, quickBooksOnlineSettings,
                    $"Order {order.Id} has invalid StoreId {order.StoreId}.",
                    null, logType: QuickBooksLogType.OrderUpload,
                    retryable: false);

            // Unlike the payment path, a disabled plugin here marks the record Skipped instead of
            // returning it unchanged. The check runs even when a serviceContext was passed in.
            if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
                return await SkipRecordAsync(record, order, quickBooksOnlineSettings, "Plugin is disabled or not configured.");

            if (serviceContext == null)
            {
                var token = await GetAndSaveAccessTokenAsync(quickBooksOnlineSettings, store);
                if (!string.IsNullOrWhiteSpace(token.ErrorMessage) || string.IsNullOrWhiteSpace(token.AccessToken))
                    return await FailUploadAsync(record, order, quickBooksOnlineSettings,
                        "Cannot get QuickBooks access token: " + (string.IsNullOrWhiteSpace(token.ErrorMessage) ? "token is empty" : token.ErrorMessage),
                        null, logType: QuickBooksLogType.Connection,
                        retryable: true);

                serviceContext = GetServiceContext(quickBooksOnlineSettings, token.AccessToken);
                await EnsureTaxCachesAsync(quickBooksOnlineSettings, token.AccessToken, store.Id);
            }

            record.LastSource = source;
            // customer is the shop's customer entity passed to UploadOrderAsync, while
            // customerResponce holds the QuickBooks customer id.
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            var customerResponce = await CreateOrUpdateInQboAsync(serviceContext, order, quickBooksOnlineSettings);
            if (string.IsNullOrWhiteSpace(customerResponce.Id) || !string.IsNullOrWhiteSpace(customerResponce.ErrorMessage))
            {
                if (_showDebugInfo)
                    await LogMessageAsync($"customer-diag order={order.Id}");

                return await FailUploadAsync(record, order, quickBooksOnlineSettings,
                    "Cannot get QuickBooks customer: " + customerResponce.ErrorMessage,
                    null, logType: QuickBooksLogType.Customer,
                    retryable: true);
            }

            // reconcileFirst is true whenever record.Attempts is above 0, so it is set on every
            // retry after a recorded failure. A duplicate found then comes back as AlreadyUploaded
            // and is handled below.
            var result = await UploadOrderAsync(order, quickBooksOnlineSettings, serviceContext,
                customerResponce.Id, customer, store, reconcileFirst: record.Attempts > 0);

            switch (result.Outcome)
            {
                case QuickBooksUploadResult.UploadOutcome.Uploaded:
                    await LinkUploadedOrderAsync(record, order, quickBooksOnlineSettings, result);
                    return result;
                case QuickBooksUploadResult.UploadOutcome.AlreadyUploaded:
                    // The state built for the duplicate uses the current settings' connection key.
                    // result is passed as paymentResult, so any payment outcome from the same call
                    // is applied and logged too.
                    return await LinkFromMarkersAsync(
                        record,
                        order,
                        quickBooksOnlineSettings,
                        new QuickBooksOrderState
                        {
                            SalesDocumentId = result.Id,
                            SalesDocumentType = result.DocumentType,
                            DocNumber = result.DocNumber,
                            PaymentId = result.PaymentId,
                            ConnectionKey = BuildConnectionKey(quickBooksOnlineSettings)
                        },
                        "Duplicate QuickBooks document detected after retry. Existing document linked.",
                        result,
                        BuildLog(null, result.ResponseJson));
                case QuickBooksUploadResult.UploadOutcome.Skipped:
                    return await SkipRecordAsync(record, order, quickBooksOnlineSettings, result.ErrorMessage);
                default:
                    // A failure keeps the step, retryable flag and SKU reported by
                    // UploadOrderAsync, with a fallback message when none was given.
                    return await FailUploadAsync(record, order, quickBooksOnlineSettings,
                        string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Upload failed." : result.ErrorMessage,
                        BuildLog(result.RequestJson, result.ResponseJson, result.ErrorDetails),
                        result.FailedStep,
                        result.Retryable,
                        result.Sku);
            }
        }

        /// <summary>
        /// Stores the new document on the record, clears the retry fields, applies the payment
        /// outcome and saves once. It then writes the upload log, the payment log and the order
        /// notes. The saved document id is trimmed to MaxSalesDocumentIdLength, while the log and
        /// note use the untrimmed result.Id.
        /// </summary>
        protected virtual async Task LinkUploadedOrderAsync(QuickBooksOrderSync record, Order order,
            QuickBooksOnlineSettings quickBooksOnlineSettings, QuickBooksUploadResult result)
        {
            record.Status = QuickBooksSyncStatus.Uploaded;
            record.SalesDocumentType = result.DocumentType;
            record.SalesDocumentId = CommonHelper.EnsureMaximumLength(result.Id, QuickBooksOnlineDefaults.MaxSalesDocumentIdLength);
            record.DocNumber = result.DocNumber;
            record.ConnectionKey = BuildConnectionKey(quickBooksOnlineSettings);
            record.PaymentId = result.PaymentId;
            record.UploadedOnUtc = DateTime.UtcNow;
            record.Attempts = 0;
            record.LastError = null;
            record.NextAttemptOnUtc = null;

            ApplyPaymentOutcome(record, quickBooksOnlineSettings, result);
            await _orderSyncService.UpdateAsync(record);

            var typeName = GetQuickBooksEntityType(result.DocumentType);
            await _logService.LogAsync(
                quickBooksOnlineSettings,
                order.StoreId,
                QuickBooksLogType.OrderUpload,
                QuickBooksLogLevel.Information,
                $"Uploaded QuickBooks {GetQboDocNumber(order, record)}: type={typeName}; id={result.Id}; docNumber={result.DocNumber}",
                BuildLog(result.RequestJson, result.ResponseJson),
                order.Id);

            await LogPaymentOutcomeAsync(order, record, result, quickBooksOnlineSettings);

            // Example: a Created payment with id 145 gives the suffix " Payment id: 145"; any
            // other payment status adds nothing.
            var paymentSuffix = record.PaymentStatus == QuickBooksPaymentStatus.Created
                ? $" Payment id: {record.PaymentId}"
                : string.Empty;
            await AddOrderNoteAsync(order.Id,
                $"QuickBooks {typeName}: {result.Id}; DocNumber: {result.DocNumber}{paymentSuffix}.");

            // A second note is added when the document exists but its payment failed. Abandoned
            // says the retry limit was reached, and Failed says the next scheduled task will retry
            // it.
            if (record.PaymentStatus is QuickBooksPaymentStatus.Failed or QuickBooksPaymentStatus.Abandoned)
            {
                await AddOrderNoteAsync(order.Id,
                    $"QuickBooks document was created, but payment sync requires attention. Document id: {result.Id}. Last payment error: {result.PaymentError}{(record.PaymentStatus == QuickBooksPaymentStatus.Abandoned ? " Retry limit reached for payment sync." : " The payment will be retried on the next scheduled upload task.")}");
            }
        }
    }
}
