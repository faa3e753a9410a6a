/*
 * Declares the contract for building the advanced tax mapping list model and the edit model for a
 * single mapping.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Factories;

public interface IAdvancedTaxMappingModelFactory
{
    Task<AdvancedTaxMappingListModel> PrepareListModelAsync();
    Task<AdvancedTaxMappingModel> PrepareModelAsync(AdvancedTaxMapping mapping);
}
