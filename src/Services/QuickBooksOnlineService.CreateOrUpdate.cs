/*
 * Resolves the QuickBooks customer id for an order's buyer and the QuickBooks item for an ordered
 * product. Each goes through the static cache under a key of connection, store and local id, so
 * the lookup or creation runs only on a cache miss. A result without an id is evicted and given an
 * error message when none is set, so callers test Id and read ErrorMessage. The class also
 * exchanges an OAuth authorization code for a refresh token. Debug text goes to the ZENDATRA file
 * log only when debug info is on.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure.Cache;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Security;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Tax;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    /// <summary>
    /// Represents QuickBooksOnline service implementation
    /// </summary>
    public partial class QuickBooksOnlineService : IQuickBooksOnlineService
    {
        /// <summary>
        /// Create or update the customer of the order in the quick book online
        /// </summary>
        /// <param name="serviceContext"></param>
        /// <param name="order"></param>
        /// <param name="quickBooksOnlineSettings"></param>
        /// <returns>Return quickBooksResponce</returns>
        public async Task<QuickBooksResponce> CreateOrUpdateInQboAsync(ServiceContext serviceContext,
            Order order, QuickBooksOnlineSettings quickBooksOnlineSettings)
        {
            // The email is taken from the billing address first, then the shipping address, then
            // the customer account. For example, a blank billing email with no shipping address
            // falls through to the customer's email. If no email is found, the method returns
            // early with an error and makes no QuickBooks call.
            var quickBooksResponce = new QuickBooksResponce();

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            var shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? 0);
            var email = billingAddress?.Email;
            if (string.IsNullOrWhiteSpace(email) && shippingAddress != null)
                email = shippingAddress?.Email;
            if (string.IsNullOrWhiteSpace(email))
            {
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                email = customer?.Email;
            }
            if (_showDebugInfo)
                await LogMessageAsync(string.Format("Use this email for QBO: {0}", email));
            if (string.IsNullOrWhiteSpace(email))
            {
                quickBooksResponce.ErrorMessage = "No email found in customer or billing/shipping address";
                return quickBooksResponce;
            }

            // The key uses the customer id, not the email, so once an id is cached, later orders
            // of that customer reuse it without calling QuickBooks, even when their address email
            // differs.
            var quickBooksCustomerCacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.QuickBooksCustomerId_CacheKey,
                BuildConnectionKey(quickBooksOnlineSettings),
                order.StoreId, order.CustomerId);
            // On a cache miss, CreateCustomerAsync runs and also receives the response object this
            // method returns.
            quickBooksResponce.Id = await _staticCacheManager.GetAsync(quickBooksCustomerCacheKey, async () =>
                await CreateCustomerAsync(quickBooksOnlineSettings, quickBooksResponce,
                    email, order, billingAddress, shippingAddress, serviceContext));

            if (_showDebugInfo)
                await LogMessageAsync($"Found Customer for email: {email} Id: {quickBooksResponce.Id}");
            // An empty id is evicted so the next order tries again; the generic message is set
            // only when no error message is recorded yet.
            if (string.IsNullOrWhiteSpace(quickBooksResponce.Id))
            {
                await _staticCacheManager.RemoveAsync(quickBooksCustomerCacheKey);
                if (string.IsNullOrWhiteSpace(quickBooksResponce.ErrorMessage))
                    quickBooksResponce.ErrorMessage = $"Quick Book Online does not have customer id for {email}.";
            }
            return quickBooksResponce;
        }

        /// <summary>
        /// Create or update productin QBO
        /// </summary>
        /// <param name="serviceContext"></param>
        /// <param name="quickProduct"></param>
        /// <param name="quickBooksOnlineSettings"></param>
        /// <param name="store"></param>
        /// <param name="orderId"></param>
        /// <returns>Return QuickBooksProductResponce Model</returns>
        public async Task<QuickBooksProductResponce> CreateOrUpdateInQboAsync(ServiceContext serviceContext,
            QuickProduct quickProduct, QuickBooksOnlineSettings quickBooksOnlineSettings,
            Store store, int orderId)
        {
            if (_showDebugInfo)
                await LogMessageAsync($"Looking for product: {quickProduct.Id} ({quickProduct.Name})");

            // A product without a SKU is keyed by its id; for example, Id 42 becomes NopSku-42.
            // This value only forms the cache key here, because AddItemAsync receives the whole
            // product.
            var sku = !string.IsNullOrWhiteSpace(quickProduct.Sku) ? quickProduct.Sku : $"NopSku-{quickProduct.Id}";

            var quickBooksProductCacheKey = _staticCacheManager
                .PrepareKeyForDefaultCache(ModelCacheEventConsumer.QuickBooksProductId_CacheKey,
                BuildConnectionKey(quickBooksOnlineSettings),
                store.Id, sku);
            // The whole response object is cached, error text included; a response without an id
            // is evicted below so a failed lookup is retried.
            var quickBooksProductResponce = await _staticCacheManager.GetAsync(quickBooksProductCacheKey, async () =>
                await AddItemAsync(serviceContext, store, quickBooksOnlineSettings, orderId, quickProduct));

            if (string.IsNullOrWhiteSpace(quickBooksProductResponce.Id))
            {
                await _staticCacheManager.RemoveAsync(quickBooksProductCacheKey);
                if (string.IsNullOrWhiteSpace(quickBooksProductResponce.ErrorMessage))
                {
                    quickBooksProductResponce.ErrorMessage = "Can not found and can not create the product in QBO";
                }
            }
            return quickBooksProductResponce;
        }

        /// <summary>
        /// get the temneory access token
        /// </summary>
        /// <param name="quickBooksOnlineSettings"></param>
        /// <param name="store"></param>
        /// <param name="code"></param>
        /// <returns>Return refresh token</returns>
        public async Task<string> GetRefreshTokenAsync(QuickBooksOnlineSettings quickBooksOnlineSettings,
            Store store, string code)
        {
            // Exchanges the authorization code for tokens. The response's error fields and the
            // refresh token expiry reach only the debug log, and the caller receives the
            // response's refresh token as given.
            var oauthClient = GetOAuth2Client(quickBooksOnlineSettings, store);
            var refreshtoken = "";
            long refreshTokenExpiresIn = 0;
            var tokenResponse = await oauthClient.GetBearerTokenAsync(code);

            if (_showDebugInfo)
            {
                var combineCodeMessage = new StringBuilder();
                combineCodeMessage.AppendLine($"SendTokenCode to QBO combineCode: {MaskSecret(code)}");
                combineCodeMessage.AppendLine($"SendTokenCode from QBO error-reason: {tokenResponse.Error} error-description: {tokenResponse.ErrorDescription}");
                await LogMessageAsync(combineCodeMessage.ToString());
            }
            refreshtoken = tokenResponse.RefreshToken;
            refreshTokenExpiresIn = tokenResponse.RefreshTokenExpiresIn;

            if (_showDebugInfo)
            {
                var message = new StringBuilder();
                message.AppendLine($"SendTokenCode to QBO combineCode: {MaskSecret(code)}");
                message.AppendLine($"SendTokenCode from QBO refreshtoken: {MaskSecret(refreshtoken)} refreshtokenExpiresIn: {refreshTokenExpiresIn}");
                await LogMessageAsync(message.ToString());
            }
            return refreshtoken;
        }

        /// <summary>
        /// Logging Message
        /// </summary>
        /// <param name="message"></param>
        private async Task LogMessageAsync(string message)
        {
            // The debug flag is checked again so callers may skip their own check, and a null
            // logger makes the call do nothing.
            if (_showDebugInfo)
                await (_zendatraLogger?.LogMessageAsync(message) ?? Task.CompletedTask);
        }
    }
}
