/*
 * Uploads the customer payment for an order whose invoice is already in QuickBooks Online, and
 * records the result on the order's sync record. CreatePaymentForRecordAsync checks the record,
 * the order and any stored payment marker, gets a service context, makes sure the customer exists,
 * and then calls CreateInvoicePaymentAsync. SkipPaymentAsync and FailPaymentAsync save and log the
 * two unsuccessful outcomes. Every payment result here has Outcome AlreadyUploaded, because the
 * sales document is already in place; the payment's own state travels in PaymentStatus and
 * PaymentError. The file also builds the OAuth2 authorization URL used to connect a store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using Intuit.Ipp.OAuth2PlatformClient;
using Intuit.Ipp.QueryFilter;
using Intuit.Ipp.Security;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    /// <summary>
    /// Quick BooksOnline service
    /// </summary>
    public partial class QuickBooksOnlineService : IQuickBooksOnlineService
    {
        /// <summary>
        /// The early returns before the order is loaded leave the record untouched and report only
        /// an ErrorMessage. A batch run can pass store and serviceContext in to reuse one token and
        /// context. When serviceContext is given, the enabled check and the token fetch are
        /// skipped.
        /// </summary>
        protected virtual async Task<QuickBooksUploadResult> CreatePaymentForRecordAsync(QuickBooksOrderSync record, Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, UploadSource source, Store store = null, ServiceContext serviceContext = null)
        {
            var result = new QuickBooksUploadResult
            {
                Outcome = QuickBooksUploadResult.UploadOutcome.AlreadyUploaded,
                Id = record.SalesDocumentId,
                DocumentType = record.SalesDocumentType,
                DocNumber = record.DocNumber,
                PaymentId = record.PaymentId,
                PaymentStatus = record.PaymentStatus
            };

            // Requires an Uploaded invoice with a document id, because the payment is applied
            // against that invoice's id.
            if (record.Status != QuickBooksSyncStatus.Uploaded ||
                record.SalesDocumentType != QuickBooksDesctination.Invoice ||
                string.IsNullOrWhiteSpace(record.SalesDocumentId))
            {
                result.ErrorMessage = "The sales document must be uploaded as an invoice before payment upload.";
                return result;
            }

            if (!string.IsNullOrWhiteSpace(record.PaymentId))
            {
                result.ErrorMessage = $"Payment already exists for the invoice: {record.PaymentId}.";
                return result;
            }

            // The order is loaded only when the caller passed null.
            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order == null || order.Deleted)
                return await SkipPaymentAsync(record, order, quickBooksOnlineSettings, "The order is no longer available in nopCommerce.");

            // Any payment status other than Paid, such as Pending, Authorized or refunded, skips
            // the payment. QueueOrdersAsync and QueueOnOrderPaidAsync can later set a Skipped
            // payment back to Pending.
            if (order.PaymentStatus != PaymentStatus.Paid)
            {
                return await SkipPaymentAsync(
                    record,
                    order,
                    quickBooksOnlineSettings,
                    $"Order #{order.CustomOrderNumber} is not marked as paid. Current nopCommerce payment status: {order.PaymentStatus}.");
            }

            // A payment id stored as a per-store generic attribute on the order means a payment
            // was already created. The record adopts that id instead of creating a second payment,
            // and GetPaymentStatusFromMarker derives the status from it.
            var existingMarker = await _genericAttributeService.GetAttributeAsync<string>(
                order,
                QuickBooksOnlineDefaults.OrderPaymentIdAttribute,
                order.StoreId);

            if (!string.IsNullOrWhiteSpace(existingMarker))
            {
                record.PaymentId = existingMarker;
                record.PaymentStatus = QuickBooksOrderSyncService.GetPaymentStatusFromMarker(QuickBooksDesctination.Invoice, existingMarker);
                record.Attempts = 0;
                record.LastError = null;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);

                result.PaymentId = record.PaymentId;
                result.PaymentStatus = record.PaymentStatus;
                return result;
            }

            // A store that no longer exists fails with retryable false, since a retry would find
            // the same missing store.
            store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
            if (store == null)
                return await FailPaymentAsync(record, order, quickBooksOnlineSettings, $"Order #{order.Id} refers to store {order.StoreId}, which no longer exists.", null, QuickBooksLogType.Payment, false);

            ServiceContext context;
            if (serviceContext != null)
            {
                context = serviceContext;
            }
            else
            {
                // When the plugin is off, this returns without saving, so the record keeps its
                // current PaymentStatus.
                if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
                {
                    result.ErrorMessage = "QuickBooks Online is not enabled or configured.";
                    return result;
                }

                // A token problem is a retryable failure logged under Connection. An empty token
                // without a message gets the "Automatic refresh failed." text.
                var token = await GetAndSaveAccessTokenAsync(quickBooksOnlineSettings, store);
                if (!string.IsNullOrWhiteSpace(token.ErrorMessage) || string.IsNullOrWhiteSpace(token.AccessToken))
                {
                    return await FailPaymentAsync(record, order, quickBooksOnlineSettings,
                        "Access token is not available. " + (string.IsNullOrWhiteSpace(token.ErrorMessage) ? "Automatic refresh failed." : token.ErrorMessage),
                        null, QuickBooksLogType.Connection, true);
                }

                context = GetServiceContext(quickBooksOnlineSettings, token.AccessToken);
                await EnsureTaxCachesAsync(quickBooksOnlineSettings, token.AccessToken, store.Id);
            }

            // LastSource is set only in memory; each outcome below saves it through UpdateAsync.
            record.LastSource = source;
            if (_showDebugInfo)
                await LogMessageAsync($"Creating QuickBooks payment for order #{order.Id}.");

            // The QuickBooks customer is resolved or created first, because the payment needs its
            // customer id.
            var customer = await CreateOrUpdateInQboAsync(context, order, quickBooksOnlineSettings);
            if (string.IsNullOrWhiteSpace(customer.Id) || !string.IsNullOrWhiteSpace(customer.ErrorMessage))
            {
                return await FailPaymentAsync(record, order, quickBooksOnlineSettings,
                    "Failed to get linked customer. " + customer.ErrorMessage,
                    null, QuickBooksLogType.Customer, true);
            }

            var payment = await CreateInvoicePaymentAsync(order, invoiceId: record.SalesDocumentId, customerId: customer.Id, serviceContext: context);
            // Created stores the payment id and time, clears the retry fields, and logs it with
            // the request and response JSON. Skipped goes through SkipPaymentAsync. Every other
            // status is a retryable failure through FailPaymentAsync, with a fallback message when
            // none was returned.
            switch (payment.PaymentStatus)
            {
                case QuickBooksPaymentStatus.Created:
                    record.PaymentId = payment.Id;
                    record.PaymentStatus = QuickBooksPaymentStatus.Created;
                    record.PaymentCreatedOnUtc = DateTime.UtcNow;
                    record.Attempts = 0;
                    record.LastError = null;
                    record.NextAttemptOnUtc = null;
                    await _orderSyncService.UpdateAsync(record);
                    await _logService.LogAsync(
                        quickBooksOnlineSettings,
                        record.StoreId,
                        QuickBooksLogType.Payment,
                        QuickBooksLogLevel.Information,
                        $"QuickBooks payment {payment.Id} created for invoice {record.SalesDocumentId} and order #{GetQboDocNumber(order, record)}",
                        BuildLog(payment.RequestJson, payment.ResponseJson, null),
                        record.OrderId);
                    await AddOrderNoteAsync(record.OrderId,
                        $"QuickBooks payment {payment.Id} was uploaded for invoice {record.SalesDocumentId}.");

                    result.PaymentId = payment.Id;
                    result.PaymentStatus = QuickBooksPaymentStatus.Created;
                    return result;

                case QuickBooksPaymentStatus.Skipped:
                    return await SkipPaymentAsync(record, order, quickBooksOnlineSettings, payment.ErrorMessage);

                default:
                    return await FailPaymentAsync(record, order, quickBooksOnlineSettings,
                        string.IsNullOrWhiteSpace(payment.ErrorMessage) ? "QuickBooks payment upload failed." : payment.ErrorMessage,
                        BuildLog(payment.RequestJson, payment.ResponseJson, payment.ErrorDetails),
                        QuickBooksLogType.Payment,
                        retryable: true);
            }
        }

        /// <summary>
        /// Unlike SkipRecordAsync, this resets Attempts to 0 and changes only PaymentStatus, so the
        /// document stays Uploaded. The reason is trimmed to 4000 characters on the record but kept
        /// whole in the log and the result, and the result carries no PaymentId.
        /// </summary>
        protected virtual async Task<QuickBooksUploadResult> SkipPaymentAsync(QuickBooksOrderSync record, Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, string reason)
        {
            record.PaymentStatus = QuickBooksPaymentStatus.Skipped;
            record.Attempts = 0;
            record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000, null);
            record.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);

            await _logService.LogAsync(
                quickBooksOnlineSettings,
                record.StoreId,
                QuickBooksLogType.Payment,
                QuickBooksLogLevel.Warning,
                $"Payment for order #{GetQboDocNumber(order, record)} was skipped. Reason: {reason}",
                null,
                record.OrderId);

            return new QuickBooksUploadResult
            {
                Outcome = QuickBooksUploadResult.UploadOutcome.AlreadyUploaded,
                Id = record.SalesDocumentId,
                DocumentType = record.SalesDocumentType,
                DocNumber = record.DocNumber,
                PaymentStatus = QuickBooksPaymentStatus.Skipped,
                PaymentError = reason,
                ErrorMessage = reason
            };
        }

        /// <summary>
        /// Shares ApplyDocumentFailure with FailUploadAsync, so payment failures use the same
        /// Attempts, LastError and retry fields as document failures; only PaymentStatus changes,
        /// not Status. maxAttempts is at least 1 in the messages.
        /// </summary>
        protected virtual async Task<QuickBooksUploadResult> FailPaymentAsync(QuickBooksOrderSync record, Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, string error, string details, QuickBooksLogType logType, bool retryable)
        {
            if (string.IsNullOrWhiteSpace(error))
                error = "QuickBooks payment upload failed.";

            var maxAttempts = Math.Max(1, quickBooksOnlineSettings.MaxUploadAttempts);
            var abandoned = ApplyDocumentFailure(record, quickBooksOnlineSettings, error, retryable);
            record.PaymentStatus = abandoned ? QuickBooksPaymentStatus.Abandoned : QuickBooksPaymentStatus.Failed;

            await _orderSyncService.UpdateAsync(record);

            await _logService.LogAsync(
                quickBooksOnlineSettings,
                record.StoreId,
                logType,
                QuickBooksLogLevel.Error,
                $"QuickBooks payment upload for invoice {record.SalesDocumentId} and order #{GetQboDocNumber(order, record)} failed. Attempt {record.Attempts} of {maxAttempts}: {error}",
                details,
                record.OrderId);

            // Unlike the upload failure note, NextAttemptOnUtc is printed with the default
            // DateTime formatting, not the "u" format.
            var orderNoteMessage = $"QuickBooks payment upload for invoice {record.SalesDocumentId} failed. Attempt {record.Attempts} of {maxAttempts}: {error}" +
                (abandoned ? " No retry is scheduled." : $" Next retry: {record.NextAttemptOnUtc} UTC.");

            await AddOrderNoteAsync(record.OrderId, orderNoteMessage);

            return new QuickBooksUploadResult
            {
                Outcome = QuickBooksUploadResult.UploadOutcome.AlreadyUploaded,
                Id = record.SalesDocumentId,
                DocumentType = record.SalesDocumentType,
                DocNumber = record.DocNumber,
                PaymentStatus = record.PaymentStatus,
                PaymentError = error,
                PaymentErrorDetails = details,
                ErrorMessage = error,
                ErrorDetails = details,
                FailedStep = logType,
                Retryable = retryable
            };
        }

        /// <summary>
        /// Gets authorization URL for QuickBooks connection
        /// </summary>
        public virtual async Task<string> GetAuthorizationURLAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store)
        {
            // The OAuth2 client is built from the store's settings, and only the Accounting scope
            // is requested.
            var auth2Client = GetOAuth2Client(quickBooksOnlineSettings, store);
            var list = new List<OidcScopes>
            {
                OidcScopes.Accounting,
            };

            var authorizeUrl = auth2Client.GetAuthorizationURL(list);

            // Only the URL's length is logged, with 0 when the URL is null.
            if (_showDebugInfo)
                await LogMessageAsync($"Authorization URL generated. Length: {authorizeUrl?.Length ?? 0}.");

            return authorizeUrl;
        }
    }
}
