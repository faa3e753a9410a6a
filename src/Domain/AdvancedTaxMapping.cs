using Nop.Core;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

public class AdvancedTaxMapping : BaseEntity
{
    /// <summary>
    /// Gets or sets the Id of the Store associated with this mapping
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the Id of the Country associated with this mapping
    /// </summary>
    public int CountryId { get; set; }

    /// <summary>
    /// Gets or sets the Id of the State or Province associated with this mapping
    /// </summary>
    public int StateProvinceId { get; set; }

    /// <summary>
    /// Gets or sets the tax rate ID associated with this mapping
    /// </summary>
    public string TaxId { get; set; }

    /// <summary>
    /// Gets or sets the tax rate name associated with this mapping
    /// </summary>
    public string TaxName { get; set; }
}
