/*
 * Stores the advanced tax mappings and picks a QuickBooks tax id for a store, country and state.
 * Reads go through one cached, sorted list of all mappings. Inserts, updates and deletes clear
 * that cache by prefix, so the next read reloads from the database.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;
using System.Linq;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services;

public class AdvancedTaxMappingService : IAdvancedTaxMappingService
{
    private readonly IRepository<AdvancedTaxMapping> _mappingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    public AdvancedTaxMappingService(IRepository<AdvancedTaxMapping> mappingRepository, IStaticCacheManager staticCacheManager)
    {
        _mappingRepository = mappingRepository;
        _staticCacheManager = staticCacheManager;
    }

    /// <summary>
    /// Sorts the most specific ids first, so rows with a zero, wildcard id come last within their
    /// group, and caches the result under a single key.
    /// </summary>
    private async Task<IList<AdvancedTaxMapping>> GetAllAsync()
    {
        return await _mappingRepository.GetAllAsync(query => query
            .OrderByDescending(m => m.StoreId)
            .ThenByDescending(m => m.CountryId)
            .ThenByDescending(m => m.StateProvinceId),
            cache => _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.AdvancedTaxMappingAll_CacheKey));
    }

    /// <summary>
    /// Paging runs in memory over the cached full list. With the default page size, one page holds
    /// every mapping.
    /// </summary>
    public virtual async Task<IPagedList<AdvancedTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var allItems = await GetAllAsync();
        return new PagedList<AdvancedTaxMapping>(allItems, pageIndex, pageSize);
    }

    public virtual async Task<AdvancedTaxMapping> GetByIdAsync(int id)
    {
        // An id of zero returns null without a database query.
        if (id == 0)
            return null;

        return await _mappingRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertAsync(AdvancedTaxMapping mapping)
    {
        if (mapping == null)
            throw new ArgumentNullException("mapping");

        await _mappingRepository.InsertAsync(mapping);
        // The cache is cleared only after the insert succeeds, so a failed insert leaves the
        // cached list in place.
        await _staticCacheManager.RemoveByPrefixAsync(ModelCacheEventConsumer.AdvancedTaxMappingPrefix);
    }

    public virtual async Task UpdateAsync(AdvancedTaxMapping mapping)
    {
        if (mapping == null)
            throw new ArgumentNullException("mapping");

        await _mappingRepository.UpdateAsync(mapping);
        await _staticCacheManager.RemoveByPrefixAsync(ModelCacheEventConsumer.AdvancedTaxMappingPrefix);
    }

    public virtual async Task DeleteAsync(AdvancedTaxMapping mapping)
    {
        if (mapping == null)
            throw new ArgumentNullException("mapping");

        await _mappingRepository.DeleteAsync(mapping);
        await _staticCacheManager.RemoveByPrefixAsync(ModelCacheEventConsumer.AdvancedTaxMappingPrefix);
    }

    /// <summary>
    /// A mapping matches when its country is equal and its store and state are equal or zero. Store
    /// 2, country 5, state 7 matches both A (store 0, state 7) and B (store 2, state 0). The exact
    /// store ranks first, so B wins, and a store match outranks a state match. Country zero returns
    /// null.
    /// </summary>
    public virtual async Task<string> ResolveTaxIdAsync(int storeId, int countryId, int stateProvinceId)
    {
        if (countryId == 0)
            return null;

        var allMappings = await GetAllAsync();
        var matches = allMappings.Where(m =>
            m.CountryId == countryId &&
            (m.StoreId == storeId || m.StoreId == 0) &&
            (m.StateProvinceId == stateProvinceId || m.StateProvinceId == 0)).ToList();

        if (!matches.Any())
            return null;

        // Stable sorting means that among equal scores the first row in the cached order wins.
        var bestMatch = matches
            .OrderByDescending(m => m.StoreId == storeId ? 1 : 0)
            .ThenByDescending(m => m.StateProvinceId == stateProvinceId ? 1 : 0)
            .FirstOrDefault();

        return bestMatch?.TaxId;
    }
}
