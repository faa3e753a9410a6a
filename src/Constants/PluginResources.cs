/*
 * Holds a fixed suffix text that marks inactive entries in displays.
 */
namespace MelveVo.Plugin.Misc.QuickBooksOnline.Constants;

/// <summary>Fixed display texts.</summary>
public static class PluginResources
{
    public const string NotActive = " (not active)";
}
