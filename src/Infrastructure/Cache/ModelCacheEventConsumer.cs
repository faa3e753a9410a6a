using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure.Cache;

/// <summary>
/// The plugin's cache keys, all under <see cref="QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY"/>.
/// </summary>
public static class ModelCacheEventConsumer
{
    public const string AdvancedTaxMappingPrefix = QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY + "advancedtaxmapping.";

    public static CacheKey AdvancedTaxMappingAll_CacheKey => new(AdvancedTaxMappingPrefix + "all", AdvancedTaxMappingPrefix);

    /// <remarks>{0}: company key, {1}: store id, {2}: account type</remarks>
    public static CacheKey QuickBooksAccountId_CacheKey => new(QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY + "accountid.{0}-{1}-{2}", QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY);

    /// <remarks>{0}: company key, {1}: store id, {2}: customer id</remarks>
    public static CacheKey QuickBooksCustomerId_CacheKey => new(QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY + "customerid.{0}-{1}-{2}", QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY);

    /// <remarks>{0}: company key, {1}: store id, {2}: sku</remarks>
    public static CacheKey QuickBooksProductId_CacheKey => new(QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY + "productid.{0}-{1}-{2}", QuickBooksOnlineDefaults.PREFIX_PRIMARY_KEY);
}
