using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Factories;
using MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.Exception;
using Intuit.Ipp.QueryFilter;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Represents the qb-integration service
/// </summary>
public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region Methods

    /// <summary>
    /// Gets the Intuit.Ipp.Data.PhysicalAddress by the address.
    /// </summary>
    /// <param name="address">The address.</param>
    /// <returns></returns>
    protected virtual async Task<PhysicalAddress> GetPhysicalAddressAsync(Address address)
    {
        if (address == null)
            return null;

        var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
        var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);

        var physicalAddress = new PhysicalAddress
        {
            Country = country?.Name,
            CountrySubDivisionCode = stateProvince?.Name,
            City = address.City,
            PostalCode = address.ZipPostalCode,
            Line1 = address.Address1,
            Line2 = address.Address2,
            CountryCode = country?.TwoLetterIsoCode
        };
        return physicalAddress;
    }

    /// <summary>
    /// Gets the state order for the given order.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <returns>The state order.</returns>
    protected virtual async Task<QuickBooksOrderState> GetQuickBooksOrderStateAsync(Order order)
    {
        var storeId = order.StoreId;
        var invoiceId = await _genericAttributeService.GetAttributeAsync<string>(order, QuickBooksOnlineDefaults.OrderInvoiceIdAttribute, storeId, null);
        var salesReceiptId = await _genericAttributeService.GetAttributeAsync<string>(order, QuickBooksOnlineDefaults.OrderSalesReceiptIdAttribute, storeId, null);
        var salesOrderId = await _genericAttributeService.GetAttributeAsync<string>(order, QuickBooksOnlineDefaults.OrderSalesOrderIdAttribute, storeId, null);

        var state = new QuickBooksOrderState
        {
            PaymentId = await _genericAttributeService.GetAttributeAsync<string>(order, QuickBooksOnlineDefaults.OrderPaymentIdAttribute, storeId, null),
            ConnectionKey = await _genericAttributeService.GetAttributeAsync<string>(order, QuickBooksOnlineDefaults.OrderConnectionKeyAttribute, storeId, null)
        };

        if (!string.IsNullOrWhiteSpace(invoiceId))
        {
            state.SalesDocumentId = invoiceId;
            state.SalesDocumentType = QuickBooksDesctination.Invoice;
        }
        else if (!string.IsNullOrWhiteSpace(salesReceiptId))
        {
            state.SalesDocumentId = salesReceiptId;
            state.SalesDocumentType = QuickBooksDesctination.SalesReceipt;
        }
        else
        {
            state.SalesDocumentId = salesOrderId;
        }

        return state;
    }

    /// <summary>
    /// Resolves the configured QBO TaxService.Id for the order's billing country/state via
    /// Advanced Tax; returns null when none is configured so callers fall back to the setting.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <returns>A task that resolves to the configured QBO tax id.</returns>
    protected async Task<string> GetAdvancedTaxIdAsync(Order order)
    {
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        if (billingAddress?.CountryId is { } countryId && countryId > 0)
        {
            var taxId = await _advancedTaxMappingService.ResolveTaxIdAsync(order.StoreId, countryId, billingAddress.StateProvinceId ?? 0);
            if (!string.IsNullOrWhiteSpace(taxId))
                return taxId;
        }

        return null;
    }

    /// <summary>
    /// Links the order to a sales document already in QuickBooks under its number, and creates a missing payment of a paid invoice.
    /// </summary>
    /// <param name="customerId">The customer id.</param>
    /// <param name="order">The order.</param>
    /// <param name="serviceContext">The service context.</param>
    /// <param name="result">The result.</param>
    /// <param name="documentType">The document type.</param>
    /// <param name="quickBooksOnlineSettings">QuickBooks Online settings.</param>
    /// <returns></returns>
    protected virtual async Task<bool> TryLinkExistingDocumentAsync(string customerId, Order order, QuickBooksDesctination documentType, ServiceContext serviceContext, QuickBooksUploadResult result, QuickBooksOnlineSettings quickBooksOnlineSettings)
    {
        var replacedOrderNumber = order.CustomOrderNumber.Trim()
            .Replace("'", "\\'");

        // Round the calculated order total to whole cents before the existence lookup.
        var orderTotal = Math.Round(order.OrderTotal, 2, MidpointRounding.AwayFromZero);

        string foundDocumentId;
        string foundDocNumber;
        string foundResponseJson;
        var balance = 0M;

        if (documentType == QuickBooksDesctination.SalesReceipt)
        {
            var foundReceipt = QueryAll<SalesReceipt>(serviceContext, "SELECT * FROM SalesReceipt WHERE DocNumber ='" + replacedOrderNumber + "'")
                .FirstOrDefault(
                    e => (e.CustomerRef?.Value == customerId)
                            && e.TotalAmt == orderTotal);
            if (foundReceipt is null)
                return false;
            foundDocumentId = foundReceipt.Id;
            foundDocNumber = foundReceipt.DocNumber;
            foundResponseJson = ObjectToJson(foundReceipt, true);
        }
        else
        {
            var foundInvoice = QueryAll<Invoice>(serviceContext, "SELECT * FROM Invoice WHERE DocNumber ='" + replacedOrderNumber + "'")
                .FirstOrDefault(e => e.CustomerRef?.Value == customerId);
            if (foundInvoice is null)
                return false;
            foundDocumentId = foundInvoice.Id;
            foundDocNumber = foundInvoice.DocNumber;
            foundResponseJson = ObjectToJson(foundInvoice, true);
            balance = foundInvoice.Balance;
        }

        if (_showDebugInfo)
            await LogMessageAsync($"Order OK: Nop={order.Id} entity={documentType} id={foundDocumentId} docNo={foundDocNumber} balance={balance}");

        result.Outcome = QuickBooksUploadResult.UploadOutcome.AlreadyUploaded;
        result.Id = foundDocumentId;
        result.DocumentType = documentType;
        result.DocNumber = !string.IsNullOrWhiteSpace(foundDocNumber) ? foundDocNumber : order.CustomOrderNumber;
        result.ResponseJson = foundResponseJson;

        await SaveDocumentMarkersAsync(order, documentType, foundDocumentId, quickBooksOnlineSettings);

        if (documentType == QuickBooksDesctination.SalesReceipt)
        {
            // Sales receipts are transferred with their payment; marks order as transferred
            await _genericAttributeService.SaveAttributeAsync(order, QuickBooksOnlineDefaults.OrderPaymentIdAttribute, QuickBooksOnlineDefaults.SalesOrderId, order.StoreId);
            result.PaymentId = QuickBooksOnlineDefaults.SalesOrderId;
            result.PaymentStatus = QuickBooksPaymentStatus.None;
        }
        else if (order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Paid && balance > 0)
        {
            // Paid order with an open invoice balance needs a payment
            await UploadPaymentAndPersistAsync(serviceContext, order, customerId, foundDocumentId, result);
        }

        return true;
    }

    #endregion
}
