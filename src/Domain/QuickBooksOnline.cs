namespace MelveVo.Plugin.Misc.QuickBooksOnline.Domain;

/// <summary>QuickBooks Online pseudo tax codes of US companies.</summary>
public static class QuickBooksOnline
{
    public const string TaxCodeTaxable = "TAX";
    public const string TaxCodeNonTaxable = "NON";
}
