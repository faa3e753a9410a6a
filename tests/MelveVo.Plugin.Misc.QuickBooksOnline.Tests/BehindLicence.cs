/*
 * Test subclass of the plugin's QuickBooks Online service that reaches its protected upload,
 * payment and per-store run methods without going through the public entry points. RunAsync
 * creates a fresh instance inside one scope of the test host and hands the action both the
 * instance and that scope's provider. The instance methods take that same provider, so the
 * settings and sync services they resolve share the scope, and the database context, that the
 * instance was built from. UploadAsync and CreatePaymentAsync each load the order's store settings
 * and its sync record before calling the protected method. RunStoreAsync returns the result object
 * that the base method fills.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Logger;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

/// <summary>
/// Test-only: starts behind the plugin's licence check (the licence server always refuses) by calling the service's
/// protected upload, payment and per-store run methods.
/// </summary>
public class BehindLicence : QuickBooksOnlineService
{
    public BehindLicence(ISettingService a, IOrderService b, IProductService c, IWarehouseService d, IGenericAttributeService e,
        IProductAttributeService f, IProductAttributeParser g, IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> h,
        IAddressService i, ICountryService j, IStateProvinceService k, ICustomerService l, IStoreService m, ITaxService n,
        IPriceCalculationService o, IGiftCardService p, IStaticCacheManager q, IAdvancedTaxMappingService r,
        IQuickBooksOrderSyncService s, IQuickBooksLogService t, IQuickBooksOnlineStateService u, ILogger v, TestDataPlugin w,
        ZENDATRALogger x, QuickBooksOnlineSettings y)
        : base(a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p, q, r, s, t, u, v, w, x, y) { }

    /// <summary>Runs <paramref name="action"/> with this service inside a request-like scope of the host.</summary>
    public static Task<T> RunAsync<T>(HostFixture host, Func<BehindLicence, IServiceProvider, Task<T>> action) =>
        host.InScopeAsync(provider => action(ActivatorUtilities.CreateInstance<BehindLicence>(provider), provider));

    /// <summary>Uploads an order as the scheduled run does for a due record.</summary>
    public async Task<QuickBooksUploadResult> UploadAsync(IServiceProvider provider, Order order, UploadSource source = UploadSource.Manual)
    {
        // Settings come from the order's own StoreId, not from the store of the request-like
        // scope, so an order from a second store is uploaded with that store's settings.
        var settings = await provider.GetRequiredService<IQuickBooksOnlineStateService>().LoadSettingsAsync(order.StoreId);
        // The record is requested with Pending status and the same source that is then passed to
        // the upload, so the record and the upload agree on where the run came from.
        var record = await provider.GetRequiredService<IQuickBooksOrderSyncService>().GetOrCreateAsync(order, QuickBooksSyncStatus.Pending, source);
        return await UploadRecordAsync(record, order, settings, source);
    }

    public async Task<QuickBooksUploadResult> CreatePaymentAsync(IServiceProvider provider, Order order)
    {
        var settings = await provider.GetRequiredService<IQuickBooksOnlineStateService>().LoadSettingsAsync(order.StoreId);
        var record = await provider.GetRequiredService<IQuickBooksOrderSyncService>().GetByOrderIdAsync(order.Id);
        // The source is fixed to Manual here, unlike UploadAsync, where the caller can choose it.
        return await CreatePaymentForRecordAsync(record, order, settings, UploadSource.Manual);
    }

    public async Task<QuickBooksRunResult> RunStoreAsync(Store store)
    {
        var result = new QuickBooksRunResult();
        // The base method records its outcome in the result object passed in, which is returned
        // once the awaited run has finished.
        await UploadOrdersPerStoreAsync(store, result, waitForRun: true);
        return result;
    }
}
