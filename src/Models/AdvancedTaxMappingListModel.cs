using Nop.Web.Framework.Models;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models;

/// <summary>
/// Represents the advanced tax mapping list model
/// </summary>
public record AdvancedTaxMappingListModel
    : BasePagedListModel<AdvancedTaxMappingModel>
{
}
