namespace MelveVo.Plugin.Misc.QuickBooksOnline;

/// <summary>Plugin identity (= plugin.json SystemName).</summary>
public static class PluginLog
{
    public const string SystemName = "Misc.MelveVo.QuickBooksOnline";
}
