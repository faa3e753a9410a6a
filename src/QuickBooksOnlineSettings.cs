/*
 * Holds the plugin's configuration as an nopCommerce settings object, so each property is stored
 * and loaded as a separate store setting. The values cover the QuickBooks Online connection
 * (client credentials, refresh token, realm, sandbox switch), the tax ids to use, product, upload
 * and price options, and logging and retry limits.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

public class QuickBooksOnlineSettings : ISettings
{
    #region Properties
    public bool Enabled { get; set; }
    public string ClientID { get; set; }
    public string ClientSecret { get; set; }
    public string RefreshAccessToken { get; set; }
    public string RealmId { get; set; }
    public bool UseSandbox { get; set; }
    public CompanyType CompanyType { get; set; }
    public string DefaultTaxId { get; set; }
    public string ShippingTaxId { get; set; }
    public string TaxExemptId { get; set; }
    public bool SupportMultiCurrency { get; set; }
    public bool OverwriteTaxes { get; set; }
    public bool SupportBundledProducts { get; set; }
    public ProductKey ProductKey { get; set; }
    public QuickBooksDesctination QuickBooksDesctination { get; set; }
    public UploadMode UploadMode { get; set; }
    public decimal PriceMarkup { get; set; }
    public bool UploadPrice { get; set; }
    public bool UploadStockQuantity { get; set; }
    /// <summary>
    /// The lower-case name is kept as it stands, because the stored setting key is built from the
    /// property name and renaming it would lose saved values.
    /// </summary>
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    public int Version { get; set; }

    public IntegrationLogMode LogMode { get; set; }
    public int LogRetentionDays { get; set; }
    public int MaxUploadAttempts { get; set; }
    public DateTime LastUpdated { get; set; }
    #endregion
}
