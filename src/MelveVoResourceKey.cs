/*
 * Holds the locale keys for tax mapping confirmations; InstallLocaleResources maps these same
 * constants to their English texts.
 */
namespace MelveVo.Plugin.Misc.QuickBooksOnline;

/// <summary>Locale resource keys used by the controllers.</summary>
public static class MelveVoResourceKey
{
    public static class TaxMapping
    {
        public const string Added = "Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Added";
        public const string Updated = "Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Updated";
        public const string Deleted = "Admin.MelveVo.Plugin.Misc.QuickBooksOnline.TaxMapping.Deleted";
    }
}
