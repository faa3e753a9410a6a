/*
 * Turns one order product into QuickBooks Online sales lines, and adds an optional fixed discount
 * line. The product is first created or updated in QuickBooks, and its item id and bundle details
 * drive the line shape. A plain item becomes one SalesItemLineDetail line. A bundle becomes one
 * GroupLineDetail line whose child lines split the bundle amount by current store prices. Lines
 * are appended to the caller's list. The returned string is empty on success or carries the
 * product error message.
 */
using System.Text;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Customer = Nop.Core.Domain.Customers.Customer;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

/// <summary>
/// Represents QuickBooks Online service implementation
/// </summary>
public partial class QuickBooksOnlineService : IQuickBooksOnlineService
{
    #region Methods

    /// <summary>
    /// Prepares the invoice lines for a QuickBooks Online product
    /// </summary>
    /// <param name="serviceContext">QuickBooks Online service context</param>
    /// <param name="quickProduct">Quick product</param>
    /// <param name="store">Store</param>
    /// <param name="quickBooksOnlineSettings">Quick Books Online settings</param>
    /// <param name="orderId">Order identifier</param>
    /// <param name="productTaxCodeId">Product tax code</param>
    /// <param name="customer">Customer</param>
    /// <param name="lineList">Lines to add to</param>
    /// <returns>Product error message</returns>
    public async Task<string> PreparePropertiesForQuickBooksProductItem(
        ServiceContext serviceContext,
        MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickProduct quickProduct,
        Store store,
        QuickBooksOnlineSettings quickBooksOnlineSettings,
        int orderId,
        string productTaxCodeId,
        Customer customer,
        System.Collections.Generic.List<Line> lineList
    )
    {
        // Every line built below depends on this call's result: its Id becomes the item reference,
        // and its IsBundle and ItemGroupDetails choose between a group line and a single line.
        QuickBooksProductResponce quickBooksProduct = await CreateOrUpdateInQboAsync(
            serviceContext,
            quickProduct,
            quickBooksOnlineSettings,
            store,
            orderId
        );

        string itemId;

        // Lines are built only when an Id came back and no error message is set; otherwise the
        // error text is returned and no line is added.
        if (
            !string.IsNullOrWhiteSpace(quickBooksProduct.Id)
            && string.IsNullOrWhiteSpace(quickBooksProduct.ErrorMessage)
        )
        {
            itemId = quickBooksProduct.Id;

            if (this._showDebugInfo)
            {
                await LogMessageAsync(
                    $"Insert product request, Id : {itemId} product id : {quickProduct.Id} taxexempted : {quickProduct.IsTaxExempt} isbundle : {quickBooksProduct.IsBundle}"
                );
            }

            // An empty tax code means no TaxCodeRef is attached, so QuickBooks applies its own
            // default for the item.
            var taxCodeId = "";

            // For a US company with tax overwrite enabled, the code is fixed to the taxable or
            // non-taxable constant. Example: an exempt product gets the non-taxable constant.
            if (
                quickBooksOnlineSettings.OverwriteTaxes
                && quickBooksOnlineSettings.CompanyType == CompanyType.USA
            )
            {
                if (quickProduct.IsTaxExempt)
                {
                    taxCodeId = MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksOnline.TaxCodeNonTaxable;
                }
                else
                {
                    taxCodeId = MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksOnline.TaxCodeTaxable;
                }
            }
            else
            {
                // Otherwise, an exempt product uses the configured exempt id and a taxable product
                // uses the passed product code. Either is dropped, leaving the code empty, when it
                // equals the non-taxable constant ignoring case.
                if (quickProduct.IsTaxExempt)
                {
                    if (
                        !string.Equals(
                            this._indiaTaxExemptId,
                            MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksOnline.TaxCodeNonTaxable,
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                    {
                        taxCodeId = this._indiaTaxExemptId;
                    }
                }
                else
                {
                    if (
                        !string.Equals(
                            productTaxCodeId,
                            MelveVo.Plugin.Misc.QuickBooksOnline.Domain.QuickBooksOnline.TaxCodeNonTaxable,
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                    {
                        taxCodeId = productTaxCodeId;
                    }
                }
            }

            // A bundle without component details cannot be split into child lines, so an error
            // naming the item id and SKU is returned instead.
            if (
                quickBooksProduct.IsBundle
                && !quickBooksProduct.ItemGroupDetails.Any()
            )
            {
                return $"Missing ItemGroupDetails for bundle : {itemId}, sku : {quickProduct.Sku}";
            }

            if (
                quickBooksProduct.IsBundle
                && quickBooksProduct.ItemGroupDetails.Any()
            )
            {
                var groupLineDetail = new GroupLineDetail();
                groupLineDetail.GroupItemRef = new ReferenceType() { Value = itemId };
                groupLineDetail.QuantitySpecified = true;
                groupLineDetail.Quantity = quickProduct.Quantity;

                var groupLines = new System.Collections.Generic.List<Line>();
                var debugLog = new StringBuilder();
                // The bundle amount is reduced by each priced component; whatever is left over is
                // folded into one component below, so the child lines add up to the bundle amount.
                var remainingAmount = quickProduct.Amount;
                var nopProductPriceDictionary = new Dictionary<string, decimal>();

                debugLog.AppendLine($"Total Bundle Amount: {remainingAmount}");

                foreach (var itemGroupDetail in quickBooksProduct.ItemGroupDetails)
                {
                    // Components are keyed by their item reference. A repeated reference is priced
                    // once, and later occurrences reuse that price in the second loop.
                    if (
                        !string.IsNullOrEmpty(itemGroupDetail.Value)
                        && !nopProductPriceDictionary.ContainsKey(itemGroupDetail.Value)
                    )
                    {
                        var productPriceInNOP = decimal.Zero;

                        var nopProduct = await this._productService.GetProductBySkuAsync(
                            itemGroupDetail.Sku
                        );

                        // A component whose SKU matches no store product is recorded at zero and
                        // does not reduce the remaining amount.
                        if (nopProduct is null)
                        {
                            nopProductPriceDictionary.Add(itemGroupDetail.Value, decimal.Zero);
                            continue;
                        }

                        // Only simple products with a fixed price are priced; any other product
                        // type, customer-entered price or call-for-price component is recorded at
                        // zero.
                        if (
                            nopProduct.ProductType != ProductType.SimpleProduct
                            || nopProduct.CustomerEntersPrice
                            || nopProduct.CallForPrice
                        )
                        {
                            nopProductPriceDictionary.Add(itemGroupDetail.Value, decimal.Zero);
                            continue;
                        }

                        // The component quantity is cast to int, so a fractional quantity is
                        // truncated. Example: 2 bundles × 1.5 per bundle gives 2 × 1 = 2.
                        var qty = quickProduct.Quantity * (int)itemGroupDetail.Qty;

                        // Gets the final price for that quantity, with discounts included and no
                        // extra charge, then converts it through the tax service to get the unit
                        // price.
                        var (_, totalfinalPrice, _, _) =
                            await this._priceCalculationService.GetFinalPriceAsync(
                                nopProduct,
                                customer,
                                store,
                                decimal.Zero,
                                true,
                                qty
                            );

                        var (unitPrice, _) = await this._taxService.GetProductPriceAsync(
                            nopProduct,
                            totalfinalPrice
                        );

                        // Math.Round without a mode uses banker's rounding, so a midpoint like
                        // 2.125 becomes 2.12.
                        productPriceInNOP = Math.Round((qty * unitPrice), 2);

                        nopProductPriceDictionary.Add(itemGroupDetail.Value, productPriceInNOP);
                        remainingAmount -= productPriceInNOP;
                    }
                }

                debugLog.AppendLine("Remaining Amount is Adjusted");

                foreach (var item in nopProductPriceDictionary)
                {
                    debugLog.AppendLine($"Item : {item.Key} Amount : {item.Value}");
                }

                // Example: a bundle amount of 100 with components priced 60 and 30 leaves 10. That
                // 10 is added to the 60 component, making it 70, and the totals then match.
                if (remainingAmount != decimal.Zero)
                {
                    debugLog.AppendLine($"Remaining Amount : {remainingAmount}");
                    var highAmoutItem = nopProductPriceDictionary
                        .OrderByDescending(kvp => kvp.Value)
                        .FirstOrDefault();

                    // The highest-priced component absorbs the whole difference, positive or
                    // negative. If prices are tied, the first one in dictionary order is chosen.
                    nopProductPriceDictionary[highAmoutItem.Key] += remainingAmount;
                    remainingAmount = 0;

                    debugLog.AppendLine($"Remaining amount added to {highAmoutItem.Key}");

                    debugLog.AppendLine("Adjusted Product Prices are below,");
                    foreach (var item in nopProductPriceDictionary)
                    {
                        debugLog.AppendLine($"Item : {item.Key} Amount : {item.Value}");
                    }
                }

                if (this._showDebugInfo)
                {
                    await this.LogMessageAsync(debugLog.ToString());
                }

                foreach (var itemGroupDetail in quickBooksProduct.ItemGroupDetails)
                {
                    var salesItemLineDetail = new SalesItemLineDetail();
                    salesItemLineDetail.ItemRef = new ReferenceType()
                    {
                        Value = itemGroupDetail.Value
                    };
                    salesItemLineDetail.QtySpecified = true;
                    // The child quantity is the per-bundle quantity times the bundles ordered;
                    // this is the same product used as the divisor for the unit price below.
                    salesItemLineDetail.Qty = itemGroupDetail.Qty * quickProduct.Quantity;
                    if (!string.IsNullOrWhiteSpace(taxCodeId))
                    {
                        salesItemLineDetail.TaxCodeRef = new ReferenceType()
                        {
                            Value = taxCodeId
                        };
                    }

                    var nopProductPrice = nopProductPriceDictionary[itemGroupDetail.Value];

                    // A unit price is set only for a positive amount and a non-zero quantity.
                    // Example: 70 over a quantity of 2 gives a unit price of 35. Zero-priced
                    // children carry only their amount.
                    if (
                        nopProductPrice > decimal.Zero
                        && (itemGroupDetail.Qty * quickProduct.Quantity) != decimal.Zero
                    )
                    {
                        salesItemLineDetail.AnyIntuitObject = nopProductPrice / (itemGroupDetail.Qty * quickProduct.Quantity);
                        salesItemLineDetail.ItemElementName = ItemChoiceType.UnitPrice;
                    }

                    var nopLine = new Line()
                    {
                        Amount = nopProductPrice,
                        AmountSpecified = true,
                        AnyIntuitObject = salesItemLineDetail,
                        DetailType = LineDetailTypeEnum.SalesItemLineDetail,
                        DetailTypeSpecified = true
                    };

                    groupLines.Add(nopLine);
                }

                groupLineDetail.Line = [.. groupLines];

                // The parent group line carries the full bundle amount and the product name,
                // followed by any attribute text after a comma.
                var line = new Line()
                {
                    Amount = quickProduct.Amount,
                    AmountSpecified = true,
                    AnyIntuitObject = groupLineDetail,
                    DetailType = LineDetailTypeEnum.GroupLineDetail,
                    DetailTypeSpecified = true,
                    Description = quickProduct.Name
                };

                if (!string.IsNullOrWhiteSpace(quickProduct.AttributeDescription))
                {
                    line.Description = $"{line.Description}, {quickProduct.AttributeDescription}";
                }
                lineList.Add(line);
            }
            else
            {
                // A non-bundle product is sent as one line that references the item directly, with
                // the order quantity and amount.
                var salesItemLineDetail = new SalesItemLineDetail();
                salesItemLineDetail.ItemRef = new ReferenceType() { Value = itemId };
                salesItemLineDetail.QtySpecified = true;
                salesItemLineDetail.Qty = quickProduct.Quantity;

                // The unit price is sent only when positive; otherwise the line carries only its
                // total amount.
                if (quickProduct.UnitPrice > decimal.Zero)
                {
                    salesItemLineDetail.AnyIntuitObject = quickProduct.UnitPrice;
                    salesItemLineDetail.ItemElementName = ItemChoiceType.UnitPrice;
                }

                if (!string.IsNullOrWhiteSpace(taxCodeId))
                {
                    salesItemLineDetail.TaxCodeRef = new ReferenceType() { Value = taxCodeId };
                }

                var line = new Line();
                line.Amount = quickProduct.Amount;
                line.AmountSpecified = true;
                line.AnyIntuitObject = salesItemLineDetail;
                line.DetailType = LineDetailTypeEnum.SalesItemLineDetail;
                line.DetailTypeSpecified = true;
                line.Description = quickProduct.Name;
                if (!string.IsNullOrWhiteSpace(quickProduct.AttributeDescription))
                {
                    line.Description = $"{line.Description}, {quickProduct.AttributeDescription}";
                }
                lineList.Add(line);
            }

            return "";
        }
        else
        {
            if (this._showDebugInfo)
            {
                await LogMessageAsync($"Product id : {quickProduct.Id} error : {quickBooksProduct.ErrorMessage}");
            }
            // A missing Id with no error message returns null here, not an empty string.
            return quickBooksProduct.ErrorMessage!;
        }
    }

    /// <summary>
    /// Adds a discount line
    /// </summary>
    /// <param name="lineList">Lines to add to</param>
    /// <param name="discount">Discount</param>
    private async Task InsertDiscountInLine(System.Collections.Generic.List<Line> lineList, decimal discount)
    {
        // A zero discount adds no line. Any other value, including a negative one, is sent
        // unchanged as a fixed-amount discount, not a percentage.
        if (discount != decimal.Zero)
        {
            if (this._showDebugInfo)
            {
                await this.LogMessageAsync($"Inserting {discount} in Line");
            }

            var line = new Line()
            {
                Amount = discount,
                AmountSpecified = true,
                AnyIntuitObject = new DiscountLineDetail() 
                { 
                    PercentBased = false, 
                    PercentBasedSpecified = true 
                },
                DetailType = LineDetailTypeEnum.DiscountLineDetail,
                DetailTypeSpecified = true
            };

            lineList.Add(line);
        }
    }

    #endregion
}
