/*
 * Reads reference data from a QuickBooks Online company and checks the connection. TestAPIAsync
 * loads a store's settings, obtains and saves an access token, and then queries CompanyInfo. It
 * logs and returns false when the settings, the token or the company lookup fail. The lookup
 * methods each build a service context from the settings and token and run QueryAll for one entity
 * type. They return the fetched list when it is non-empty, and otherwise an error message, which
 * is empty when the query ran but found nothing.
 */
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
        QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(store.Id);
        // A disabled or unconfigured plugin is recorded in both the system log and the plugin's
        // own log before returning false.
        if (!IsEnabledAndConfigured(quickBooksOnlineSettings))
        {
            await _logger.ErrorAsync($"The plugin is not enabled. {store.Name}: ");
            await _logService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, $"QuickBooksOnline: The plugin is not enabled. {store.Name}.");
            return false;
        }

        // The token call sits outside the try block, so an exception from it reaches the caller
        // instead of returning false.
        QuickBooksToken quickBooksToken = await GetAndSaveAccessTokenAsync(quickBooksOnlineSettings, store);

        // A token error is written only to the system log, not to the plugin log.
        if (!String.IsNullOrWhiteSpace(quickBooksToken.ErrorMessage))
        {
            await _logger.ErrorAsync(quickBooksToken.ErrorMessage);
            return false;
        }

        // A blank token without an error message also returns false, without logging.
        if (String.IsNullOrWhiteSpace(quickBooksToken.AccessToken))
        {
            return false;
        }

        if (_showDebugInfo)
        {
            await LogMessageAsync($"GetAccessTokenIdsAsync: quickBooksToken.AccessToken: {store.Id}");
        }

        try
        {
            ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, quickBooksToken.AccessToken);

            QueryService<CompanyInfo> querySvc = new QueryService<CompanyInfo>(serviceContext);

            // A returned CompanyInfo row is taken as a working connection; no row counts as a
            // failed connection.
            CompanyInfo companyInfo = querySvc.ExecuteIdsQuery("Select * From CompanyInfo", QueryOperationType.query).FirstOrDefault();
            if (_showDebugInfo)
            {
                await LogMessageAsync($"CompanyInfo: {ObjectToJson(companyInfo, false)}");
            }

            if (companyInfo == null)
            {
                await _logger.ErrorAsync($"QuickBooksOnline: Connection Fail for storeId: {store.Id}. Check the plugin configuration.");
                await _logService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, $"QuickBooksOnline: Connection Fail. Store: {store.Name}. Check the plugin configuration.");
                return false;
            }

            // The success entry names both the store and the QuickBooks company, followed by when
            // orders were last synced.
            await _logService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Information, $"Connected to Store['{store.Name}'], QuickBooksCompany['{companyInfo.CompanyName}'] - {GetLastSyncedInfo(quickBooksOnlineSettings)}");
        }
        catch (Exception exc)
        {
            await LogMessageAsync($"QuickBooksOnline: Error - Connection Fail. {exc.Message}");
            await _logger.ErrorAsync($"QuickBooksOnline: Connection Fail for storeId: {store.Id}.", exc);
            // IdsException details are formatted for the plugin log; other exceptions store their
            // full ToString text.
            await _logService.LogAsync(quickBooksOnlineSettings, store.Id, QuickBooksLogType.Connection, QuickBooksLogLevel.Error, $"QuickBooksOnline: Connection Fail. Store: {store.Name}. {exc.Message}", exc is IdsException idsException ? FormatIdsException(idsException) : exc.ToString());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Describes when orders were last synced (for the connection log line)
    /// </summary>
    private static string GetLastSyncedInfo(QuickBooksOnlineSettings settings)
    {
        // A LastUpdated still at DateTime's default counts as never synced; otherwise the value is
        // printed in the universal sortable "u" format.
        return settings.LastUpdated == default ? "Last synced: never" : $"Last synced: {settings.LastUpdated:u}";
    }

    #endregion TestAPIAsync

    #region GetTaxIdsAsync

    /// <summary>
    /// The enableDebug flag mutes only the start and success debug lines; the exception debug line
    /// depends on _showDebugInfo alone.
    /// </summary>
    public async Task<(IList<TaxCode> taxCodes, string errorMessage)> GetTaxIdsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken, bool enableDebug = true)
    {
        string errorMessage = String.Empty;
        List<TaxCode> taxCodes = new List<TaxCode>();

        if (_showDebugInfo && enableDebug)
        {
            await LogMessageAsync($"GetTaxIdsAsync: {String.Empty}");
        }

        // The service context is built outside the try, so a failure there is not turned into an
        // error message.
        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);

        try
        {
            List<TaxCode> fetchedTaxCodes = QueryAll<TaxCode>(serviceContext, "Select * From TaxCode");
            if (_showDebugInfo && enableDebug)
            {
                await LogMessageAsync($"GetTaxIdsAsync Success {ObjectToJson(fetchedTaxCodes, false)}");
            }

            // An empty result falls through and returns the new empty list with an empty message,
            // which callers can tell apart from a failed query.
            if (fetchedTaxCodes != null && fetchedTaxCodes.Any())
            {
                return (fetchedTaxCodes, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"GetTaxIdsAsync Exception: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - Get Tax Id Fails. {exc.Message}", exc);
            errorMessage = exc.Message;
        }

        return (taxCodes, errorMessage);
    }

    #endregion GetTaxIdsAsync

    #region GetTaxRatesAsync

    /// <summary>
    /// Same contract as GetTaxIdsAsync, for TaxRate entities, including the enableDebug flag muting
    /// only the start and success lines.
    /// </summary>
    public async Task<(IList<TaxRate> taxRates, string errorMessage)> GetTaxRatesAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken, bool enableDebug = true)
    {
        string errorMessage = String.Empty;
        List<TaxRate> taxRates = new List<TaxRate>();

        if (_showDebugInfo && enableDebug)
        {
            await LogMessageAsync($"GetTaxRateByIdAsync: {String.Empty}");
        }

        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);

        try
        {
            List<TaxRate> fetchedTaxRates = QueryAll<TaxRate>(serviceContext, "Select * From TaxRate");
            if (_showDebugInfo && enableDebug)
            {
                await LogMessageAsync($"GetTaxRateById Success {ObjectToJson(fetchedTaxRates, false)}");
            }

            // As with tax codes, an empty fetch returns an empty list with no error text.
            if (fetchedTaxRates != null && fetchedTaxRates.Any())
            {
                return (fetchedTaxRates, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"GetTaxIdsAsync Exception: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - GetTaxRateById Fails. {exc.Message}", exc);
            errorMessage = exc.Message;
        }

        return (taxRates, errorMessage);
    }

    #endregion GetTaxRatesAsync

    #region GetAccountIdsAsync

    public async Task<(IList<Account> depositAccounts, string errorMessage)> GetAccountIdsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken)
    {
        string errorMessage = String.Empty;
        List<Account> depositAccounts = new List<Account>();
        if (_showDebugInfo)
        {
            await LogMessageAsync($"GetAccountIdsAsync");
        }

        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);
        try
        {
            // Two queries are combined: active accounts whose fully qualified name is Sales, and
            // active Income accounts ordered by name. An account matching both queries appears
            // twice.
            depositAccounts.AddRange(QueryAll<Account>(serviceContext, "Select * From Account Where Active = true and FullyQualifiedName = 'Sales'"));
            depositAccounts.AddRange(QueryAll<Account>(serviceContext, "SELECT * FROM Account Where Active = true and AccountType  = Income ORDERBY Name"));

            if (_showDebugInfo)
            {
                await LogMessageAsync($"GeEntityAsync allAccounts: {ObjectToJson(depositAccounts, false)}");
            }

            // Only Bank accounts and Income accounts of subtype SalesOfProductIncome are kept;
            // Bank accounts can only come from the first query.
            depositAccounts = depositAccounts.Where(a => (a.AccountType == AccountTypeEnum.Bank) || (a.AccountType == AccountTypeEnum.Income && a.AccountSubType == "SalesOfProductIncome")).ToList();
            if (_showDebugInfo)
            {
                await LogMessageAsync($"GeEntityAsync depositAccounts: {ObjectToJson(depositAccounts, false)}");
            }

            if (depositAccounts != null && depositAccounts.Any())
            {
                return (depositAccounts, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"GetAccountIdsAsync Exception: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - Get Account Ids Fails. {exc.Message}", exc);
            errorMessage = exc.Message;
            // Clearing drops accounts the first query added when the second one throws, so a
            // failure never returns a partial list.
            depositAccounts.Clear();
        }

        return (depositAccounts, errorMessage);
    }

    #endregion GetAccountIdsAsync

    #region GetPaymentMethodsAsync

    public async Task<(IList<PaymentMethod> paymentMethods, string errorMessage)> GetPaymentMethodsAsync(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken)
    {
        string errorMessage = String.Empty;
        List<PaymentMethod> paymentMethods = new List<PaymentMethod>();
        // The query has no WHERE clause, so whatever payment methods the service returns are
        // passed through unfiltered.
        string searchTerm = $"Select * From PaymentMethod";
        if (_showDebugInfo)
        {
            await LogMessageAsync($"GetPaymentMethodsAsync {searchTerm}");
        }

        ServiceContext serviceContext = GetServiceContext(quickBooksOnlineSettings, accessToken);
        try
        {
            paymentMethods = QueryAll<PaymentMethod>(serviceContext, searchTerm);
            if (_showDebugInfo)
            {
                await LogMessageAsync($"GeEntityAsync paymentMethods: {ObjectToJson(paymentMethods, false)}");
            }

            // When nothing is found, the fetched list itself is returned with an empty message.
            if (paymentMethods != null && paymentMethods.Any())
            {
                return (paymentMethods, errorMessage);
            }
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"GetPaymentMethodsAsync XXXXXXXXXXXXXXXXXXXXXXXXXException: {exc.Message}");
            }

            await _logger.ErrorAsync($"QuickBooksOnline: Error - Get Payment Methods Fails. {exc.Message}", exc);
            errorMessage = exc.Message;
        }

        return (paymentMethods, errorMessage);
    }

    #endregion GetPaymentMethodsAsync
}
