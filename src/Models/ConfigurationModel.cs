/*
 * Holds the plugin's admin configuration form as a nopCommerce settings view model. Most settings
 * come with a bool named after them plus _OverrideForStore, which records whether that setting has
 * its own value in the store scope being edited. Each string choice backed by a dropdown has an
 * IList<SelectListItem> of options beside it. The constructor fills every list, so a view can
 * enumerate them before a controller has added any options. The nested payment-method rows let
 * each payment method carry its own account and upload choices.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Models
{
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        #region Ctor

        /// <summary>
        /// Every list property starts as an empty list rather than null, so rendering a dropdown or
        /// looping over PaymentMethods works even if nothing has been loaded.
        /// </summary>
        public ConfigurationModel()
        {
            AvailableCompanyTypes = new List<SelectListItem>();
            AvailableProductKeys = new List<SelectListItem>();
            AvailableQuickBooksDesctinations = new List<SelectListItem>();
            AvailableUploadModes = new List<SelectListItem>();
            AvailableLogModes = new List<SelectListItem>();
            AvailableTaxIds = new List<SelectListItem>();
            AvailablePaymentMethods = new List<SelectListItem>();
            AvailableDepositAccounts = new List<SelectListItem>();
            PaymentMethods = new List<NopcommercePaymentMethod>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Under the nopCommerce convention, this is the id of the store whose settings are being
        /// edited, with 0 meaning the shared settings for all stores; the _OverrideForStore flags
        /// only matter when it is nonzero.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// With Enabled_OverrideForStore false, a store-scoped save leaves Enabled to come from the
        /// shared value; with it true, the posted Enabled is kept for that store.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.ClientID")]
        public string ClientID { get; set; }
        public bool ClientID_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.ClientSecret")]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        /// <summary>
        /// RedirectURIs has no _OverrideForStore partner, unlike the credential fields around it,
        /// so this model cannot mark it as store-specific.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.RedirectURIs")]
        public string RedirectURIs { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.RefreshAccessToken")]
        public string RefreshAccessToken { get; set; }
        public bool RefreshAccessToken_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.RealmId")]
        public string RealmId { get; set; }
        public bool RealmId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.DefaultTaxId")]
        public string DefaultTaxId { get; set; }
        public bool DefaultTaxId_OverrideForStore { get; set; }
        /// <summary>
        /// The option values are strings, matching DefaultTaxId, so a posted selection binds
        /// straight into that property.
        /// </summary>
        public IList<SelectListItem> AvailableTaxIds { get; set; }

        /// <summary>
        /// Each row holds per-method choices, and each row's id fields are strings like the
        /// SelectListItem values in the two lists below.
        /// </summary>
        public IList<NopcommercePaymentMethod> PaymentMethods { get; set; }
        public IList<SelectListItem> AvailablePaymentMethods { get; set; }
        public IList<SelectListItem> AvailableDepositAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.ShippingTaxId")]
        public string ShippingTaxId { get; set; }
        public bool ShippingTaxId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.TaxExemptId")]
        public string TaxExemptId { get; set; }
        public bool TaxExemptId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.CompanyType")]
        public string CompanyType { get; set; }
        public bool CompanyType_OverrideForStore { get; set; }
        /// <summary>
        /// The options offered for CompanyType; the selected option's Value ends up in CompanyType
        /// on post.
        /// </summary>
        public IList<SelectListItem> AvailableCompanyTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.OverwriteTaxes")]
        public bool OverwriteTaxes { get; set; }
        public bool OverwriteTaxes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.SupportBundledProducts")]
        public bool SupportBundledProducts { get; set; }
        public bool SupportBundledProducts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.ProductKey")]
        public string ProductKey { get; set; }
        public bool ProductKey_OverrideForStore { get; set; }
        /// <summary>
        /// The options offered for ProductKey, filled the same way as the other dropdown lists.
        /// </summary>
        public IList<SelectListItem> AvailableProductKeys { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.QuickBooksDesctination")]
        public string QuickBooksDesctination { get; set; }
        public bool QuickBooksDesctination_OverrideForStore { get; set; }
        /// <summary>
        /// The options offered for QuickBooksDesctination, whose selected Value binds to the string
        /// property above.
        /// </summary>
        public IList<SelectListItem> AvailableQuickBooksDesctinations { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.UploadMode")]
        public string UploadMode { get; set; }
        public bool UploadMode_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableUploadModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.MaxUploadAttempts")]
        public int MaxUploadAttempts { get; set; }
        public bool MaxUploadAttempts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.LogMode")]
        public string LogMode { get; set; }
        public bool LogMode_OverrideForStore { get; set; }
        /// <summary>
        /// The options offered for LogMode.
        /// </summary>
        public IList<SelectListItem> AvailableLogModes { get; set; }

        /// <summary>
        /// LogRetentionDays has no _OverrideForStore partner, so this model can only carry it as a
        /// single value.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.PriceMarkup")]
        public decimal PriceMarkup { get; set; }
        public bool PriceMarkup_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.UploadPrice")]
        public bool UploadPrice { get; set; }
        public bool UploadPrice_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.UploadStockQuantity")]
        public bool UploadStockQuantity { get; set; }
        public bool UploadStockQuantity_OverrideForStore { get; set; }

        /// <summary>
        /// From here to the end of the class, none of the properties has an override flag.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.LastUpdated")]
        public DateTime LastUpdated { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.QuickBooksOnline.Settings.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// This is a string rather than a DateTime, so any formatting of the date happens before it
        /// is placed here.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        #endregion

        #region Nested classes

        /// <summary>
        /// One row of the PaymentMethods list, pairing a payment method's system name and display
        /// name with the ids chosen for it.
        /// </summary>
        public class NopcommercePaymentMethod
        {
            public string SystemName { get; set; }

            public string FriendlyName { get; set; }

            /// <summary>
            /// The account id chosen for this method, kept as a string.
            /// </summary>
            public string DepositToAccountId { get; set; }

            public string PaymentMethodId { get; set; }

            /// <summary>
            /// A separate flag for each payment method rather than one setting for the whole
            /// plugin.
            /// </summary>
            public bool UploadUnpaid { get; set; }
        }

        #endregion
    }
}
