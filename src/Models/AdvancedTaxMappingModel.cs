/*
 * Holds one row of an advanced tax mapping for admin views, with the store, country and
 * state/province given as integer ids, each next to a display name, plus a tax given by a string
 * id and a name. The constructor starts all four option lists empty, so a view can list or fill
 * them without checking for null.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models;

/// <summary>
/// Represents the advanced tax mapping model
/// </summary>
public record AdvancedTaxMappingModel : BaseNopEntityModel
{
    #region Ctor

    public AdvancedTaxMappingModel()
    {
        AvailableStores = [];
        AvailableCountries = [];
        AvailableStates = [];
        AvailableTaxIds = [];
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.Store")]
    public int StoreId { get; set; }

    /// <summary>
    /// Each name is set on its own, and nothing in this record keeps it in step with its id.
    /// </summary>
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.Country")]
    public int CountryId { get; set; }

    public string CountryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.StateProvince")]
    public int StateProvinceId { get; set; }

    public string StateProvinceName { get; set; }

    /// <summary>
    /// Unlike the store, country and state ids, the tax id is a string.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Fields.Tax")]
    public string TaxId { get; set; }

    public string TaxName { get; set; }

    /// <summary>
    /// These options feed the dropdowns for the matching id fields.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    public IList<SelectListItem> AvailableCountries { get; set; }

    public IList<SelectListItem> AvailableStates { get; set; }

    public IList<SelectListItem> AvailableTaxIds { get; set; }

    #endregion
}
