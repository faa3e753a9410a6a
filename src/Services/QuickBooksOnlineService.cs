using System.Text;
using AutoMapper;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;
using Intuit.Ipp.Security;
using Intuit.Ipp.OAuth2PlatformClient;
using Intuit.Ipp.QueryFilter;
using Intuit.Ipp.Exception;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Attributes;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Orders;
using Nop.Services.Logging;
using Nop.Services.Shipping;
using Nop.Services.Configuration;
using MelveVo.Plugin.Misc.QuickBooksOnline.Extensions;
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.QuickBooksOnline.Logger;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    /// <summary>
    /// QuickBooks Online API client
    /// </summary>
    public partial class QuickBooksOnlineService : IQuickBooksOnlineService
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IWarehouseService _warehouseService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
        private readonly IAddressService _addressService;
        private readonly ICountryService _countryService; 
        private readonly IStateProvinceService _stateProvinceService;
        private readonly ICustomerService _customerService;
        private readonly IStoreService _storeService;
        private readonly ITaxService _taxService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IGiftCardService _giftCardService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IAdvancedTaxMappingService _advancedTaxMappingService;
        private readonly IQuickBooksOrderSyncService _orderSyncService;
        private readonly IQuickBooksLogService _logService;
        private readonly IQuickBooksOnlineStateService _stateService;
        private readonly ILogger _logger;
        private IList<TaxRate> _taxIdsCache;
        private IList<TaxRate> _taxRatesCache;
        private readonly TestDataPlugin _testdData;
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;
        private string _indiaDefaultTaxId = "";
        private string _indiaShippingTaxId = "";
        private string _indiaTaxExemptId = "";
        private IList<TaxCode> _indiaTaxCodesCache = new List<TaxCode>();
        private IList<TaxRate> _indiaTaxRatesCache = new List<TaxRate>();
        private string _indiaTaxCacheKey = "";

        #endregion

        #region Ctor

        public QuickBooksOnlineService(ISettingService settingService,
            IOrderService orderService,
            IProductService productService,
            IWarehouseService warehouseService,
            IGenericAttributeService genericAttributeService,
            IProductAttributeService productAttributeService,
            IProductAttributeParser productAttributeParser,
            IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
            IAddressService addressService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            ICustomerService customerService,
            IStoreService storeService,
            ITaxService taxService,
            IPriceCalculationService priceCalculationService,
            IGiftCardService giftCardService,
            IStaticCacheManager staticCacheManager,
            IAdvancedTaxMappingService advancedTaxMappingService,
            IQuickBooksOrderSyncService orderSyncService,
            IQuickBooksLogService logService,
            IQuickBooksOnlineStateService stateService,
            ILogger logger,
            TestDataPlugin testdData,
            ZENDATRALogger? zendatraLogger,
            QuickBooksOnlineSettings quickBooksOnlineSettings)
        {
            _settingService = settingService;
            _orderService = orderService;
            _productService = productService;
            _warehouseService = warehouseService;
            _genericAttributeService = genericAttributeService;
            _productAttributeService = productAttributeService;
            _productAttributeParser = productAttributeParser;
            _checkoutAttributeParser = checkoutAttributeParser;
            _addressService = addressService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _customerService = customerService;
            _storeService = storeService;
            _taxService = taxService;
            _priceCalculationService = priceCalculationService;
            _giftCardService = giftCardService;
            _staticCacheManager = staticCacheManager;
            _advancedTaxMappingService = advancedTaxMappingService;
            _orderSyncService = orderSyncService;
            _logService = logService;
            _stateService = stateService;
            _logger = logger;
            _taxIdsCache = new List<TaxRate>();
            _taxRatesCache = new List<TaxRate>();
            _testdData = testdData;
            _showDebugInfo = quickBooksOnlineSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        private string MaskRealmId(string realmId)
        {
            return realmId.Replace(QuickBooksOnlineDefaults.SandboxUrl, string.Empty).Replace(QuickBooksOnlineDefaults.ProductionUrl, string.Empty);
        }

        /// <summary>
        /// Serialize object to JSON
        /// </summary>
        /// <param name="obj">Object</param>
        /// <param name="isIndentedText">Indicates whether JSON should be compact or indented text</param>
        /// <returns>JSON</returns>
        private string ObjectToJson(object obj, bool isIndentedText = false)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, new Newtonsoft.Json.JsonSerializerSettings
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                Formatting = isIndentedText
                    ? Newtonsoft.Json.Formatting.Indented
                    : Newtonsoft.Json.Formatting.None
            });
        }

        /// <summary>
        /// Builds a readable string of an IdsException's top-level fields and its inner exceptions, intended for log display.
        /// </summary>
        /// <param name="exception">
        /// The <see cref="Intuit.Ipp.Exception.IdsException"/> to format.
        /// </param>
        /// <returns>
        /// A string containing the exception's HResult and message on the first line,
        /// followed by one line per inner exception with its Detail content.
        /// Returns null if the provided exception is null.
        /// </returns>
        private static string FormatIdsException(Intuit.Ipp.Exception.IdsException exception)
        {
            if (exception == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"HResult: {exception.HResult} | Message: {exception.Message}");

            if (exception.InnerExceptions != null)
            {
                foreach (Intuit.Ipp.Exception.IdsError inner in exception.InnerExceptions)
                {
                    sb.AppendLine($"HResult: {inner.HResult} | Detail: {inner.Detail}");
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Concatenates the labelled non-null/non-empty parts of a log string.
        /// </summary>
        private static string BuildLog(string requestJson, string responseJson, string details = null)
        {
            var sb = new StringBuilder();
            void Add(string label, string part)
            {
                if (!string.IsNullOrWhiteSpace(part))
                    sb.Append(label + part + ". ");
            }   

            Add("Part 1: ", requestJson);
            Add("Part 2: ", responseJson);
            Add("Part 3: ", details);

            if (sb.Length > 0)
            {
                return sb.ToString().TrimEnd();
            }

            return null;
        }

        /// <summary>
        /// Per-store <see cref="SemaphoreSlim"/> so uploads for the same store are processed one at a time,
        /// while uploads for other stores can still run.
        /// </summary>
        /// <param name="storeId">Nop store id</param>
        /// <returns>Semaphore shared by all uploads for that store</returns>
        protected static SemaphoreSlim GetUploadLock(int storeId)
        {
            return _uploadLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Maps a <see cref="QuickBooksDesctination"/> to its QuickBooks entity name. Defaults to
        /// "purchase" for any value that isn't explicitly Invoice or SalesReceipt.
        /// </summary>
        private static string GetQuickBooksEntityType(QuickBooksDesctination? documentType)
        {
            return documentType switch
            {
                QuickBooksDesctination.SalesReceipt => "salesReceipt",
                QuickBooksDesctination.Invoice => "invoice",
                _ => "purchase",
            };
        }

        /// <summary>
        /// Decides what order reference QuickBooks gets: the order's custom number when set,
        /// otherwise "#" followed by the order id (or the sync record's order id when there is no order).
        /// </summary>
        private static string GetQboDocNumber(Order order, QuickBooksOrderSync syncRecord)
        {
            if (order != null)
            {
                if (!string.IsNullOrWhiteSpace(order.CustomOrderNumber))
                    return order.CustomOrderNumber;

                return $"#{order.Id}";
            }

            return $"#{syncRecord?.OrderId}";
        }

        /// <summary>
        /// Creates a failure upload result with the specified reason.
        /// </summary>
        private static QuickBooksUploadResult Failure(string reason)
        {
            return new QuickBooksUploadResult { ErrorMessage = reason };
        }

        /// <summary>
        /// Adds the tax rates referenced by the sales tax rate list of the specified tax code
        /// to the target list, skipping rates that are already present.
        /// </summary>
        /// <param name="subTypeTaxCode"></param>
        /// <param name="allRates"></param>
        /// <param name="targetList"></param>
        private void AddSubTypeTaxRateToTaxList(
            TaxCode subTypeTaxCode,
            IList<TaxRate> allRates,
            ref IList<TaxRate> targetList)
        {
            // Check if the sub type tax code is valid, also if no sub type tax rate is found,
            // we don't have a tax rate to add to the target list.
            if (subTypeTaxCode?.SalesTaxRateList?.TaxRateDetail == null) return;

            foreach (TaxRateDetail subTypeTaxRateDetail in subTypeTaxCode.SalesTaxRateList.TaxRateDetail)
            {
                if (subTypeTaxRateDetail?.TaxRateRef != null)
                {
                    // Use the tax rate reference to find the detailed tax rate in our collection
                    TaxRate subTypeTaxRate = allRates.FirstOrDefault(r => r.Id == subTypeTaxRateDetail.TaxRateRef.Value);
                    if (subTypeTaxRate != null)
                    {
                        // check for duplicates
                        bool isDuplicate = targetList.Any(r => r.Id == subTypeTaxRate.Id);
                        if (!isDuplicate)
                        {
                            targetList.Add(subTypeTaxRate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes a tax code id, looks it up in a collection of tax codes, then returns a 
        /// List of tax rates. This is intended to be called from places (like within a 
        /// LINQ query) that need a tax rate based on what's attached to a tax code.
        /// </summary>
        /// <param name="taxCodeId"></param>
        /// <returns></returns>
        private IList<TaxRate> GetFilteredTaxRateListByTaxCodeId(string taxCodeId)
        {
            IList<TaxRate> filteredTaxRates = new List<TaxRate>();

            if (string.IsNullOrWhiteSpace(taxCodeId))
            {
                return filteredTaxRates;
            }

            TaxCode taxCode = _indiaTaxCodesCache.FirstOrDefault(t => t.Id == taxCodeId);

            // Add the main tax rates
            AddSubTypeTaxRateToTaxList(taxCode, _indiaTaxRatesCache, ref filteredTaxRates);

            return filteredTaxRates;
        }

        private OAuth2Client GetOAuth2Client(QuickBooksOnlineSettings quickBooksOnlineSettings, Store store)
        {
            return new OAuth2Client(quickBooksOnlineSettings.ClientID,
                quickBooksOnlineSettings.ClientSecret,
                StoreServiceExtensions.CallbackAuthUrl(store),
                quickBooksOnlineSettings.UseSandbox ? "sandbox" : "production");
        }

        /// <summary>
        /// Describes a secret for logs without revealing it (length and, for longer values, the last 4 chars).
        /// </summary>
        private static string MaskSecret(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "(empty)";
            }

            if (value.Length > 4)
            {
                return $"(length {value.Length}, ends with {value.Substring(value.Length - 4)})";
            }

            return $"(length {value.Length}, hidden)";
        }

        /// <summary>
        /// Adds a percentage to an amount, rounded to 2 decimals.
        /// </summary>
        private static decimal AddPercent(decimal amount, decimal percent)
        {
            return Math.Round(amount * (decimal.One + percent / 100m), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Runs a query page by page (1000 entities per page) and returns all results.
        /// </summary>
        private static List<T> QueryAll<T>(ServiceContext serviceContext, string query) where T : IEntity
        {
            var result = new List<T>();
            var queryService = new QueryService<T>(serviceContext);
            int startPosition = 1;

            while (true)
            {
                List<T> page = queryService.ExecuteIdsQuery($"{query} STARTPOSITION {startPosition} MAXRESULTS {QuickBooksOnlineDefaults.QueryPageSize}")?.ToList() ?? new List<T>();
                result.AddRange(page);

                if (page.Count < QuickBooksOnlineDefaults.QueryPageSize)
                {
                    break;
                }

                startPosition += page.Count;
            }

            return result;
        }

        private static string BuildConnectionKey(QuickBooksOnlineSettings quickBooksOnlineSettings)
        {
            return quickBooksOnlineSettings.RealmId + "|" + (quickBooksOnlineSettings.UseSandbox ? "sandbox" : "production");
        }

        private static QuickBooksOrderState ToOrderState(QuickBooksOrderSync syncRecord)
        {
            return new QuickBooksOrderState
            {
                SalesDocumentId = syncRecord.SalesDocumentId,
                SalesDocumentType = syncRecord.SalesDocumentType,
                PaymentId = syncRecord.PaymentId,
                ConnectionKey = syncRecord.ConnectionKey,
                DocNumber = syncRecord.DocNumber,
                SyncRecord = syncRecord
            };
        }

        private static void ApplyOrderState(QuickBooksOrderSync syncRecord, QuickBooksOrderState state, Order order)
        {
            syncRecord.Status = QuickBooksSyncStatus.Uploaded;
            syncRecord.SalesDocumentType = state.SalesDocumentType;
            syncRecord.SalesDocumentId = CommonHelper.EnsureMaximumLength(state.SalesDocumentId?.Trim(), QuickBooksOnlineDefaults.MaxSalesDocumentIdLength);
            syncRecord.DocNumber = !string.IsNullOrWhiteSpace(state.DocNumber) ? state.DocNumber : order.CustomOrderNumber;
            syncRecord.ConnectionKey = state.ConnectionKey;
            syncRecord.PaymentId = state.PaymentId;
            syncRecord.PaymentStatus = QuickBooksOrderSyncService.GetPaymentStatusFromMarker(state.SalesDocumentType, state.PaymentId);
        }

        private ServiceContext GetServiceContext(QuickBooksOnlineSettings quickBooksOnlineSettings, string accessToken)
        {
            var validator = new OAuth2RequestValidator(accessToken);

            var context = new ServiceContext(quickBooksOnlineSettings.RealmId, IntuitServicesType.QBO, validator);

            context.IppConfiguration.MinorVersion.Qbo = QuickBooksOnlineDefaults.QboMinorApiVersion;

            if (quickBooksOnlineSettings.UseSandbox)
            {
                context.IppConfiguration.BaseUrl.Qbo = QuickBooksOnlineDefaults.SandboxUrl;
            }
            else
            {
                context.IppConfiguration.BaseUrl.Qbo = QuickBooksOnlineDefaults.ProductionUrl;
            }

            return context;
        }

        #endregion

        #region Methods

        public virtual bool IsEnabledAndConfigured(QuickBooksOnlineSettings quickBooksOnlineSettings)
        {
            if (!quickBooksOnlineSettings.Enabled)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(quickBooksOnlineSettings.ClientID)
                || string.IsNullOrWhiteSpace(quickBooksOnlineSettings.ClientSecret)
                || string.IsNullOrWhiteSpace(quickBooksOnlineSettings.RefreshAccessToken)
                || string.IsNullOrWhiteSpace(quickBooksOnlineSettings.RealmId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the QuickBooks state of the order. Uses the local sync record when it already holds an uploaded
        /// sales document; otherwise reads the state from QuickBooks and backfills the sync record.
        /// </summary>
        public virtual async Task<QuickBooksOrderState> GetOrderStateAsync(Order order)
        {
            QuickBooksOrderSync syncRecord = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (syncRecord != null && syncRecord.Status == QuickBooksSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(syncRecord.SalesDocumentId))
            {
                return ToOrderState(syncRecord);
            }

            QuickBooksOrderState state = await GetQuickBooksOrderStateAsync(order);
            state.SyncRecord = syncRecord;
            if (!state.HasSalesDocument)
            {
                return state;
            }

            state.DocNumber = order.CustomOrderNumber;
            if (syncRecord == null)
            {
                syncRecord = await _orderSyncService.GetOrCreateAsync(order, QuickBooksSyncStatus.Uploaded, UploadSource.Backfill,
                    newRecord => ApplyOrderState(newRecord, state, order));
            }

            if (syncRecord.Status != QuickBooksSyncStatus.Uploaded || string.IsNullOrWhiteSpace(syncRecord.SalesDocumentId))
            {
                QuickBooksOnlineSettings quickBooksOnlineSettings = await _stateService.LoadSettingsAsync(order.StoreId);
                await LinkFromMarkersAsync(syncRecord, order, quickBooksOnlineSettings, state, "GetOrderState", null, null);
            }

            state.SyncRecord = syncRecord;
            return state;
        }

        #endregion
    }
}
