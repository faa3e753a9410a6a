/*
 * Handles the bookkeeping around an order upload. It writes a log entry that matches the payment
 * outcome, stores the created QuickBooks document ID on the order as generic attributes, and
 * prepares the tax lookup lists. EnsureTaxCachesAsync works on instance fields shared with the
 * rest of the service. It clears the per-run tax lists on every call but keeps the fetched tax
 * codes and rates while the connection key stays the same. SaveDocumentMarkersAsync saves the
 * document ID together with the connection key of the current settings.
 */
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.Exception;
using Intuit.Ipp.OAuth2PlatformClient;
using Intuit.Ipp.QueryFilter;
using Intuit.Ipp.Security;
using Intuit.Ipp.DataService;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Microsoft.Extensions.Primitives;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Services.Payments;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    /// <summary>
    /// Chooses the log level and message from the sync record's payment status. Statuses not listed
    /// in the switch write nothing, and so does Created when the passed result is not also Created.
    /// </summary>
    private async Task LogPaymentOutcomeAsync(
        Order order,
        QuickBooksOrderSync record,
        QuickBooksUploadResult result,
        QuickBooksOnlineSettings settings)
    {
        var docNumber = GetQboDocNumber(order, record);

        switch (record.PaymentStatus)
        {
            case QuickBooksPaymentStatus.Skipped:
                await _logService.LogAsync(
                    settings,
                    record.StoreId,
                    QuickBooksLogType.AutoUpload,
                    QuickBooksLogLevel.Warning,
                    $"{docNumber} No payment was applied. {result.PaymentError}",
                    orderId: record.OrderId);
                break;
            // The guard requires both the record and the passed result to say Created before the
            // information entry with the payment request and response is written.
            case QuickBooksPaymentStatus.Created when result.PaymentStatus == QuickBooksPaymentStatus.Created:
                await _logService.LogAsync(
                    settings,
                    record.StoreId,
                    QuickBooksLogType.AutoUpload,
                    QuickBooksLogLevel.Information,
                    $"Payment created. PaymentId: {result.PaymentId}. Payment SalesDocumentId: {record.SalesDocumentId}. {docNumber}",
                    BuildLog(result.PaymentRequestJson, result.PaymentResponseJson, null),
                    orderId: record.OrderId);
                break;
            case QuickBooksPaymentStatus.Failed:
            case QuickBooksPaymentStatus.Abandoned:
                // Failed and Abandoned share one error entry. The maximum shown is at least 1, so
                // a MaxUploadAttempts of 0 or less reads as "Attempt 1 of 1" when Attempts is 1.
                await _logService.LogAsync(
                    settings,
                    record.StoreId,
                    QuickBooksLogType.AutoUpload,
                    QuickBooksLogLevel.Error,
                    $"Payment SalesDocumentId: {record.SalesDocumentId}. {docNumber} Payment Attempt {record.Attempts} of {Math.Max(1, settings.MaxUploadAttempts)} failed: {result.PaymentError}",
                    BuildLog(result.PaymentRequestJson, result.PaymentResponseJson, result.PaymentErrorDetails),
                    orderId: record.OrderId);
                break;
        }
    }

    private async Task SaveDocumentMarkersAsync(
        Order order,
        QuickBooksDesctination documentType,
        string documentId,
        QuickBooksOnlineSettings quickBooksOnlineSettings)
    {
        var storeId = order.StoreId;
        // Every document type other than Invoice is stored under the sales receipt attribute.
        var idAttributeName = documentType == QuickBooksDesctination.Invoice
            ? QuickBooksOnlineDefaults.OrderInvoiceIdAttribute
            : QuickBooksOnlineDefaults.OrderSalesReceiptIdAttribute;

        await _genericAttributeService.SaveAttributeAsync(order, idAttributeName, documentId, storeId);
        // The same ID is also written under the sales order attribute for either type, so that
        // attribute holds the latest document of either kind.
        await _genericAttributeService.SaveAttributeAsync(order, QuickBooksOnlineDefaults.OrderSalesOrderIdAttribute, documentId, storeId);
        // Stores the same connection key that EnsureTaxCachesAsync compares, built from the
        // current settings and scoped to the order's store.
        await _genericAttributeService.SaveAttributeAsync(order, QuickBooksOnlineDefaults.OrderConnectionKeyAttribute,
            BuildConnectionKey(quickBooksOnlineSettings), storeId);
    }

    private async Task EnsureTaxCachesAsync(
        QuickBooksOnlineSettings quickBooksOnlineSettings,
        string accessToken,
        int storeId)
    {
        // The per-run lists are emptied on each call and rebuilt at the end from the cached codes
        // and rates.
        _taxIdsCache.Clear();
        _taxRatesCache.Clear();
        // Null configured IDs become empty strings before the Id comparisons below.
        _indiaDefaultTaxId = quickBooksOnlineSettings.DefaultTaxId ?? "";
        _indiaShippingTaxId = quickBooksOnlineSettings.ShippingTaxId ?? "";
        _indiaTaxExemptId = quickBooksOnlineSettings.TaxExemptId ?? "";

        var connectionKey = BuildConnectionKey(quickBooksOnlineSettings);
        // Cached codes and rates survive between calls only while the connection key is unchanged,
        // compared ignoring case; a new key starts both lists empty.
        if (!string.Equals(connectionKey, _indiaTaxCacheKey, StringComparison.OrdinalIgnoreCase))
        {
            _indiaTaxCodesCache = new List<TaxCode>();
            _indiaTaxRatesCache = new List<TaxRate>();
            _indiaTaxCacheKey = connectionKey;
        }

        // USA companies stop here, after the reset, with no tax code or rate lookups and the
        // per-run lists left empty.
        if (quickBooksOnlineSettings.CompanyType == CompanyType.USA)
        {
            return;
        }

        var (fetchedTaxCodes, taxCodesError) = await GetTaxIdsAsync(quickBooksOnlineSettings, accessToken, false);
        // Rates are fetched only after codes come back non-empty, and both caches are replaced
        // only when both lists are non-empty. Otherwise the lists already held for this key stay
        // in use, and a warning is logged only when an error message came back.
        if (fetchedTaxCodes?.Any() == true)
        {
            var (fetchedTaxRates, taxRatesError) = await GetTaxRatesAsync(quickBooksOnlineSettings, accessToken, false);
            if (fetchedTaxRates?.Any() == true)
            {
                _indiaTaxCodesCache = fetchedTaxCodes;
                _indiaTaxRatesCache = fetchedTaxRates;
            }
            else if (!string.IsNullOrWhiteSpace(taxRatesError))
            {
                await _logService.LogAsync(
                    quickBooksOnlineSettings,
                    storeId,
                    QuickBooksLogType.Tax,
                    QuickBooksLogLevel.Warning,
                    $"India tax rate lookup failed: {taxRatesError}. Using configured TaxCode fallback IDs.");
            }
        }
        else if (!string.IsNullOrWhiteSpace(taxCodesError))
        {
            await _logService.LogAsync(
                quickBooksOnlineSettings,
                storeId,
                QuickBooksLogType.Tax,
                QuickBooksLogLevel.Warning,
                $"India tax code lookup failed: {taxCodesError}. Using configured TaxCode fallback IDs.");
        }

        // Each configured ID is matched against the cached codes; FirstOrDefault yields null when
        // the ID is not among them, and that null is passed on as is.
        var defaultTaxCode = _indiaTaxCodesCache.FirstOrDefault(t => t.Id == _indiaDefaultTaxId);
        AddSubTypeTaxRateToTaxList(defaultTaxCode, _indiaTaxRatesCache, ref _taxIdsCache);

        var shippingTaxCode = _indiaTaxCodesCache.FirstOrDefault(t => t.Id == _indiaShippingTaxId);
        AddSubTypeTaxRateToTaxList(shippingTaxCode, _indiaTaxRatesCache, ref _taxIdsCache);

        var exemptTaxCode = _indiaTaxCodesCache.FirstOrDefault(t => t.Id == _indiaTaxExemptId);
        // The exempt code goes to the rates list, while the default and shipping codes go to the
        // IDs list.
        AddSubTypeTaxRateToTaxList(exemptTaxCode, _indiaTaxRatesCache, ref _taxRatesCache);
    }
}
