#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Core;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure.Cache;
using MelveVo.Plugin.Misc.QuickBooksOnline.QueryFilter;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.OAuth2PlatformClient;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

#endregion

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
	public async Task<QuickBooksToken> RefreshAccessTokenAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store)
	{
		var quickBooksToken = new QuickBooksToken();
		var oauthClient     = CreateOAuth2Client(quickBooksOnlineSettings, store);

		var logDetailStringBuilder = new StringBuilder();
		logDetailStringBuilder.AppendLine($"Refrehsing AccessToken for: {MaskToken(quickBooksOnlineSettings.RefreshAccessToken)}");

		try
		{
			var tokenResponse = await oauthClient.RefreshTokenAsync(quickBooksOnlineSettings.RefreshAccessToken);

			if(tokenResponse.ErrorType != ResponseErrorType.None)
			{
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
			if (LogEverything)
			{
				logDetailStringBuilder.AppendLine($"Exception {e.Message}");
			}

			quickBooksToken.ErrorMessage = $"Could not refresh accessToken. Please check your settings. Detailed Error Message: {e.Message}";
		}

		if(LogEverything)
		{
			if(!string.IsNullOrWhiteSpace(quickBooksToken.AccessToken))
			{
				logDetailStringBuilder.AppendLine($"AccessToken aquired: {MaskToken(quickBooksToken.AccessToken)}");
			}

			if(!string.IsNullOrWhiteSpace(quickBooksToken.RefreshToken))
			{
				logDetailStringBuilder.AppendLine($"RefreshToken aquired:{MaskToken(quickBooksToken.RefreshToken)}");
			}

			if(!string.IsNullOrWhiteSpace(quickBooksToken.ErrorMessage))
			{
				logDetailStringBuilder.AppendLine($"Aquiring Tokens failed:{quickBooksToken.ErrorMessage}");
			}

			await InsertDebugLogAsync(logDetailStringBuilder.ToString());
		}

		return quickBooksToken;
	}

	public async Task<string> GetPaymentTypeNameAsync(Order order)
	{
		var paymentGateway = $"{QuickBooksOnlineDefaults.PaymentTypeSetting}{order.PaymentMethodSystemName}";
		var paymentTypeName = await _settingService.GetSettingByKeyAsync(paymentGateway, string.Empty, order.StoreId, true);

		if (LogEverything)
		{
			await InsertDebugLogAsync($"GetPaymentTypeName for:{order.Id}, paymentMethod:{order.PaymentMethodSystemName}, paymentTsatus: {order.PaymentStatus}" +
				$", paymentTypeName: {paymentTypeName}, bankName: {order.CardType}");
		}

		return paymentTypeName;
	}

	public async Task<string> GetPaymentGatewayMethodNameAsync(Order order)
	{
		var paymentGateway = $"{QuickBooksOnlineDefaults.PaymentGatewayMethodSetting}{order.PaymentMethodSystemName}";
		var paymentGatewayName = await _settingService.GetSettingByKeyAsync(paymentGateway, string.Empty, order.StoreId, true);

		if (LogEverything)
		{
			await InsertDebugLogAsync($"GetPaymentGatewayMethodName for:{order.Id}, paymentMethod:{order.PaymentMethodSystemName}, paymentTsatus: {order.PaymentStatus}" +
				$", paymentGatewayMethodName: {paymentGatewayName}, bankName: {order.CardType}");
		}

		return paymentGatewayName;
	}

	private async Task<string> GetAccountIdAsync(AccountTypeEnum accountType, ServiceContext serviceContext,
			QuickBooksOnlineSettings quickBooksOnlineSettings, Store store)
	{
		CacheKey cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.QuickBooksAccountId_CacheKey, ResolveCompanyKey(quickBooksOnlineSettings), store.Id, accountType);

		string accountId = await _staticCacheManager.GetAsync(cacheKey, async () =>
		{
			var querySvc = new QueryController<Account>(serviceContext);
			var accountTypeFilter = new AccountTypeFilter(accountType);
			IEnumerable<Account> accounts = querySvc.FilterBy(accountTypeFilter).ToList();

			//no account found
			if(!accounts.Any())
			{
				return null;
			}

			if(accounts.Count() > 1)
			{
				return null;
			}

			return accounts.First().Id;
		});

		//no account id found, so the cache entry is removed to look it up again next time
		if(string.IsNullOrWhiteSpace(accountId))
		{
			await _staticCacheManager.RemoveAsync(cacheKey);
		}

		return accountId;
	}
}
