// Stand-in for the vendor's licence status enum (written from the plugin's calls).
namespace MelveVo.Plugin.Misc.QuickBooksOnline;

/// <summary>Licence states the plugin tests for.</summary>
public enum LicenseStatus
{
    Expired,
    TrialExpired
}
