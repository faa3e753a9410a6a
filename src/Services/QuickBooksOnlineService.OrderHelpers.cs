/*
 * Builds order-related pieces for the QuickBooks Online upload: hidden order notes, a shipping
 * sales line appended to a caller-owned line list, the copy of a payment upload outcome into the
 * shared result, and a license check. The helpers share the debug flag and report through
 * LogMessageAsync.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Represents the QuickBooks Online service implementation
/// </summary>
public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region Utilities

    /// <summary>
    /// Prefixes the note with the integration name and keeps it hidden from the customer. Any
    /// exception during the insert is caught and only logged, so a failed note never stops the
    /// calling upload.
    /// </summary>
    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        try
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = orderId,
                Note = "QuickBooks Online: " + note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
        catch (Exception exc)
        {
            await LogMessageAsync($"Error while adding note to order {orderId}: {exc.Message}");
        }
    }

    protected async Task<string> AddShippingDetailsAsync(Order order, string shippingTaxCodeId, List<Line> lineList)
    {
        var shippingItemName = "Shipping";

        if (_showDebugInfo)
            await LogMessageAsync("Shipping item: " + shippingItemName);

        var itemLineDetail = new SalesItemLineDetail();
        // The line refers to the item by the literal value shown and the name Shipping. It is
        // priced at the shipping amount excluding tax and described by the order's shipping
        // method.
        itemLineDetail.ItemRef = new ReferenceType { Value = "SHIPPING_ITEM_ID", name = shippingItemName };

        // Starts as the non-taxable code and switches to the given code unless the two match
        // ignoring case. A null shipping code does not match, so it is used as given.
        var taxValue = Domain.QuickBooksOnline.TaxCodeNonTaxable;
        if (!string.Equals(shippingTaxCodeId, Domain.QuickBooksOnline.TaxCodeNonTaxable, StringComparison.OrdinalIgnoreCase))
            taxValue = shippingTaxCodeId;

        itemLineDetail.TaxCodeRef = new ReferenceType { Value = taxValue };

        lineList.Add(new Line
        {
            Amount = order.OrderShippingExclTax,
            AmountSpecified = true,
            AnyIntuitObject = itemLineDetail,
            Description = order.ShippingMethod,
            DetailType = LineDetailTypeEnum.SalesItemLineDetail,
            DetailTypeSpecified = true
        });

        // Always returns an empty string; the result is the line added to lineList in place.
        return string.Empty;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Upload payment data to the QuickBooks Online API and store the outcome
    /// </summary>
    /// <param name="serviceContext">Service context</param>
    /// <param name="order">Order</param>
    /// <param name="customerId">Customer identifier</param>
    /// <param name="invoiceId">Invoice identifier</param>
    /// <param name="result">Upload result to fill</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task UploadPaymentAndPersistAsync(ServiceContext serviceContext, Order order, string customerId, string invoiceId, QuickBooksUploadResult result)
    {
        var uploadResult = await CreateInvoicePaymentAsync(order, invoiceId: invoiceId, customerId: customerId, serviceContext: serviceContext);

        result.PaymentStatus = uploadResult.PaymentStatus;
        // The payment id is kept only when the status is Created; otherwise it is set to null. The
        // status, errors and request/response JSON are copied in every case.
        result.PaymentId = uploadResult.PaymentStatus == QuickBooksPaymentStatus.Created ? uploadResult.Id : null;
        result.PaymentError = uploadResult.ErrorMessage;
        result.PaymentErrorDetails = uploadResult.ErrorDetails;
        result.PaymentRequestJson = uploadResult.RequestJson;
        result.PaymentResponseJson = uploadResult.ResponseJson;
    }

    /// <summary>
    /// Get license status
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the license error message
    /// </returns>
    public async Task<string> GetLicenseStatusAsync()
    {
        // Only the Expired and TrialExpired statuses produce text: the stored message, or a fixed
        // fallback when it is blank. Any other status returns null, meaning no license error.
        if (await _testdData.GetLicenseStatusAsync() is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            var message = await _testdData.GetMessageAboutLicenceAsync();

            return string.IsNullOrWhiteSpace(message) ?
                "The license has expired." : message;
        }

        return null;
    }

    #endregion
}
