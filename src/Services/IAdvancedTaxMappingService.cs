/*
 * Declares the advanced tax mappings (store, country, state -> QuickBooks tax code).
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    public interface IAdvancedTaxMappingService
    {
        /// <summary>
        /// With the default arguments, all mappings come back on a single page.
        /// </summary>
        Task<IPagedList<AdvancedTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);
        Task<AdvancedTaxMapping> GetByIdAsync(int id);
        Task InsertAsync(AdvancedTaxMapping mapping);
        Task UpdateAsync(AdvancedTaxMapping mapping);
        Task DeleteAsync(AdvancedTaxMapping mapping);
        /// <summary>
        /// Gives the QuickBooks tax code mapped to the given store, country and state or province.
        /// </summary>
        Task<string> ResolveTaxIdAsync(int storeId, int countryId, int stateProvinceId);
    }
}
