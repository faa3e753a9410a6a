using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Extensions;

/// <summary>
/// Extensions to access settings to manage authorization callback
/// </summary>
public static class StoreServiceExtensions
{
    /// <summary>
    /// Return callback url
    /// </summary>
    /// <param name="store">Store</param>
    public static string CallbackAuthUrl(this Store store)
    {
        return store.Url + "admin/quickbooksonlinesettings/callbackauth";
    }
}
