using System.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Extensions;

public static class ProductAttributeServiceExtensions
{
    /// <summary>
    /// Gets a product attribute combination by manufacturer part number
    /// </summary>
    /// <param name="productAttributeService">Product attribute service</param>
    /// <param name="manufacturerPartNumber">Manufacturer part number</param>
    /// <returns>Product attribute combination</returns>
    public static async Task<ProductAttributeCombination> GetProductAttributeCombinationByManufacturerPartNumberAsync(this IProductAttributeService productAttributeService, string manufacturerPartNumber)
    {
        if (string.IsNullOrEmpty(manufacturerPartNumber))
            return null;

        manufacturerPartNumber = manufacturerPartNumber.Trim();

        var query = EngineContext.Current.Resolve<IRepository<ProductAttributeCombination>>().Table
            .OrderBy(c => c.Id)
            .Where(c => c.ManufacturerPartNumber == manufacturerPartNumber);

        return await query.FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets a product attribute combination by GTIN
    /// </summary>
    /// <param name="productAttributeService">Product attribute service</param>
    /// <param name="gtin">GTIN</param>
    /// <returns>Product attribute combination</returns>
    public static async Task<ProductAttributeCombination> GetProductAttributeCombinationByGtinAsync(this IProductAttributeService productAttributeService, string gtin)
    {
        if (string.IsNullOrEmpty(gtin))
            return null;

        gtin = gtin.Trim();

        var query = EngineContext.Current.Resolve<IRepository<ProductAttributeCombination>>().Table
            .OrderBy(c => c.Id)
            .Where(c => c.Gtin == gtin);

        return await query.FirstOrDefaultAsync();
    }
}
