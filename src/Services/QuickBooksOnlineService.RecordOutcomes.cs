/*
 * Records how a document upload attempt ended on a QuickBooksOrderSync record, saves it and writes
 * the matching plugin log entry. LinkFromMarkersAsync links the order to a document that already
 * exists, SkipRecordAsync marks it Skipped, and FailUploadAsync records a failed attempt. Each
 * returns a QuickBooksUploadResult for the caller to pass on.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{

    /// <summary>
    /// Copies an existing document's state onto the record and clears the retry fields, so the
    /// order is no longer retried. The other-connection check is taken from state before
    /// ApplyOrderState changes the record. A document belonging to another connection is still
    /// linked and saved, but LastError and an Error log entry flag it.
    /// </summary>
    protected virtual async Task<QuickBooksUploadResult> LinkFromMarkersAsync(
        QuickBooksOrderSync record, Order order, QuickBooksOnlineSettings quickBooksOnlineSettings,
        QuickBooksOrderState state, string comment,
        QuickBooksUploadResult paymentResult = null, string details = null)
    {
        var belongsToOtherConnection = state.BelongsToOtherConnection(BuildConnectionKey(quickBooksOnlineSettings));
        ApplyOrderState(record, state, order);
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;
        // A payment outcome is applied only when paymentResult carries a non-default
        // PaymentStatus; otherwise the record's payment fields stay as they are.
        if (paymentResult != null && paymentResult.PaymentStatus != default)
            ApplyPaymentOutcome(record, quickBooksOnlineSettings, paymentResult);

        // Set after LastError was cleared above, so the other-connection message is what gets
        // saved.
        if (belongsToOtherConnection)
            record.LastError = "Already uploaded via another QuickBooks connection (" + state.ConnectionKey + ").";

        await _orderSyncService.UpdateAsync(record);

        var documentLabel = GetQuickBooksEntityType(record.SalesDocumentType);
        // The outcome is AlreadyUploaded even for another connection's document; callers see the
        // conflict only through ErrorMessage.
        var result = new QuickBooksUploadResult
        {
            Outcome = QuickBooksUploadResult.UploadOutcome.AlreadyUploaded,
            Id = record.SalesDocumentId,
            DocumentType = record.SalesDocumentType,
            DocNumber = record.DocNumber,
            PaymentId = record.PaymentId,
            PaymentStatus = record.PaymentStatus
        };
        if (belongsToOtherConnection)
        {
            result.ErrorMessage =
                $"Order {GetQboDocNumber(order, record)} is already linked to another QuickBooks connection ({state.ConnectionKey}) as {documentLabel} {record.SalesDocumentId}.";
            await _logService.LogAsync(quickBooksOnlineSettings, record.StoreId, QuickBooksLogType.OrderUpload,
                QuickBooksLogLevel.Error, result.ErrorMessage, details, orderId: record.OrderId);
        }
        else
        {
            await _logService.LogAsync(quickBooksOnlineSettings, record.StoreId, QuickBooksLogType.OrderUpload,
                QuickBooksLogLevel.Information,
                $"Order {GetQboDocNumber(order, record)} already uploaded as {documentLabel} {record.SalesDocumentId} (DocNumber {record.DocNumber}): {comment}.",
                details, orderId: record.OrderId);
        }

        if (paymentResult != null && paymentResult.PaymentStatus != default)
            await LogPaymentOutcomeAsync(order, record, paymentResult, quickBooksOnlineSettings);

        return result;
    }

    /// <summary>
    /// Marks the document as Skipped with the reason trimmed to 4000 characters. Attempts is left
    /// unchanged and no retry time is kept. The log entry carries the full, untrimmed reason.
    /// </summary>
    protected virtual async Task<QuickBooksUploadResult> SkipRecordAsync(
        QuickBooksOrderSync record, Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, string reason)
    {
        record.Status = QuickBooksSyncStatus.Skipped;
        record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(quickBooksOnlineSettings, record.StoreId, QuickBooksLogType.OrderUpload,
            QuickBooksLogLevel.Warning, "Order " + GetQboDocNumber(order, record) + " skipped: " + reason, orderId: record.OrderId);

        return new QuickBooksUploadResult { Outcome = QuickBooksUploadResult.UploadOutcome.Skipped, ErrorMessage = reason };
    }

    /// <summary>
    /// ApplyDocumentFailure updates the attempt and retry fields and reports whether the record is
    /// abandoned, and Status is set from that. maxAttempts is at least 1 in the messages, so a
    /// setting of 0 prints as "/1". Example: with Attempts 3 and MaxUploadAttempts 5, the log reads
    /// "attempt 3/5". If the record is not abandoned, the order note adds the next retry time in
    /// "u" format.
    /// </summary>
    protected virtual async Task<QuickBooksUploadResult> FailUploadAsync(
        QuickBooksOrderSync record, Order order, QuickBooksOnlineSettings quickBooksOnlineSettings,
        string error, string details, QuickBooksLogType logType, bool retryable, string sku = null)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = "AW25wayHPuJx5LW_TWG0wg";

        var maxAttempts = Math.Max(1, quickBooksOnlineSettings.MaxUploadAttempts);
        var abandoned = ApplyDocumentFailure(record, quickBooksOnlineSettings, error, retryable);
        record.Status = abandoned ? QuickBooksSyncStatus.Abandoned : QuickBooksSyncStatus.Failed;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(quickBooksOnlineSettings, record.StoreId, logType,
            QuickBooksLogLevel.Error,
            $"Order {GetQboDocNumber(order, record)} upload attempt {record.Attempts}/{maxAttempts} failed: {error}",
            details, orderId: record.OrderId, sku: sku);
        await AddOrderNoteAsync(record.OrderId, $"Attempt {record.Attempts}/{maxAttempts} failed: {error}" +
            (abandoned ? " Abandoned." : $" Retry {record.NextAttemptOnUtc?.ToString("u")}."));

        return new QuickBooksUploadResult
        {
            Outcome = QuickBooksUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = logType,
            Retryable = retryable,
            Sku = sku
        };
    }
}
