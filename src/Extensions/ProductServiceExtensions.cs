/*
 * Looks up a single non-deleted product by exact manufacturer part number or by exact GTIN,
 * querying the product repository resolved from the engine container. Both methods trim the input,
 * return null for null or empty input, and otherwise return the lowest-Id match or null.
 */
using System.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Extensions;

public static class ProductServiceExtensions
{
    /// <summary>
    /// Gets a product by manufacturer part number
    /// </summary>
    /// <param name="productService">Product service</param>
    /// <param name="manufacturerPartNumber">Manufacturer part number</param>
    /// <returns>Product</returns>
    public static async Task<Product> GetProductByManufacturerPartNumberAsync(this IProductService productService, string manufacturerPartNumber)
    {
        if (string.IsNullOrEmpty(manufacturerPartNumber))
            return null;

        // Trimming happens after the empty check, so whitespace-only input still runs a query,
        // matching against an empty string.
        manufacturerPartNumber = manufacturerPartNumber.Trim();

        // Ordering by Id makes FirstOrDefault deterministic, returning the lowest-Id product when
        // several share this part number.
        var query = EngineContext.Current.Resolve<IRepository<Product>>().Table
            .OrderBy(c => c.Id)
            .Where(c => !c.Deleted && c.ManufacturerPartNumber == manufacturerPartNumber);

        return await query.FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets a product by GTIN
    /// </summary>
    /// <param name="productService">Product service</param>
    /// <param name="gtin">GTIN</param>
    /// <returns>Product</returns>
    public static async Task<Product> GetProductByGtinAsync(this IProductService productService, string gtin)
    {
        if (string.IsNullOrEmpty(gtin))
            return null;

        gtin = gtin.Trim();

        var query = EngineContext.Current.Resolve<IRepository<Product>>().Table
            .OrderBy(c => c.Id)
            .Where(c => !c.Deleted && c.Gtin == gtin);

        return await query.FirstOrDefaultAsync();
    }
}
