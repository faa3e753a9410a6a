using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Factories;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using Intuit.Ipp.OAuth2PlatformClient;
using Intuit.Ipp.QueryFilter;
using Intuit.Ipp.Security;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Logging;
using System.Security.Cryptography.X509Certificates;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region TestAPIAsync

    public virtual async Task<bool> TestAPIAsync(Store store)
    {
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _quickBooksOnlineStateService.LoadSettingsAsync(store.Id);
        if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
        {
            await _logger.ErrorAsync($"The plugin is not enabled. {store.Name}: ");
            await _quickBooksLogService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, $"QuickBooksOnline: The plugin is not enabled. {store.Name}.");
            return false;
        }

        QuickBooksToken quickBooksToken = await GetAndSaveAccessTokenAsync(quickBooksOnlineSettings, store);

        if (!String.IsNullOrWhiteSpace(quickBooksToken.ErrorMessage))
        {
            await _logger.ErrorAsync(quickBooksToken.ErrorMessage);
            return false;
        }

        if (String.IsNullOrWhiteSpace(quickBooksToken.AccessToken))
        {
            return false;
        }

        if (_isDebug)
        {
            await LogDebugAsync($"GetAccessTokenIdsAsync: quickBooksToken.AccessToken: {store.Id}");
        }

        try
        {
            ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, quickBooksToken.AccessToken);

            QueryService<CompanyInfo> querySvc = new QueryService<CompanyInfo>(serviceContext);

            CompanyInfo companyInfo = querySvc.ExecuteIdsQuery("Select * From CompanyInfo", QueryOperationType.query).FirstOrDefault();
            if (_isDebug)
            {
                await LogDebugAsync($"CompanyInfo: {GetProperties(companyInfo, false)}");
            }

            if (companyInfo == null)
            {
                await _logger.ErrorAsync($"QuickBooksOnline: Connection Fail for storeId: {store.Id}. Check the plugin configuration.");
                await _quickBooksLogService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, $"QuickBooksOnline: Connection Fail. Store: {store.Name}. Check the plugin configuration.");
                return false;
            }

            await _quickBooksLogService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Information, $"Connected to Store['{store.Name}'], QuickBooksCompany['{companyInfo.CompanyName}'] - {GetLastSyncedInfo(quickBooksOnlineSettings)}");
        }
        catch (Exception exc)
        {
            await LogDebugAsync($"QuickBooksOnline: Error - Connection Fail. {exc.Message}");
            await _logger.ErrorAsync($"QuickBooksOnline: Connection Fail for storeId: {store.Id}.", exc);
            await _quickBooksLogService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, $"QuickBooksOnline: Connection Fail. Store: {store.Name}. {exc.Message}", exc is IdsException _exc ? GetIdsExceptionDetail(_exc) : exc.ToString());
            return false;
        }

        return true;
    }

    #endregion TestAPIAsync

    #region GetTaxByIdAsync

    public async Task<(IList<TaxCode> taxIds, string errorMessage)> GetTaxIdsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken, bool enableDebug = true)
    {
        string errorMessage = String.Empty;
        List<TaxCode> taxCodes = new List<TaxCode>();

        if (_isDebug && enableDebug)
        {
            await LogDebugAsync($"GetTaxIdsAsync: {String.Empty}");
        }

        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);

        try
        {
            List<TaxCode> taxInfoIds = GetEntity<TaxCode>(serviceContext, "Select * From TaxCode MAXRESULTS 1000");
            if (_isDebug && enableDebug)
            {
                await LogDebugAsync($"GetTaxIdsAsync Success {GetProperties(taxInfoIds, false)}");
            }

            if (taxInfoIds != null && taxInfoIds.Any())
            {
                return (taxInfoIds, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_isDebug)
            {
                await LogDebugAsync($"GetTaxIdsAsync Exception: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - Get Tax Id Fails. {exc.Message}", exc);
            errorMessage = exc.Message;
        }

        return (taxCodes, errorMessage);
    }

    #endregion GetTaxByIdAsync

    #region GetTaxRateByIdAsync

    public async Task<(IList<TaxRate> taxRates, string errorMessage)> GetTaxRatesAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken, bool enableDebug = true)
    {
        string errorMessage = String.Empty;
        List<TaxRate> taxTaxRates = new List<TaxRate>();

        if (_isDebug && enableDebug)
        {
            await LogDebugAsync($"GetTaxRateByIdAsync: {String.Empty}");
        }

        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);

        try
        {
            List<TaxRate> taxInfoIds = GetEntity<TaxRate>(serviceContext, "Select * From TaxRate");
            if (_isDebug && enableDebug)
            {
                await LogDebugAsync($"GetTaxRateById Success {GetProperties(taxInfoIds, false)}");
            }

            if (taxInfoIds != null && taxInfoIds.Any())
            {
                return (taxInfoIds, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_isDebug)
            {
                await LogDebugAsync($"GetTaxIdsAsync Exception: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - GetTaxRateById Fails. {exc.Message}", exc);
            errorMessage = exc.Message;
        }

        return (taxTaxRates, errorMessage);
    }

    #endregion GetTaxRateByIdAsync

    #region GetAccountIdsAsync

    public async Task<(IList<Account> depositAccounts, string errorMessage)> GetAccountIdsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken)
    {
        string errorMessage = String.Empty;
        List<Account> depositAccounts = new List<Account>();
        if (_isDebug)
        {
            await LogDebugAsync($"GetAccountIdsAsync");
        }

        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);
        try
        {
            depositAccounts.AddRange(GetEntity<Account>(serviceContext, "Select * From Account Where Active = true and FullyQualifiedName = 'Sales'"));
            depositAccounts.AddRange(GetEntity<Account>(serviceContext, "SELECT * FROM Account Where Active = true and AccountType  = Income ORDERBY Name MAX 1000"));

            if (_isDebug)
            {
                await LogDebugAsync($"GeEntityAsync allAccounts: {GetProperties(depositAccounts, false)}");
            }

            depositAccounts = depositAccounts.Where(a => (a.AccountType == AccountTypeEnum.Bank) || (a.AccountType == AccountTypeEnum.FixedAsset && a.AccountSubType == "SalesOfProductIncome")).ToList();
            if (_isDebug)
            {
                await LogDebugAsync($"GeEntityAsync depositAccounts: {GetProperties(depositAccounts, false)}");
            }

            if (depositAccounts != null && depositAccounts.Any())
            {
                return (depositAccounts, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_isDebug)
            {
                await LogDebugAsync($"GetAccountIdsAsync Exception: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - Get Account Ids Fails. {exc.Message}", exc);
        }

        return (depositAccounts, errorMessage);
    }

    #endregion GetAccountIdsAsync

    #region GetPaymentMethodsAsync

    public async Task<(IList<PaymentMethod> depositAccounts, string errorMessage)> GetPaymentMethodsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken)
    {
        string errorMessage = String.Empty;
        List<PaymentMethod> paymentMethods = new List<PaymentMethod>();
        string searchTerm = $"Select * From PaymentMethod";
        if (_isDebug)
        {
            await LogDebugAsync($"GetPaymentMethodsAsync {searchTerm}");
        }

        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);
        try
        {
            paymentMethods = GetEntity<PaymentMethod>(serviceContext, searchTerm);
            if (_isDebug)
            {
                await LogDebugAsync($"GeEntityAsync paymentMethods: {GetProperties(paymentMethods, false)}");
            }

            if (paymentMethods != null && paymentMethods.Any())
            {
                return (paymentMethods, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_isDebug)
            {
                await LogDebugAsync($"GetPaymentMethodsAsync XXXXXXXXXXXXXXXXXXXXXXXXXException: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - Get Payment Methods Fails. {exc.Message}", exc);
        }

        return (paymentMethods, errorMessage);
    }

    #endregion GetPaymentMethodsAsync
}
