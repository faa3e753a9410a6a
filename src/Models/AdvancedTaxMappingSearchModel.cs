using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models;

/// <summary>
/// Represents the advanced tax mapping search model
/// </summary>
public record AdvancedTaxMappingSearchModel : BaseSearchModel
{
}
