/*
 * Turns an order into a QuickBooks SalesReceipt or Invoice and creates it through the Intuit
 * DataService, reporting everything in a QuickBooksUploadResult. Sales lines come from order
 * items, shipping, the payment method fee and priced checkout attributes, followed by a discount
 * line. All of these are appended to one shared lines list that the helper methods receive. Tax
 * details are added when settings ask for it, and an optional duplicate check by order number can
 * skip the upload entirely. Failures while building lines return early with only error fields set,
 * while exceptions during creation go through PostProcessResult.
 */
using System.Text;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Customer = Nop.Core.Domain.Customers.Customer;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region Methods

    /// <summary>
    /// Uploads an order to the selected QuickBooks transaction type and records the result.
    /// </summary>
    /// <param name="order">The order to push.</param>
    /// <param name="reconcileFirst">
    /// When true, the order's <c>CustomOrderNumber</c> is checked against QuickBooks before uploading;
    /// if a matching document already exists the upload is skipped.
    /// </param>
    /// <returns>The upload result.</returns>
    private async Task<QuickBooksUploadResult> UploadOrderAsync(Order order, QuickBooksOnlineSettings quickBooksOnlineSettings,
        ServiceContext serviceContext, string customerId, Customer customer, Store store, bool reconcileFirst = false)
    {
        // Fixed texts and the SKU and name of the pseudo item that carries the payment method fee.
        const string reconcileDuplicateCheckFailedMessage = "Duplicate check failed for order ";
        const string paymentFeeItemSku = "PaymentMethodAdditionalFee";
        const string paymentFeeItemName = "Payment method additional fee";
        // Every early return hands back this object with only its error fields filled; Outcome
        // becomes Uploaded only after QuickBooks returns a created document.
        var result = new QuickBooksUploadResult();

        // A SalesReceipt is used only when settings choose it and the order is paid; for example,
        // with SalesReceipt selected but a Pending order, an Invoice is created instead.
        var quickBooksDestination = quickBooksOnlineSettings.QuickBooksDesctination == QuickBooksDesctination.SalesReceipt
            && order.PaymentStatus == PaymentStatus.Paid
            ? QuickBooksDesctination.SalesReceipt
            : QuickBooksDesctination.Invoice;

        if (_showDebugInfo)
        {
            await LogMessageAsync($"UploadToQuickBookOnlineAsync() start, ORDER ID: {order.Id}");
        }

        // optional duplicate check, keyed off the order number
        if (reconcileFirst && !string.IsNullOrWhiteSpace(order.CustomOrderNumber))
        {
            try
            {
                // When a matching document already exists, TryLinkExistingDocumentAsync fills the
                // result and the upload stops here.
                if (await TryLinkExistingDocumentAsync(customerId, order, quickBooksDestination, serviceContext, result, quickBooksOnlineSettings))
                    return result;
            }
            catch (IdsException restEx)
            {
                // If the duplicate check itself fails, nothing is uploaded; the error message
                // names the order number, and the details are formatted according to the exception
                // type.
                result.ErrorMessage = $"{reconcileDuplicateCheckFailedMessage}{order.CustomOrderNumber}: {restEx.Message}";
                result.ErrorDetails = FormatIdsException(restEx);
                return result;
            }
            catch (Exception restEx)
            {
                result.ErrorMessage = $"{reconcileDuplicateCheckFailedMessage}{order.CustomOrderNumber}: {restEx.Message}";
                result.ErrorDetails = restEx.ToString();
                return result;
            }
        }

        var taxCodeId = await GetAdvancedTaxIdAsync(order);
        // An empty advanced tax id falls back to _indiaDefaultTaxId, and that id is used for every
        // item line and for the tax detail below.
        taxCodeId = !string.IsNullOrWhiteSpace(taxCodeId)
            ? taxCodeId
            : _indiaDefaultTaxId;

        // The non-taxable code is used for the shipping line and is also merged into the tax rate
        // lookup further down.
        var nonTaxableTaxCode = Domain.QuickBooksOnline.TaxCodeNonTaxable;

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        var lines = new List<Line>();
        foreach (var orderItem in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            // A deleted product cannot be mapped to an item, so the result is marked non-retryable
            // and the whole order fails at the Item step.
            if (product is null)
            {
                result.ErrorMessage = $"Order item {orderItem.Id} references product {orderItem.ProductId}, which no longer exists.";
                result.FailedStep = QuickBooksLogType.Item;
                result.Retryable = false;
                return result;
            }

            // Price comes from the catalog product, while UnitPrice and Amount come from the order
            // item, excluding tax.
            var itemPrice = product.Price;
            var itemName = product.Name;
            // An empty SKU falls back to the product id, so product 57 without a SKU uses "57"; a
            // non-empty SKU formatted from the item's attributes replaces either.
            var sku = (string.IsNullOrWhiteSpace(product.Sku) ? product.Id.ToString() : product.Sku).Trim();
            if (!string.IsNullOrWhiteSpace(orderItem.AttributesXml))
            {
                var formatted = await _productService.FormatSkuAsync(product, orderItem.AttributesXml);
                if (!string.IsNullOrWhiteSpace(formatted))
                    sku = formatted;

                var productAttributeValues = await _productAttributeParser.ParseProductAttributeValuesAsync(orderItem.AttributesXml);
                foreach (var attributeValue in productAttributeValues)
                {
                    var productAttributeMapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(attributeValue.ProductAttributeMappingId);
                    var productAttribute = await _productAttributeService.GetProductAttributeByIdAsync(productAttributeMapping?.ProductAttributeId ?? 0);
                    // Each attribute value is appended to the name, so a Shirt with Color Red and
                    // Size L becomes "Shirt: Color : Red: Size : L". A missing mapping leads to a
                    // lookup of attribute id 0 and a blank attribute name.
                    itemName = $"{itemName}: {productAttribute?.Name} : {attributeValue.Name}";
                }
            }

            var quickProduct = new QuickProduct
            {
                Id = product.Id.ToString(),
                Sku = sku,
                Name = itemName,
                Price = itemPrice,
                UnitPrice = orderItem.UnitPriceExclTax,
                Amount = orderItem.PriceExclTax,
                Quantity = orderItem.Quantity,
                AttributeDescription = orderItem.AttributeDescription,
                IsTaxExempt = product.IsTaxExempt,
                Product = product
            };

            // A non-empty return string is treated as the error message; the failing SKU is
            // recorded so the caller can report which item could not be prepared.
            var codeResult = await PreparePropertiesForQuickBooksProductItem(serviceContext, quickProduct, store, quickBooksOnlineSettings, order.Id, taxCodeId, customer, lines);
            if (!string.IsNullOrWhiteSpace(codeResult))
            {
                result.ErrorMessage = codeResult;
                result.FailedStep = QuickBooksLogType.Item;
                result.Sku = quickProduct.Sku;
                return result;
            }
        }

        // Shipping is added only when it is positive and uses the non-taxable code; an error here
        // sets no FailedStep or Sku.
        if (order.OrderShippingExclTax > decimal.Zero)
        {
            var codeResult = await AddShippingDetailsAsync(order, nonTaxableTaxCode, lines);
            if (!string.IsNullOrWhiteSpace(codeResult))
            {
                result.ErrorMessage = codeResult;
                return result;
            }
        }

        if (order.PaymentMethodAdditionalFeeExclTax > decimal.Zero)
        {
            // The fee is sent as a tax-exempt item with quantity 1 and the fixed SKU, so every
            // order's fee maps to the same QuickBooks item.
            var quickProduct = new QuickProduct
            {
                Id = paymentFeeItemSku,
                Sku = paymentFeeItemSku,
                Name = paymentFeeItemName,
                UnitPrice = order.PaymentMethodAdditionalFeeExclTax,
                Price = order.PaymentMethodAdditionalFeeExclTax,
                Amount = order.PaymentMethodAdditionalFeeExclTax,
                Quantity = 1,
                IsTaxExempt = true,
            };

            var codeResult = await PreparePropertiesForQuickBooksProductItem(serviceContext, quickProduct, store, quickBooksOnlineSettings, order.Id, taxCodeId, customer, lines);
            if (!string.IsNullOrWhiteSpace(codeResult))
            {
                result.ErrorMessage = codeResult;
                result.FailedStep = QuickBooksLogType.Item;
                result.Sku = quickProduct.Sku;
                return result;
            }
        }

        var checkoutAttributesParsed = _checkoutAttributeParser.ParseAttributeValues(order.CheckoutAttributesXml);
        if (checkoutAttributesParsed is not null)
        {
            await foreach (var checkoutAttributeValues in checkoutAttributesParsed)
            {
                var (attribute, attributeValues) = checkoutAttributeValues;
                await foreach (var attributeValue in attributeValues)
                {
                    if (attribute is null)
                        continue;

                    // The price is taken excluding tax; any non-zero price, including a negative
                    // one, becomes a line.
                    var (attributePrice, _) = await _taxService.GetCheckoutAttributePriceAsync(attribute, attributeValue, false, await _customerService.GetCustomerByIdAsync(order.CustomerId));
                    if (attributePrice != decimal.Zero)
                    {
                        // Decimal rounding here is to nearest even, so 2.345 becomes 2.34 and
                        // 2.355 becomes 2.36.
                        var preciseAmount = Math.Round(attributePrice, 2);
                        // The SKU is built from the attribute id, so attribute 12 gives "FEE-12",
                        // and every value of one attribute shares that item.
                        var quickProduct = new QuickProduct
                        {
                            Id = $"FEE-{attribute.Id}",
                            Sku = $"FEE-{attribute.Id}",
                            Name = attribute.Name,
                            UnitPrice = preciseAmount,
                            Price = preciseAmount,
                            Amount = preciseAmount,
                            Quantity = 1
                        };

                        var codeResult = await PreparePropertiesForQuickBooksProductItem(serviceContext, quickProduct, store, quickBooksOnlineSettings, order.Id, taxCodeId, customer, lines);
                        if (!string.IsNullOrWhiteSpace(codeResult))
                        {
                            result.ErrorMessage = codeResult;
                            result.FailedStep = QuickBooksLogType.Item;
                            result.Sku = quickProduct.Sku;
                            return result;
                        }
                    }
                }
            }
        }

        // Subtotal and order discounts go into a single discount line. The gift card total is not
        // a line; it only decides ApplyTaxAfterDiscount on invoices.
        var orderDiscountExclTax = order.OrderSubTotalDiscountExclTax + order.OrderDiscount;
        var appliedGiftCardsAmount = new decimal();
        foreach (var giftCardUsage in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            appliedGiftCardsAmount += giftCardUsage.UsedValue;
        }

        if (orderDiscountExclTax != decimal.Zero)
        {
            await InsertDiscountInLine(lines, orderDiscountExclTax);
        }

        // The order's total tax is always sent; a tax code and tax lines are added only when
        // OverwriteTaxes is on.
        var txnTaxDetail = new TxnTaxDetail
        {
            TotalTax = order.OrderTax,
            TotalTaxSpecified = true
        };

        if (quickBooksOnlineSettings.OverwriteTaxes)
        {
            // For a USA company only the tax code reference is set; other company types also get
            // explicit tax lines built below.
            if (quickBooksOnlineSettings.CompanyType == CompanyType.USA)
            {
                txnTaxDetail.TxnTaxCodeRef = new ReferenceType() { Value = taxCodeId };
            }
            else
            {
                txnTaxDetail.TxnTaxCodeRef = new ReferenceType() { Value = taxCodeId };

                var taxLines = new List<Line>();
                var taxRates = _orderService.ParseTaxRates(order, order.TaxRates);
                var resultTaxRates = new List<TaxRate>();

                // QuickBooks rates for the chosen code and for the non-taxable code are merged
                // without repeating an Id; if both are empty, every cached rate is used.
                foreach (var rate in GetFilteredTaxRateListByTaxCodeId(taxCodeId).Concat(GetFilteredTaxRateListByTaxCodeId(nonTaxableTaxCode)))
                    if (resultTaxRates.All(r => r.Id != rate.Id))
                        resultTaxRates.Add(rate);

                if (!resultTaxRates.Any())
                    resultTaxRates = _taxRatesCache.ToList();

                var unusedTaxRateIds = resultTaxRates.Select(r => r.Id).ToList();
                var taxableOrderTotal = new decimal();
                // Only components whose tax-inclusive amount exceeds the exclusive one count as
                // taxable. For example, a subtotal of 100/110 and shipping of 10/10 give 100, and
                // that one figure is used as NetAmountTaxable on every tax line.
                if (order.OrderSubtotalExclTax < order.OrderSubtotalInclTax)
                    taxableOrderTotal += order.OrderSubtotalExclTax;

                if (order.OrderShippingExclTax < order.OrderShippingInclTax)
                    taxableOrderTotal += order.OrderShippingExclTax;

                if (order.PaymentMethodAdditionalFeeExclTax < order.PaymentMethodAdditionalFeeInclTax)
                    taxableOrderTotal += order.PaymentMethodAdditionalFeeExclTax;

                // Each order rate, with the percent as Key and the tax amount as Value, takes the
                // first unused QuickBooks rate with the same percent, or else any unused rate. For
                // example, order rates 5 and 10 against A(5) and B(8) map to A and then B. With
                // none left, the reference stays empty.
                foreach (var taxRateOrder in taxRates)
                {
                    var taxRateId = string.Empty;
                    foreach (var taxRate in resultTaxRates.Where(r => r.RateValue == taxRateOrder.Key).ToList())
                        if (unusedTaxRateIds.Any(r => r == taxRate.Id))
                        {
                            taxRateId = taxRate.Id;
                            unusedTaxRateIds.Remove(taxRate.Id);

                            break;
                        }

                    if (string.IsNullOrWhiteSpace(taxRateId))
                        foreach (var taxRate in resultTaxRates)
                            if (unusedTaxRateIds.Any(r => r == taxRate.Id))
                            {
                                taxRateId = taxRate.Id;
                                unusedTaxRateIds.Remove(taxRate.Id);

                                break;
                            }

                    taxLines.Add(new Line
                    {
                        Amount = taxRateOrder.Value,
                        AmountSpecified = true,
                        DetailType = LineDetailTypeEnum.TaxLineDetail,
                        DetailTypeSpecified = true,
                        AnyIntuitObject = new TaxLineDetail
                        {
                            NetAmountTaxable = taxableOrderTotal,
                            NetAmountTaxableSpecified = true,
                            PercentBased = true,
                            PercentBasedSpecified = true,
                            TaxPercent = taxRateOrder.Key,
                            TaxPercentSpecified = true,
                            TaxRateRef = new ReferenceType() { Value = taxRateId }
                        }
                    });
                }

                // QuickBooks rates not matched to any order rate are still listed as zero-amount
                // lines.
                if (unusedTaxRateIds.Any())
                    foreach (var taxNotUsed in unusedTaxRateIds)
                        taxLines.Add(new Line
                        {
                            Amount = decimal.Zero,
                            DetailType = LineDetailTypeEnum.TaxLineDetail,
                            DetailTypeSpecified = true,
                            AnyIntuitObject = new TaxLineDetail
                            {
                                PercentBased = true,
                                PercentBasedSpecified = true,
                                TaxPercent = 0,
                                TaxPercentSpecified = true,
                                TaxRateRef = new ReferenceType() { Value = taxNotUsed }
                            }
                        });

                txnTaxDetail.TaxLine = taxLines.ToArray();
            }
        }

        try
        {
            if (quickBooksDestination == QuickBooksDesctination.SalesReceipt)
            {
                // Payment method and deposit account references are attached only when they are
                // non-empty and not the PaymentNotRequired marker.
                var paymentMethodRefValue = await GetPaymentMethodIdAsync(order);
                var depositToAccountRefValue = await GetDepositToAccountIdAsync(order);

                var salesReceipt = new SalesReceipt
                {
                    CustomerRef = new ReferenceType()
                    {
                        Value = customerId
                    },
                    DocNumber = order.CustomOrderNumber,

                    PaymentType = PaymentTypeEnum.CreditCard,
                    Line = lines.ToArray(),

                    //due date set to the order creation date
                    DueDate = order.CreatedOnUtc,
                    DueDateSpecified = true,

                    TotalAmt = order.OrderTotal,
                    TotalAmtSpecified = true,

                    EmailStatus = EmailStatusEnum.NotSet,
                    EmailStatusSpecified = true,

                    //billing address
                    BillAddr = await GetPhysicalAddressAsync(await _addressService.GetAddressByIdAsync(order.BillingAddressId)),

                    //shipping address
                    ShipAddr = await GetPhysicalAddressAsync(await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? 0)),

                    //order creation date
                    TxnDate = order.CreatedOnUtc,
                    TxnDateSpecified = true,
                };

                if (!string.IsNullOrWhiteSpace(paymentMethodRefValue) && !paymentMethodRefValue.Equals(QuickBooksOnlineDefaults.PaymentNotRequired))
                    salesReceipt.PaymentMethodRef = new ReferenceType()
                    {
                        Value = paymentMethodRefValue,
                    };

                if (!string.IsNullOrWhiteSpace(depositToAccountRefValue) && !depositToAccountRefValue.Equals(QuickBooksOnlineDefaults.PaymentNotRequired))
                    salesReceipt.DepositToAccountRef = new ReferenceType()
                    {
                        Value = depositToAccountRefValue,
                    };

                // Only the order discount switches off tax-after-discount on receipts; gift cards
                // are not considered here.
                if (order.OrderDiscount != decimal.Zero)
                {
                    salesReceipt.ApplyTaxAfterDiscount = false;
                    salesReceipt.ApplyTaxAfterDiscountSpecified = true;
                }

                // The tax code is compared without regard to case. For non-taxable orders the tax
                // detail built above is left off and the amounts are sent as tax-inclusive.
                if (!string.Equals(taxCodeId, Domain.QuickBooksOnline.TaxCodeNonTaxable, StringComparison.OrdinalIgnoreCase))
                {
                    salesReceipt.TxnTaxDetail = txnTaxDetail;
                    salesReceipt.GlobalTaxCalculationSpecified = true;
                    salesReceipt.GlobalTaxCalculation = GlobalTaxCalculationEnum.TaxExcluded;
                }
                else
                {
                    salesReceipt.GlobalTaxCalculationSpecified = true;
                    salesReceipt.GlobalTaxCalculation = GlobalTaxCalculationEnum.TaxInclusive;
                }

                if (_showDebugInfo)
                {
                    var requestLogText = new StringBuilder();
                    requestLogText.AppendLine("UploadToQuickBookOnlineAsync() SalesReceipt create:");
                    requestLogText.AppendLine($"Message: {ObjectToJson(salesReceipt, false)}");
                    await LogMessageAsync(requestLogText.ToString());
                }

                // The request is captured before Add, so it stays on the result even when Add
                // throws.
                result.RequestJson = ObjectToJson(salesReceipt, true);

                var dataService = new DataService(serviceContext);
                // Add runs synchronously; QuickBooks returns the created receipt with its Id.
                var salesReceiptAdded = dataService.Add(salesReceipt);
                if (_showDebugInfo)
                {
                    await LogMessageAsync($"UploadToQuickBookOnlineAsync() AddedItem {ObjectToJson(salesReceiptAdded, false)}");
                }

                result.Id = salesReceiptAdded.Id;
                result.DocumentType = QuickBooksDesctination.SalesReceipt;
                result.DocNumber = !string.IsNullOrWhiteSpace(salesReceiptAdded.DocNumber)
                    ? salesReceiptAdded.DocNumber
                    : order.CustomOrderNumber;
                result.ResponseJson = ObjectToJson(salesReceiptAdded, true);
                result.Outcome = QuickBooksUploadResult.UploadOutcome.Uploaded;

                // An exception from this point on still leaves Outcome Uploaded with an Id, so
                // PostProcessResult keeps the upload as a success.
                await SaveDocumentMarkersAsync(order, QuickBooksDesctination.SalesReceipt, salesReceiptAdded.Id, quickBooksOnlineSettings);
                // Receipts store the fixed SalesOrderId as the order's payment id and as the
                // result's PaymentId instead of a separate payment.
                await _genericAttributeService.SaveAttributeAsync(order, QuickBooksOnlineDefaults.OrderPaymentIdAttribute, QuickBooksOnlineDefaults.SalesOrderId, order.StoreId);
                result.PaymentId = QuickBooksOnlineDefaults.SalesOrderId;
                result.PaymentStatus = QuickBooksPaymentStatus.None;
            }
            else
            {
                // A new invoice carries its full order total as the open balance.
                var invoice = new Intuit.Ipp.Data.Invoice
                {
                    CustomerRef = new ReferenceType()
                    {
                        Value = customerId
                    },
                    DocNumber = order.CustomOrderNumber,
                    PaymentType = PaymentTypeEnum.CreditCard,
                    Line = lines.ToArray(),

                    TotalAmt = order.OrderTotal,
                    TotalAmtSpecified = true,

                    Balance = order.OrderTotal,
                    BalanceSpecified = true,

                    EmailStatus = EmailStatusEnum.NotSet,
                    EmailStatusSpecified = true,

                    //billing address
                    BillAddr = await GetPhysicalAddressAsync(await _addressService.GetAddressByIdAsync(order.BillingAddressId)),

                    //shipping address
                    ShipAddr = await GetPhysicalAddressAsync(await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? 0)),

                    //order creation date
                    TxnDate = order.CreatedOnUtc,
                    TxnDateSpecified = true,
                };

                // Unlike receipts, invoices also switch off tax-after-discount when gift cards
                // were applied.
                if (order.OrderDiscount != decimal.Zero || appliedGiftCardsAmount != 0)
                {
                    invoice.ApplyTaxAfterDiscount = false;
                    invoice.ApplyTaxAfterDiscountSpecified = true;
                }

                if (!string.Equals(taxCodeId, Domain.QuickBooksOnline.TaxCodeNonTaxable, StringComparison.OrdinalIgnoreCase))
                {
                    invoice.TxnTaxDetail = txnTaxDetail;
                    invoice.GlobalTaxCalculationSpecified = true;
                    invoice.GlobalTaxCalculation = GlobalTaxCalculationEnum.TaxExcluded;
                }
                else
                {
                    invoice.GlobalTaxCalculationSpecified = true;
                    invoice.GlobalTaxCalculation = GlobalTaxCalculationEnum.TaxInclusive;
                }

                if (_showDebugInfo)
                {
                    var requestLogText = new StringBuilder();
                    requestLogText.AppendLine("UploadToQuickBookOnlineAsync() Invoice create:");
                    requestLogText.AppendLine($"Message: {ObjectToJson(invoice, false)}");
                    await LogMessageAsync(requestLogText.ToString());
                }

                result.RequestJson = ObjectToJson(invoice, true);

                var dataService = new DataService(serviceContext);
                var invoiceAdded = dataService.Add(invoice);
                if (_showDebugInfo)
                {
                    await LogMessageAsync($"UploadToQuickBookOnlineAsync() AddedItem {ObjectToJson(invoiceAdded, false)}");
                }

                result.Id = invoiceAdded.Id;
                result.DocumentType = QuickBooksDesctination.Invoice;
                result.DocNumber = !string.IsNullOrWhiteSpace(invoiceAdded.DocNumber)
                    ? invoiceAdded.DocNumber
                    : order.CustomOrderNumber;
                result.ResponseJson = ObjectToJson(invoiceAdded, true);
                result.Outcome = QuickBooksUploadResult.UploadOutcome.Uploaded;

                await SaveDocumentMarkersAsync(order, QuickBooksDesctination.Invoice, invoiceAdded.Id, quickBooksOnlineSettings);

                // For a paid order, the payment against the new invoice is created and persisted
                // through the shared result. Otherwise the stored payment id is cleared and no
                // payment is expected.
                if (order.PaymentStatus == PaymentStatus.Paid)
                {
                    await UploadPaymentAndPersistAsync(serviceContext, order, customerId, invoiceAdded.Id, result);
                }
                else
                {
                    await _genericAttributeService.SaveAttributeAsync(order, QuickBooksOnlineDefaults.OrderPaymentIdAttribute, default(string), order.StoreId);
                    result.PaymentStatus = QuickBooksPaymentStatus.None;
                }
            }
        }
        catch (IdsException idEx)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"UploadToQuickBookOnlineAsync() error { FormatIdsException(idEx)}");
            }

            // If the document was already created, the result stays Uploaded; for a paid invoice
            // whose payment step threw before setting a status, PostProcessResult sets it to
            // Pending.
            return PostProcessResult(result, order, quickBooksDestination, idEx.Message, FormatIdsException(idEx));
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
            {
                await LogMessageAsync($"UploadToQuickBookOnlineAsync() error {ex.Message}");
            }

            return PostProcessResult(result, order, quickBooksDestination, ex.Message, ex.ToString());
        }

        return result;
    }

    #endregion
}
