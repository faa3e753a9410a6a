/*
 * Works out what happens after a QuickBooks call: token refresh results, document and payment
 * outcomes, and whether an order may be uploaded at all. GetAndSaveAccessTokenAsync logs failed
 * token responses and saves a changed refresh token. The static helpers change a
 * QuickBooksUploadResult or a QuickBooksOrderSync record in place, and ApplyPaymentOutcome relies
 * on ApplyDocumentFailure for its retry schedule. CanUploadOrderAsync gates uploads on the order's
 * payment status and a per-payment-method setting.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Represents the QuickBooks Online service
/// </summary>
public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region Methods

    /// <summary>
    /// Gets a OAuth2 access token for the current store
    /// </summary>
    /// <param name="quickBooksOnlineSettings">QuickBooksOnline settings attribute</param>
    /// <param name="store">Store</param>
    /// <returns>Result of authentication</returns>
    public async Task<QuickBooksToken> GetAndSaveAccessTokenAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store)
    {
        var token = await GetAccessTokenAsync(quickBooksOnlineSettings, store);
        // A failed request is written both to the general logger and to the plugin's connection
        // log, and the token is returned with its error so the caller can report it.
        if (!string.IsNullOrWhiteSpace(token.ErrorMessage))
        {
            await _logger.ErrorAsync(token.ErrorMessage);
            await _logService.LogAsync(quickBooksOnlineSettings, store?.Id ?? 0, QuickBooksLogType.Connection, QuickBooksLogLevel.Error,
                $"GetAndSaveAccessTokenAsync for store '{store?.Name}' failed: {token.ErrorMessage}");

            return token;
        }

        // A response without an error but also without an access token is still treated as a
        // failure, and the token carries a fixed error message from here on.
        if (string.IsNullOrWhiteSpace(token.AccessToken))
        {
            token.ErrorMessage = "Invalid token response.";
            await _logService.LogAsync(quickBooksOnlineSettings, store?.Id ?? 0, QuickBooksLogType.Connection, QuickBooksLogLevel.Error,
                $"GetAndSaveAccessTokenAsync for store '{store?.Name}' failed: Invalid token response.");

            return token;
        }

        //do we need to save refresh token?
        if (quickBooksOnlineSettings.RefreshAccessToken != token.RefreshToken && !string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            //saved where it was read from: the store's own token, else the shared one
            var storeId = await _stateService.GetValueAsync<string>(QuickBooksOnlineDefaults.StateRefreshAccessToken, null, store.Id, false) == quickBooksOnlineSettings.RefreshAccessToken ? store.Id : 0;
            // The store lookup above must run before this assignment, because it compares against
            // the old refresh token.
            quickBooksOnlineSettings.RefreshAccessToken = token.RefreshToken;
            await _stateService.SetValueAsync(QuickBooksOnlineDefaults.StateRefreshAccessToken, token.RefreshToken ?? string.Empty, storeId);
        }

        return token;
    }

    // Marks the payment as failed unless it was created in QuickBooks
    private static void SetPaymentFailure(QuickBooksUploadResult result, string errorMessage, string errorDetails)
    {
        // A payment already created in QuickBooks keeps its Created status even if a later step
        // reports an error, but only when the result also has a non-empty Id.
        if (result.PaymentStatus == QuickBooksPaymentStatus.Created && !string.IsNullOrWhiteSpace(result.Id))
            return;

        result.PaymentStatus = QuickBooksPaymentStatus.Failed;
        result.ErrorMessage = errorMessage;
        result.ErrorDetails = errorDetails;
    }

    // Decides success/failure and marks a pending payment for the invoice of a paid order
    private static QuickBooksUploadResult PostProcessResult(QuickBooksUploadResult result, Order order, QuickBooksDesctination destination, string errorMessage, string errorDetails)
    {
        // An exception thrown after the document was added still leaves Outcome Uploaded and an
        // Id, so it counts as a success; only ErrorDetails is recorded and ErrorMessage is left as
        // it was.
        if (result.Outcome == QuickBooksUploadResult.UploadOutcome.Uploaded && !string.IsNullOrWhiteSpace(result.Id))
        {
            // For a paid order's invoice whose payment step never set a status, None becomes
            // Pending.
            if (destination == QuickBooksDesctination.Invoice && order.PaymentStatus == PaymentStatus.Paid && result.PaymentStatus == QuickBooksPaymentStatus.None)
                result.PaymentStatus = QuickBooksPaymentStatus.Pending;

            result.ErrorDetails = errorDetails;
        }
        else
        {
            result.Outcome = QuickBooksUploadResult.UploadOutcome.Failed;
            result.ErrorMessage = errorMessage;
            result.ErrorDetails = errorDetails;
        }

        return result;
    }

    // Counts a failed attempt and schedules the next retry; returns true when no more retries are left
    private static bool ApplyDocumentFailure(QuickBooksOrderSync record, QuickBooksOnlineSettings settings, string error, bool scheduleRetry)
    {
        // A setting of zero or less is treated as one attempt.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var reachedLimit = false;

        record.Attempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // Without a retry request, or once the attempt count reaches the limit, no next attempt
        // time is set.
        if (!scheduleRetry || record.Attempts >= maxAttempts)
        {
            reachedLimit = true;
            record.NextAttemptOnUtc = null;
        }
        else
        {
            var delays = QuickBooksOnlineDefaults.RetryDelays;
            // The delay index follows the attempt count and is capped at the last entry; for
            // example, attempt 1 uses the first delay, and attempt 5 with three delays uses the
            // third.
            record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);
        }

        return reachedLimit;
    }

    private static void ApplyPaymentOutcome(QuickBooksOrderSync record, QuickBooksOnlineSettings settings, QuickBooksUploadResult result)
    {
        record.PaymentStatus = result.PaymentStatus;
        switch (result.PaymentStatus)
        {
            case QuickBooksPaymentStatus.Created:
                record.PaymentId = result.PaymentId;
                record.PaymentCreatedOnUtc = DateTime.UtcNow;
                break;

            case QuickBooksPaymentStatus.Skipped:
                record.LastError = CommonHelper.EnsureMaximumLength(result.PaymentError, 4000);
                break;

            case QuickBooksPaymentStatus.Failed:
            case QuickBooksPaymentStatus.Abandoned:
                // The counter is reset first, so ApplyDocumentFailure sees this as attempt 1; the
                // payment becomes Abandoned here only when MaxUploadAttempts is 1 or less.
                record.Attempts = 0;
                var reachedLimit = ApplyDocumentFailure(record, settings, result.PaymentError, true);
                record.PaymentStatus = reachedLimit ? QuickBooksPaymentStatus.Abandoned : QuickBooksPaymentStatus.Failed;
                break;
        }
    }

    /// <summary>
    /// Paid orders always qualify; Pending or Authorized orders qualify only if the setting named
    /// by the unpaid-upload prefix plus the payment method's system name is true, with the shared
    /// value used when the store has none. Every other status returns false.
    /// </summary>
    protected virtual async Task<bool> CanUploadOrderAsync(Order order)
    {
        if (order.PaymentStatus == PaymentStatus.Paid)
        {
            return true;
        }

        switch (order.PaymentStatus)
        {
            case PaymentStatus.Pending:
            case PaymentStatus.Authorized:
                return await _settingService.GetSettingByKeyAsync(QuickBooksOnlineDefaults.PAYMENT_METHODS_UPLOAD_UNPAID + order.PaymentMethodSystemName, false, storeId: order.StoreId, loadSharedValueIfNotFound: true);
        }

        return false;
    }

    #endregion
}
