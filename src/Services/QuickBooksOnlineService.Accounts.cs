/*
 * Handles the OAuth and settings lookups an upload needs. It refreshes the access token from the
 * stored refresh token and reports failure inside the returned token instead of throwing. It reads
 * the QuickBooks payment method and deposit account ids stored for each payment method system
 * name. It also finds the single QuickBooks account of a given type and caches its id per
 * connection, store and type. Debug text is collected along the way and written only when debug
 * info is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure.Cache;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.OAuth2PlatformClient;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
	public async Task<QuickBooksToken> GetAccessTokenAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store)
	{
		var quickBooksToken = new QuickBooksToken();
		var oauthClient     = GetOAuth2Client(quickBooksOnlineSettings, store);

		var logDetailStringBuilder = new StringBuilder();
		logDetailStringBuilder.AppendLine($"Refrehsing AccessToken for: {MaskSecret(quickBooksOnlineSettings.RefreshAccessToken)}");

		try
		{
			// An error response and an exception both leave AccessToken and RefreshToken empty and
			// fill ErrorMessage, so callers must check ErrorMessage or test for an empty token.
			var tokenResponse = await oauthClient.RefreshTokenAsync(quickBooksOnlineSettings.RefreshAccessToken);

			if(tokenResponse.ErrorType != ResponseErrorType.None)
			{
				// Prefers the error description and falls back to the error code when the
				// description is blank.
				quickBooksToken.ErrorMessage = tokenResponse.ErrorDescription;
				if(string.IsNullOrWhiteSpace(quickBooksToken.ErrorMessage))
				{
					quickBooksToken.ErrorMessage = tokenResponse.Error;
				}
			}
			else
			{
				quickBooksToken.AccessToken  = tokenResponse.AccessToken;
				quickBooksToken.RefreshToken = tokenResponse.RefreshToken;
			}
		}
		catch(Exception e)
		{
			if (_showDebugInfo)
			{
				logDetailStringBuilder.AppendLine($"Exception {e.Message}");
			}

			quickBooksToken.ErrorMessage = $"Could not refresh accessToken. Please check your settings. Detailed Error Message: {e.Message}";
		}

		if(_showDebugInfo)
		{
			if(!string.IsNullOrWhiteSpace(quickBooksToken.AccessToken))
			{
				logDetailStringBuilder.AppendLine($"AccessToken aquired: {MaskSecret(quickBooksToken.AccessToken)}");
			}

			if(!string.IsNullOrWhiteSpace(quickBooksToken.RefreshToken))
			{
				logDetailStringBuilder.AppendLine($"RefreshToken aquired:{MaskSecret(quickBooksToken.RefreshToken)}");
			}

			if(!string.IsNullOrWhiteSpace(quickBooksToken.ErrorMessage))
			{
				logDetailStringBuilder.AppendLine($"Aquiring Tokens failed:{quickBooksToken.ErrorMessage}");
			}

			await LogMessageAsync(logDetailStringBuilder.ToString());
		}

		return quickBooksToken;
	}

	public async Task<string> GetPaymentMethodIdAsync(Order order)
	{
		// The key is the payment methods prefix plus the order's payment method system name.
		// Passing true lets the all-stores value apply when the order's store has none, and an
		// unset key yields an empty string.
		var settingKey = $"{QuickBooksOnlineDefaults.PAYMENT_METHODS}{order.PaymentMethodSystemName}";
		var paymentMethodId = await _settingService.GetSettingByKeyAsync(settingKey, string.Empty, order.StoreId, true);

		if (_showDebugInfo)
		{
			await LogMessageAsync($"GetPaymentTypeName for:{order.Id}, paymentMethod:{order.PaymentMethodSystemName}, paymentTsatus: {order.PaymentStatus}" +
				$", paymentTypeName: {paymentMethodId}, bankName: {order.CardType}");
		}

		return paymentMethodId;
	}

	public async Task<string> GetDepositToAccountIdAsync(Order order)
	{
		var settingKey = $"{QuickBooksOnlineDefaults.PAYMENT_METHODS_DEPOSIT_TO_ACCOUNT}{order.PaymentMethodSystemName}";
		var depositToAccountId = await _settingService.GetSettingByKeyAsync(settingKey, string.Empty, order.StoreId, true);

		if (_showDebugInfo)
		{
			await LogMessageAsync($"GetPaymentGatewayMethodName for:{order.Id}, paymentMethod:{order.PaymentMethodSystemName}, paymentTsatus: {order.PaymentStatus}" +
				$", paymentGatewayMethodName: {depositToAccountId}, bankName: {order.CardType}");
		}

		return depositToAccountId;
	}

	private async Task<string> GetAccountIdAsync(AccountTypeEnum accountType, ServiceContext serviceContext,
			QuickBooksOnlineSettings quickBooksOnlineSettings, Store store)
	{
		// One cache entry per connection, store and account type, so a different company or store
		// never reuses another's id.
		CacheKey cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.QuickBooksAccountId_CacheKey, BuildConnectionKey(quickBooksOnlineSettings), store.Id, accountType);

		string accountId = await _staticCacheManager.GetAsync(cacheKey, async () =>
		{
			var allAccounts = QueryAll<Account>(serviceContext, "SELECT * FROM Account");
			IEnumerable<Account> accounts = allAccounts.Where(a => a.AccountType == accountType).ToList();

			//no account found
			if(!accounts.Any())
			{
				return null;
			}

			// Several accounts of the type count as no match; for example, two Bank accounts give
			// a null id, just like zero accounts.
			if(accounts.Count() > 1)
			{
				return null;
			}

			return accounts.First().Id;
		});

		//no account id found, so the cache entry is removed to look it up again next time
		if(string.IsNullOrWhiteSpace(accountId))
		{
			// Removing the empty entry makes the next call query QuickBooks again instead of
			// reusing the miss.
			await _staticCacheManager.RemoveAsync(cacheKey);
		}

		return accountId;
	}
}
