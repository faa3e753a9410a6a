/*
 * Defines two AutoMapper maps between the plugin's settings object and its admin configuration
 * model, one in each direction. Settings-to-model copies same-named values for display, and
 * model-to-settings copies edited values back. Members that exist on only one side are ignored
 * explicitly so that every destination member of each map is accounted for.
 */
using AutoMapper;
using MelveVo.Plugin.Misc.QuickBooksOnline.Models;
using Nop.Core.Infrastructure.Mapper;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Mapper;

public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
{
    /// <summary>
    /// The maps are registered in the constructor, as AutoMapper expects of a Profile.
    /// </summary>
    public AdminMapperConfiguration()
    {
        // The ignored members are per-store override flags, option lists for the page and page
        // state, none of which have a same-named setting; left unmapped, they would be reported by
        // AutoMapper configuration validation. A new model property without a matching setting
        // needs its own Ignore line here.
        CreateMap<QuickBooksOnlineSettings, ConfigurationModel>()
            .ForMember(dest => dest.StoreUrl, mo => mo.Ignore())
            .ForMember(dest => dest.LicenseStatus, mo => mo.Ignore())
            .ForMember(dest => dest.ActiveStoreScopeConfiguration, mo => mo.Ignore())
            .ForMember(dest => dest.Enabled_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.ClientID_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.ClientSecret_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.RefreshAccessToken_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.RealmId_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.DefaultTaxId_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.ShippingTaxId_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.TaxExemptId_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.AvailableTaxIds, mo => mo.Ignore())
            .ForMember(dest => dest.UseSandbox_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.AvailableProductKeys, mo => mo.Ignore())
            .ForMember(dest => dest.PriceMarkup_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.SupportMultiCurrency_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.OverwriteTaxes_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.SupportBundledProducts_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.UploadPrice_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.UploadStockQuantity_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.ProductKey_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.CompanyType_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.AvailableCompanyTypes, mo => mo.Ignore())
            .ForMember(dest => dest.UploadMode_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.AvailableQuickBooksDesctinations, mo => mo.Ignore())
            .ForMember(dest => dest.AvailableUploadModes, mo => mo.Ignore())
            .ForMember(dest => dest.AvailableLogModes, mo => mo.Ignore())
            .ForMember(dest => dest.LogMode_OverrideForStore, mo => mo.Ignore())
            .ForMember(dest => dest.MaxUploadAttempts_OverrideForStore, mo => mo.Ignore());

        // Version is never taken from the model, so mapping onto settings does not set it from
        // form data.
        CreateMap<ConfigurationModel, QuickBooksOnlineSettings>()
            .ForMember(dest => dest.Version, mo => mo.Ignore());
    }

    /// <summary>
    /// This value is the sort key used when mapper profiles are ordered.
    /// </summary>
    public int Order => 0;
}
