/*
 * Pulls every inventory-type item from QuickBooks Online for one store and copies its unit price,
 * plus the configured markup, and its quantity on hand onto the matching nopCommerce product or,
 * when no product matches, onto a product attribute combination. Items are matched by SKU or by
 * manufacturer part number, as the store's ProductKey setting chooses. Each item gets a pending
 * header in a ChangeReport, and AppendChange writes that header to the change report only once the
 * item actually changes. A summary goes to the plugin log at the end, and the method returns false
 * on an expired licence, a missing token or any exception.
 */
using System.Text;
using AutoMapper;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Extensions;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using Intuit.Ipp.OAuth2PlatformClient;
using Intuit.Ipp.QueryFilter;
using Intuit.Ipp.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tasks;
using Nop.Web.Framework.Menu;
using Environment = System.Environment;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    /// <summary>
    /// Represents plugin service
    /// </summary>
    public partial class QuickBooksOnlineService : IQuickBooksOnlineService
    {
        #region UploadStockPrice

        /// <summary>
        /// Upload stock price
        /// </summary>
        /// <param name="store">Store</param>
        public async Task<bool> UploadStockPriceAsync(Store store)
        {
            var settings = await _stateService.LoadSettingsAsync(store.Id);

            // The licence is checked before the store's own settings, so an expired licence
            // returns false even for a store that is disabled.
            if (await _testdData.GetLicenseStatusAsync() is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                await _logger.WarningAsync(await _testdData.GetMessageAboutLicenceAsync());
                return false;
            }

            // A disabled or unconfigured store is treated as nothing to do, so it reports true
            // rather than a failure.
            if (!IsEnabledAndConfigured(settings))
                return true;

            // Without an access token nothing can be queried, so the run stops here and reports
            // false.
            var qboToken = await GetAndSaveAccessTokenAsync(settings, store);
            if (string.IsNullOrWhiteSpace(qboToken.AccessToken))
                return false;

            if (_showDebugInfo)
                await LogMessageAsync($"QBO, UploadStockPrice, store={store.Id}, token exists");

            var serviceContext = GetServiceContext(settings, qboToken.AccessToken);
            // ChangeReport is a struct, so it is always passed to AppendChange by ref; passed by
            // value, the cleared header and the ChangedItems count would be lost on a copy.
            ChangeReport context = new()
            {
                Debug = new StringBuilder()
            };
            bool success = true;

            context.Changes = new StringBuilder();
            context.ChangeHeader = null;
            context.ChangedItems = 0;
            var itemCount = 0;

            String exceptionMessage = null;
            String exceptionDebug = null;

            try
            {
                // Only items of type inventory are fetched; non-stock and service items never
                // reach the loop.
                var items = QueryAll<Item>(serviceContext, "select * from item where type ='inventory'");
                itemCount = items.Count;

                foreach (var item in items)
                {
                    Product product = null;
                    // The item's key field has to be non-blank before any lookup, so items without
                    // a SKU or MPN are skipped entirely.
                    if (settings.ProductKey == ProductKey.ManufacturerPartNumber)
                    {
                        if (string.IsNullOrWhiteSpace(item.ManPartNum))
                            continue;

                        product = await _productService.GetProductByManufacturerPartNumberAsync(item.ManPartNum);
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(item.Sku))
                            continue;

                        product = await _productService.GetProductBySkuAsync(item.Sku);
                    }

                    // When no product matches the key, the else branch looks for an attribute
                    // combination with the same SKU or MPN instead.
                    if (product != null)
                    {
                        // The header is only pending at this point. Example: if both the price and
                        // the quantity change, the header is written to Changes once and
                        // ChangedItems rises by 1. If nothing changes, the item shows up only in
                        // Debug.
                        context.ChangeHeader = $"P; SKU - {product.Sku}, MPN - {product.ManufacturerPartNumber}";
                        context.Debug.AppendLine(context.ChangeHeader);

                        var productUpdated = false;

                        if (settings.UploadPrice && item.UnitPriceSpecified)
                        {
                            // The price written to the store is the QuickBooks unit price after
                            // AddPercent applies the PriceMarkup setting; the original unit price
                            // is shown in brackets in the change line.
                            var price = AddPercent(item.UnitPrice, settings.PriceMarkup);
                            if (product.Price != price)
                            {
                                AppendChange($"price - {product.Price} > {price} ({item.UnitPrice})", ref context);
                                product.Price = price;
                                productUpdated = true;
                            }
                        }

                        // Quantities are copied only onto products whose ManageInventoryMethod is
                        // ManageStock; products tracked by attributes or not tracked keep their
                        // own values.
                        if (settings.UploadStockQuantity && item.QtyOnHandSpecified &&
                            product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
                        {
                            // The cast drops any fractional part of the quantity, so 4.7 on hand
                            // becomes 4.
                            var stockQuantity = (int)item.QtyOnHand;

                            if (product.UseMultipleWarehouses)
                            {
                                var productWarehouseInventories = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);

                                // The warehouse row is the one for the product's own WarehouseId
                                // if it exists; otherwise it is the row with the lowest
                                // WarehouseId.
                                var inventory = productWarehouseInventories.FirstOrDefault(w => w.WarehouseId == product.WarehouseId)
                                                ?? productWarehouseInventories.OrderBy(w => w.WarehouseId).FirstOrDefault();

                                if (inventory == null)
                                {
                                    var warehouseId = product.WarehouseId;
                                    // A product with no WarehouseId falls back to the first
                                    // warehouse that GetAllWarehousesAsync returns.
                                    if (warehouseId == 0)
                                    {
                                        var warehouse = (await _warehouseService.GetAllWarehousesAsync()).FirstOrDefault();
                                        warehouseId = warehouse?.Id ?? 0;
                                    }

                                    // When no warehouse can be found, the gap is only reported and
                                    // no inventory row is created.
                                    if (warehouseId == 0)
                                    {
                                        AppendChange($"no warehouses found for product Id = {product.Id}", ref context);
                                    }
                                    else
                                    {
                                        AppendChange($"no inventory for warehouse Id = {warehouseId}, quantity = {stockQuantity}", ref context);
                                        // A new warehouse inventory row is inserted with the
                                        // QuickBooks quantity. This is saved through its own call,
                                        // so productUpdated stays false here.
                                        await _productService.InsertProductWarehouseInventoryAsync(new ProductWarehouseInventory()
                                        {
                                            ProductId = product.Id,
                                            WarehouseId = warehouseId,
                                            StockQuantity = stockQuantity
                                        });
                                    }
                                }
                                else if (inventory.StockQuantity != stockQuantity)
                                {
                                    AppendChange($"inventory for warehouse Id = {inventory.WarehouseId} - quantity {inventory.StockQuantity} > {stockQuantity}", ref context);
                                    inventory.StockQuantity = stockQuantity;
                                    // Warehouse rows are saved directly, and the product itself is
                                    // saved only if its price changed.
                                    await _productService.UpdateProductWarehouseInventoryAsync(inventory);
                                }
                            }
                            else
                            {
                                if (product.StockQuantity != stockQuantity)
                                {
                                    AppendChange($"quantity - {product.StockQuantity} > {stockQuantity}", ref context);
                                    product.StockQuantity = stockQuantity;
                                    productUpdated = true;
                                }
                            }
                        }

                        // Price and single-warehouse quantity changes are collected and saved with
                        // one update per product.
                        if (productUpdated)
                            await _productService.UpdateProductAsync(product);
                    }
                    else
                    {
                        ProductAttributeCombination productAttributeCombination = null;

                        if (settings.ProductKey == ProductKey.ManufacturerPartNumber)
                        {
                            if (string.IsNullOrWhiteSpace(item.ManPartNum))
                                continue;

                            productAttributeCombination = await _productAttributeService.GetProductAttributeCombinationByManufacturerPartNumberAsync(item.ManPartNum);
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(item.Sku))
                                continue;

                            productAttributeCombination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(item.Sku);
                        }

                        if (productAttributeCombination == null) continue;

                        // The PAC prefix tells combination entries apart from product entries (P)
                        // in the reports.
                        context.ChangeHeader = $"PAC; SKU - {productAttributeCombination.Sku}, MPN - {productAttributeCombination.ManufacturerPartNumber}";
                        context.Debug.AppendLine(context.ChangeHeader);
                        var productAttributeCombinationUpdated = false;

                        if (settings.UploadPrice && item.UnitPriceSpecified)
                        {
                            var price = AddPercent(item.UnitPrice, settings.PriceMarkup);
                            if (productAttributeCombination.OverriddenPrice != price)
                            {
                                AppendChange($"price - {productAttributeCombination.OverriddenPrice} > {price} ({item.UnitPrice})", ref context);
                                productAttributeCombination.OverriddenPrice = price;
                                productAttributeCombinationUpdated = true;
                            }
                        }
                        // Unlike products, combinations get the quantity without any check of the
                        // parent's ManageInventoryMethod.
                        if (settings.UploadStockQuantity && item.QtyOnHandSpecified)
                        {
                            var stockQuantity = (int)item.QtyOnHand;
                            if (productAttributeCombination.StockQuantity != stockQuantity)
                            {
                                AppendChange($"inventory quantity - {productAttributeCombination.StockQuantity} > {item.QtyOnHand}", ref context);
                                productAttributeCombination.StockQuantity = stockQuantity;
                                productAttributeCombinationUpdated = true;
                            }
                        }

                        // Combination changes are saved once, after both price and quantity have
                        // been compared.
                        if (productAttributeCombinationUpdated)
                            await _productAttributeService.UpdateProductAttributeCombinationAsync(productAttributeCombination);
                    }
                }
            }
            catch (Exception exception)
            {
                // One exception ends the whole loop. Items already saved before it keep their
                // changes, and the rest are not processed.
                context.Debug.AppendLine($"Upload stock to price ended with error - {exception.Message}");
                success = false;
                exceptionMessage = exception.Message;
                // IdsException gets its own formatting through FormatIdsException; every other
                // exception is logged with its full ToString text.
                exceptionDebug = exception is IdsException idsException ? FormatIdsException(idsException) : exception.ToString();
            }

            if (_showDebugInfo)
                await LogMessageAsync(context.Debug.ToString());

            // On success the summary gives the number of items fetched and the number of items
            // that changed, and the details are null when nothing changed.
            if (success)
                await _logService.LogAsync(settings, store.Id, QuickBooksLogType.StockPrice, QuickBooksLogLevel.Information, $"{itemCount} items, {context.ChangedItems} records were updated", context.Changes.Length > 0 ? context.Changes.ToString() : null);
            else
                await _logService.LogAsync(settings, store.Id, QuickBooksLogType.StockPrice, QuickBooksLogLevel.Error, $"An error occurred: {exceptionMessage}", BuildLog(null, null, exceptionDebug + (context.Changes.Length > 0 ? $"{Environment.NewLine}Attempted changes:{Environment.NewLine}" + context.Changes?.ToString() : "")));

            return success;
        }

        #endregion
    }
}
