/*
 * Defines the plugin's cache keys and clears the cached tax mappings whenever a mapping row is
 * inserted, updated or deleted. Each key carries a removal prefix. The tax mapping key uses its
 * own narrower prefix, so the three event handlers drop only tax mapping entries. The account,
 * customer and product id keys use only the plugin-wide prefix, so they survive these events.
 * Their placeholders are filled by PrepareKeyForDefaultCache, so each connection, store and local
 * id gets its own entry.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure.Cache;

/// <summary>
/// The plugin's cache keys (all under <see cref="QuickBooksOnlineDefaults.CacheKeyPrefix"/>); drops the tax mapping cache when a mapping changes.
/// </summary>
public class ModelCacheEventConsumer :
    IConsumer<EntityInsertedEvent<AdvancedTaxMapping>>,
    IConsumer<EntityUpdatedEvent<AdvancedTaxMapping>>,
    IConsumer<EntityDeletedEvent<AdvancedTaxMapping>>
{
    #region Cache keys

    /// <summary>
    /// The trailing dot keeps prefix removal from matching a key that only starts with the same
    /// word.
    /// </summary>
    public const string AdvancedTaxMappingPrefix = QuickBooksOnlineDefaults.CacheKeyPrefix + "advancedtaxmapping.";

    /// <summary>
    /// The second argument is the removal prefix, which is why
    /// RemoveByPrefixAsync(AdvancedTaxMappingPrefix) clears this list.
    /// </summary>
    public static CacheKey AdvancedTaxMappingAll_CacheKey => new(AdvancedTaxMappingPrefix + "all", AdvancedTaxMappingPrefix);

    /// <remarks>{0}: company key, {1}: store id, {2}: account type</remarks>
    public static CacheKey QuickBooksAccountId_CacheKey => new(QuickBooksOnlineDefaults.CacheKeyPrefix + "accountid.{0}-{1}-{2}", QuickBooksOnlineDefaults.CacheKeyPrefix);

    /// <remarks>{0}: company key, {1}: store id, {2}: customer id</remarks>
    public static CacheKey QuickBooksCustomerId_CacheKey => new(QuickBooksOnlineDefaults.CacheKeyPrefix + "customerid.{0}-{1}-{2}", QuickBooksOnlineDefaults.CacheKeyPrefix);

    /// <remarks>{0}: company key, {1}: store id, {2}: sku</remarks>
    public static CacheKey QuickBooksProductId_CacheKey => new(QuickBooksOnlineDefaults.CacheKeyPrefix + "productid.{0}-{1}-{2}", QuickBooksOnlineDefaults.CacheKeyPrefix);

    #endregion

    private readonly IStaticCacheManager _staticCacheManager;

    public ModelCacheEventConsumer(IStaticCacheManager staticCacheManager)
    {
        _staticCacheManager = staticCacheManager;
    }

    #region Methods

    /// <summary>
    /// Each of the three handlers clears the whole tax mapping prefix rather than one row, because
    /// the cached entry holds every mapping.
    /// </summary>
    public async Task HandleEventAsync(EntityInsertedEvent<AdvancedTaxMapping> eventMessage)
    {
        await _staticCacheManager.RemoveByPrefixAsync(AdvancedTaxMappingPrefix);
    }

    public async Task HandleEventAsync(EntityUpdatedEvent<AdvancedTaxMapping> eventMessage)
    {
        await _staticCacheManager.RemoveByPrefixAsync(AdvancedTaxMappingPrefix);
    }

    public async Task HandleEventAsync(EntityDeletedEvent<AdvancedTaxMapping> eventMessage)
    {
        await _staticCacheManager.RemoveByPrefixAsync(AdvancedTaxMappingPrefix);
    }

    #endregion
}
