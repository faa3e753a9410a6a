/*
 * Declares the asynchronous operations for the QuickBooks Online link. Authorisation and token
 * calls take the plugin settings and a store, while the tax code, tax rate, account and payment
 * method lookups take an access token string instead, so a caller needs a token before calling
 * them. Order calls cover single and batch upload, payment creation against an invoice id,
 * queueing, per-order state and a stock download.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    public interface IQuickBooksOnlineService
    {
        Task<string> GetAuthorizationURLAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store);
        /// <summary>
        /// Unlike the token calls below, this one takes an extra code string and yields a plain
        /// string rather than a QuickBooksToken.
        /// </summary>
        Task<string> GetRefreshTokenAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store, string code);
        Task<QuickBooksToken> GetAccessTokenAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store);
        /// <summary>
        /// Shares its exact signature with GetAccessTokenAsync, so a caller can switch between the
        /// two without changing arguments.
        /// </summary>
        Task<QuickBooksToken> GetAndSaveAccessTokenAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store);
        Task<bool> TestAPIAsync(Store store);
        /// <summary>
        /// Each lookup returns a tuple of a list and a validation message string, so a caller reads
        /// both parts; only the tax code and tax rate lookups take enableDebug, which defaults to
        /// true.
        /// </summary>
        Task<(System.Collections.Generic.IList<TaxCode> taxCodes, string errorMessage)> GetTaxIdsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken, bool enableDebug = true);
        Task<(System.Collections.Generic.IList<TaxRate> taxRates, string errorMessage)> GetTaxRatesAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken, bool enableDebug = true);
        Task<(System.Collections.Generic.IList<Account> depositAccounts, string errorMessage)> GetAccountIdsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken);
        Task<(System.Collections.Generic.IList<PaymentMethod> paymentMethods, string errorMessage)> GetPaymentMethodsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken);

        /// <summary>
        /// This is the only synchronous member, so it can serve as a quick guard before any awaited
        /// call.
        /// </summary>
        bool IsEnabledAndConfigured(QuickBooksOnlineSettings quickBooksOnlineSettings);
        Task<bool> UploadOrdersPerStoreAsync(Store store);
        Task<QuickBooksOrderState> GetOrderStateAsync(Order order);
        Task<QuickBooksResponce> CreatetQuickBooksPaymentAsync(Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, string invoiceId);
        /// <summary>
        /// Store and ServiceContext default to null, and UploadSource records where the upload was
        /// triggered from.
        /// </summary>
        Task<QuickBooksUploadResult> UploadOneOrderAsync(Order order, QuickBooksOnlineSettings quickBooksOnlineSettings, UploadSource source, Store store = null, ServiceContext serviceContext = null);
        /// <summary>
        /// The manual variants need only an order id and return both the sync record and the upload
        /// result.
        /// </summary>
        Task<(MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksOrderSync Record, MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksUploadResult Result)> UploadOrderManuallyAsync(int orderId);
        Task<(MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksOrderSync Record, MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksUploadResult Result)> CreatePaymentManuallyAsync(int orderId);
        /// <summary>
        /// Reports how many of the given ids were queued and how many were skipped.
        /// </summary>
        Task<(int Queued, int Skipped)> QueueOrdersAsync(System.Collections.Generic.IList<int> orderIds, UploadSource source);
        Task QueueOnOrderPaidAsync(Order order, QuickBooksOnlineSettings quickBooksOnlineSettings);
        /// <summary>
        /// With no arguments, storeId is null and waitForRun is false.
        /// </summary>
        Task<QuickBooksRunResult> UploadOrdersAsync(int? storeId = null, bool waitForRun = false);
        Task DownloadStockQuantitiesAsync();
    }
}
