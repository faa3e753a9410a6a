/*
 * Declares name-keyed values per store, where reads return the caller's default, and
 * loadSharedValueIfNotFound governs falling back to store 0.
 */
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    public interface IQuickBooksOnlineStateService
    {
        Task<T> GetValueAsync<T>(string name, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = true);
        /// <summary>
        /// Existence checks and deletes must name the store, since their storeId has no default.
        /// </summary>
        Task<bool> ValueExistsAsync(string name, int storeId);
        Task SetValueAsync<T>(string name, T value, int storeId = 0);
        Task DeleteValueAsync(string name, int storeId);
        Task<QuickBooksOnlineSettings> LoadSettingsAsync(int storeId = 0);
    }
}
