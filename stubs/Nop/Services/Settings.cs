// Stand-in for nopCommerce's Nop.Services.Configuration (settings in the Setting table), written from the plugin's calls.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static string SettingsPrefix => "Nop.setting.";

        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", SettingsPrefix);
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings as "Type.Property" keys (case-insensitive) per store, falling back to store 0; read from the database each time.</summary>
    public class SettingService : ISettingService
    {
        #region Fields

        private readonly IRepository<Setting> _settingRepository;

        #endregion

        #region Ctor

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        #endregion

        #region Utilities

        private static string NormalizeKey(string key) => key.Trim().ToLowerInvariant();

        private static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            keySelector.Body is MemberExpression { Member: PropertyInfo property }
                ? $"{typeof(T).Name}.{property.Name}"
                : throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property.");

        private static IEnumerable<PropertyInfo> GetSettingProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.CanRead && property.CanWrite);

        private async Task<Setting> GetSettingAsync(string key, int storeId)
        {
            key = NormalizeKey(key);
            return await _settingRepository.Table.FirstOrDefaultAsync(setting => setting.Name == key && setting.StoreId == storeId);
        }

        #endregion

        #region Methods

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            var prefix = NormalizeKey(type.Name + ".");
            var rows = await _settingRepository.Table
                .Where(setting => setting.Name.StartsWith(prefix) && (setting.StoreId == storeId || setting.StoreId == 0))
                .ToListAsync();

            foreach (var property in GetSettingProperties(type))
            {
                var key = prefix + property.Name.ToLowerInvariant();
                var row = rows.FirstOrDefault(setting => setting.Name == key && setting.StoreId == storeId)
                          ?? rows.FirstOrDefault(setting => setting.Name == key && setting.StoreId == 0);
                if (row != null && CommonHelper.TryFromInvariantString(row.Value, property.PropertyType, out var value))
                    property.SetValue(settings, value);
            }

            return (ISettings)settings;
        }

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            if (string.IsNullOrEmpty(key))
                return defaultValue;

            var setting = await GetSettingAsync(key, storeId);
            if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
                setting = await GetSettingAsync(key, 0);

            return setting != null && CommonHelper.TryFromInvariantString(setting.Value, typeof(T), out var value)
                ? (T)value
                : defaultValue;
        }

        /// <summary>
        /// clearCache is ignored here, unlike nopCommerce, where true drops the cached settings
        /// after the write; since this stub caches nothing, the next read sees a written value
        /// either way.
        /// </summary>
        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            ArgumentException.ThrowIfNullOrEmpty(key);

            var valueStr = CommonHelper.ToInvariantString(value);
            var setting = await GetSettingAsync(key, storeId);
            if (setting != null)
            {
                setting.Value = valueStr;
                await _settingRepository.UpdateAsync(setting, false);
            }
            else
            {
                await _settingRepository.InsertAsync(new Setting { Name = NormalizeKey(key), Value = valueStr, StoreId = storeId }, false);
            }
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetSettingProperties(typeof(T)))
                await SetSettingAsync($"{typeof(T).Name}.{property.Name}", property.GetValue(settings), storeId, false);
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            await SetSettingAsync(GetSettingKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (storeId > 0)
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return await GetSettingAsync(GetSettingKey(keySelector), storeId) != null;
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = NormalizeKey(typeof(T).Name + ".");
            // Deletes every row whose name starts with the type-name prefix, in every store, so
            // keys that match no property of T go too; nopCommerce deletes only the rows named
            // after T's properties.
            await _settingRepository.DeleteAsync(setting => setting.Name.StartsWith(prefix));
        }

        public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = NormalizeKey(GetSettingKey(keySelector));
            await _settingRepository.DeleteAsync(setting => setting.Name == key && setting.StoreId == storeId);
        }

        /// <summary>Settings are not cached (every read goes to the database), so there is nothing to drop.</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;

        #endregion
    }
}
