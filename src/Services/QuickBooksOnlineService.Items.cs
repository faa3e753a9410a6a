/*
 * Resolves the QuickBooks Online item to use for an order line by looking it up by SKU, and
 * creates one when none fits. A bundle (Group) item is preferred when bundled products are
 * supported, then an Inventory or Service item; other item types with that SKU are ignored. New
 * items are Inventory items with fixed opening stock, or Service items when the line has no
 * catalog product. They get income, cost of goods sold and asset accounts from GetAccountIdAsync.
 * The outcome is returned in a response object rather than thrown, including component details for
 * bundles and any error text.
 */
using Nop.Services.Directory;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.DataService;
using Intuit.Ipp.Exception;
using Intuit.Ipp.OAuth2PlatformClient;
using Intuit.Ipp.Security;
using System.Net.Http.Headers;
using System.Web;
using Nop.Services.Messages;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core.Domain.Payments;
using Intuit.Ipp.QueryFilter;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Stores;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    /// <summary>
    /// The QuickBooks Online service
    /// </summary>
    public partial class QuickBooksOnlineService : IQuickBooksOnlineService
    {
        /// <summary>
        /// Add an item to QuickBooks Online
        /// </summary>
        /// <param name="serviceContext">QuickBooks Online service context</param>
        /// <param name="store">Store</param>
        /// <param name="quickBooksOnlineSettings">QuickBooks Online settings</param>
        /// <param name="orderId">Order identifier</param>
        /// <param name="quickProduct">QuickBooks item to add</param>
        /// <returns>The task of the product response</returns>
        private async Task<QuickBooksProductResponce> AddItemAsync(ServiceContext serviceContext, Store store, QuickBooksOnlineSettings quickBooksOnlineSettings, int orderId, QuickProduct quickProduct)
        {
            const string logPrefix = "QuickBooksOnline. AddItem:";
            QuickBooksProductResponce responce = new();

            try
            {
                var queryService = new QueryService<Item>(serviceContext);
                // The SKU is escaped because it sits inside a quoted literal; every item sharing
                // the SKU comes back, and the checks below choose among them.
                var productQuery = $"SELECT * FROM Item WHERE Sku = '{EscapeQueryValue(quickProduct.Sku)}'";
                var items = queryService.ExecuteIdsQuery(productQuery);

                if (_showDebugInfo)
                {
                    await LogMessageAsync($"{logPrefix} Executed query: {productQuery}, results: {ObjectToJson(items)}");
                }

                Item item = null;

                // A Group item is chosen only with bundle support enabled; if there is none, the
                // search falls through to Inventory and Service items.
                if (quickBooksOnlineSettings.SupportBundledProducts)
                {
                    item = items.FirstOrDefault(i => i.Type == ItemTypeEnum.Group);
                }

                if (item == null)
                {
                    // When several items match, the first one returned wins.
                    item = items.FirstOrDefault(i => i.Type == ItemTypeEnum.Inventory || i.Type == ItemTypeEnum.Service);
                }
                if (_showDebugInfo)
                {
                    await LogMessageAsync($"{logPrefix} Executed query: {productQuery}, item: {ObjectToJson(item)}");
                }

                if (item == null)
                {
                    // The description falls back to "Product ID {id}" both when there is no
                    // product and when its short description is blank.
                    var description = "";
                    if (quickProduct.Product == null)
                    {
                        description = $"Product ID {quickProduct.Id}";
                    }
                    else if (!string.IsNullOrWhiteSpace(quickProduct.Product.ShortDescription))
                    {
                        description = quickProduct.Product.ShortDescription;
                    }
                    else
                    {
                        description = $"Product ID {quickProduct.Id}";
                    }

                    // Every colon in the name is replaced by a hyphen, and a null name becomes
                    // empty. The item is non-taxable, priced at the product price, and starts with
                    // 10 on hand from a fixed start date. Each of the three account IDs comes from
                    // its own GetAccountIdAsync call.
                    var newItem = new Item
                    {
                        Name = (quickProduct.Name ?? "").Replace(":", "-"),
                        Description = description,
                        Sku = quickProduct.Sku,
                        Type = ItemTypeEnum.Inventory,
                        TypeSpecified = true,
                        Active = true,
                        ActiveSpecified = true,
                        Taxable = false,
                        TaxableSpecified = true,
                        UnitPrice = quickProduct.Price,
                        UnitPriceSpecified = true,
                        TrackQtyOnHandSpecified = true,
                        QtyOnHand = 10,
                        InvStartDate = new DateTime(2018, 1, 1),
                        TrackQtyOnHand = true,
                        QtyOnHandSpecified = true,
                        InvStartDateSpecified = true,
                        IncomeAccountRef = new ReferenceType() { Value = await GetAccountIdAsync(AccountTypeEnum.Income, serviceContext, quickBooksOnlineSettings, store) },
                        ExpenseAccountRef = new ReferenceType() { Value = await GetAccountIdAsync(AccountTypeEnum.CostofGoodsSold, serviceContext, quickBooksOnlineSettings, store) },
                        AssetAccountRef = new ReferenceType() { Value = await GetAccountIdAsync(AccountTypeEnum.OtherCurrentAsset, serviceContext, quickBooksOnlineSettings, store) }
                    };

                    // Without a catalog product the item becomes a Service with quantity tracking
                    // turned off, and no stock quantity or start date is sent.
                    if (quickProduct.Product == null)
                    {
                        newItem.Type = ItemTypeEnum.Service;
                        newItem.TrackQtyOnHandSpecified = true;
                        newItem.TrackQtyOnHand = false;
                        newItem.QtyOnHandSpecified = false;
                        newItem.InvStartDateSpecified = false;
                    }

                    if (_showDebugInfo)
                    {
                        await LogMessageAsync($"{logPrefix} Add item:: {ObjectToJson(newItem)}");
                    }

                    var dataService = new DataService(serviceContext);
                    // The Add result replaces item, so the response below reports the newly
                    // created ID.
                    item = dataService.Add(newItem);
                    if (_showDebugInfo)
                    {
                        await LogMessageAsync($"{logPrefix} Added item: {ObjectToJson(item)}");
                    }

                    // The log entry keeps the request and response JSON and the product SKU
                    // together with the order ID.
                    await _logService.LogAsync(
                         quickBooksOnlineSettings,
                        store.Id,
                         QuickBooksLogType.SyncOrder,
                         QuickBooksLogLevel.Information,
                        $"Added new item {item?.Name}, SKU: {item?.Id}, For product SKU {quickProduct.Sku}",
                        comment: BuildLog(ObjectToJson(newItem, true), ObjectToJson(item, true), null),
                        orderId: orderId,
                        sku: quickProduct.Sku
                    );
                }

                if (_showDebugInfo)
                {
                    await LogMessageAsync($"{logPrefix} Existing item found for SKU = '{quickProduct.Id}', item = {item?.Id}");
                }

                // Item can be null here only if the create call returned null; then no Id is set.
                if (item != null)
                {
                    responce.Id = item.Id;
                    // For a bundle, each component that has an item reference is copied with its
                    // ID, quantity, type and reference name (stored as Sku); components without a
                    // reference are skipped.
                    if (item.Type == ItemTypeEnum.Group)
                    {
                        responce.IsBundle = true;
                        if (item.ItemGroupDetail != null)
                        {
                            foreach (var ig in item.ItemGroupDetail)
                            {
                                if (ig?.ItemRef != null)
                                    responce.ItemGroupDetails.Add(new QuickBooksProductResponce.ItemGroupDetail
                                    {
                                        Value = ig.ItemRef.Value,
                                        Qty = ig.Qty,
                                        Sku = ig.ItemRef.name,
                                        Type = ig.ItemRef.type
                                    });
                            }
                        }
                    }
                }
            }
            catch (IdsException idsException)
            {
                if (_showDebugInfo)
                {
                    await LogMessageAsync($"{logPrefix} IdsException: {FormatIdsException(idsException)}");
                }

                responce.ErrorMessage = idsException.Message;
                // A duplicate-name rejection gets the product's name and SKU appended, because the
                // SKU lookup above found no matching item even though the name already exists.
                if (idsException.Message.Contains("The name provided already exists", StringComparison.InvariantCultureIgnoreCase))
                {
                    responce.ErrorMessage += $" The item {quickProduct.Name}, SKU: {quickProduct.Sku} already exists in QuickBooks Online.";
                }
            }
            catch (Exception exception)
            {
                if (_showDebugInfo)
                {
                    await LogMessageAsync($"{logPrefix} Exception: {exception.Message}");
                }
                
                // Any other failure keeps only the exception message; nothing is rethrown, so
                // callers must check ErrorMessage.
                responce.ErrorMessage = exception.Message;
            }

            return responce;
        }
    }
}
