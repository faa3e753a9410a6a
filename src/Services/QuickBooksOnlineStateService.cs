using System.ComponentModel;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Nop.Data;
using Nop.Services.Configuration;
using MelveVo.Plugin.Misc.QuickBooksOnline;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Services
{
    /// <summary>
    /// State store that keeps values such as the OAuth refresh token in a dedicated state table
    /// instead of setting rows, migrating values from the legacy setting storage on first read.
    /// </summary>
    public class QuickBooksOnlineStateService : IQuickBooksOnlineStateService
    {
        private static readonly SemaphoreSlim WriteLock = new(1, 1);

        private readonly IRepository<QuickBooksOnlineState> _stateRepository;
        private readonly ISettingService _settingService;

        public QuickBooksOnlineStateService(IRepository<QuickBooksOnlineState> stateRepository,
            ISettingService settingService)
        {
            _stateRepository = stateRepository;
            _settingService = settingService;
        }

        #region Utilities

        /// <summary>
        /// Gets the setting key under which the value was stored before the state table was used.
        /// </summary>
        private static string GetLegacyStorageName(string name)
        {
            return "QBO_" + name;
        }

        /// <summary>
        /// Converts the value to a string suitable for storage
        /// </summary>
        /// <typeparam name="T">Value type</typeparam>
        /// <param name="value">Value</param>
        private static string? ConvertToString<T>(T value)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));

            return value is null ? null : converter.ConvertToInvariantString(value);
        }

        /// <summary>
        /// Converts the raw string value (returned by <see cref="GetValueAsync{T}"/>) to the desired type
        /// </summary>
        /// <typeparam name="T">Value type</typeparam>
        /// <param name="value">String value</param>
        /// <param name="defaultValue">Default value</param>
        private static T? ConvertFromString<T>(string? value, T? defaultValue)
        {
            if (value is null)
                return defaultValue;

            var converter = TypeDescriptor.GetConverter(typeof(T));
            if (!converter.CanConvertFrom(typeof(string)) || !converter.IsValid(value))
                return defaultValue;

            return (T?)converter.ConvertFromInvariantString(value);
        }

        /// <summary>
        /// Find entity in the database by name and store
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>Entity</returns>
        private async Task<QuickBooksOnlineState?> GetEntityByNameAsync(string name, int storeId)
        {
            return await _stateRepository.Table
                .FirstOrDefaultAsync(state => state.Name == name && state.StoreId == storeId);
        }

        /// <summary>
        /// Gets the raw string value (NULL when no row exists or the stored value is NULL).
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>Raw value or null</returns>
        private async Task<string?> GetEntityValueAsync(string name, int storeId)
        {
            var entity = await GetEntityByNameAsync(name, storeId);
            if (entity is not null)
                return entity.Value;

            await WriteLock.WaitAsync();
            try
            {
                //another caller may have created the row in the meantime
                entity = await GetEntityByNameAsync(name, storeId);
                if (entity is not null)
                    return entity.Value;

                //One-time migration: take the value from the legacy setting storage
                var legacy = await _settingService.GetSettingByKeyAsync<string?>(GetLegacyStorageName(name), null, storeId, false);
                return (await SetStateValueAsync(name, storeId, legacy)).StateValue.Value;
            }
            finally
            {
                WriteLock.Release();
            }
        }

        /// <summary>
        /// Inserts the raw string value for the given name and store.
        /// Returns the entity along with a flag indicating whether a new row was created.
        /// </summary>
        private async Task<(QuickBooksOnlineState StateValue, bool Inserted)> SetStateValueAsync(string name, int storeId, string? value)
        {
            var entity = new QuickBooksOnlineState
            {
                Name = name,
                StoreId = storeId,
                Value = value,
                UpdatedOnUtc = DateTime.UtcNow
            };

            try
            {
                await _stateRepository.InsertAsync(entity, false);
                return (entity, true);
            }
            catch (Exception)
            {
                //Concurrent inserts can still hit the unique index, re-read what is there
                var existing = await GetEntityByNameAsync(name, storeId);
                if (existing is null)
                    throw;

                return (existing, false);
            }
        }

        /// <summary>
        /// Inserts the value by name and store, otherwise updates its value and <see cref="QuickBooksOnlineState.UpdatedOnUtc"/>.
        /// </summary>
        private async Task SetEntityValueAsync(string name, int storeId, string? value)
        {
            await WriteLock.WaitAsync();
            try
            {
                //get the current state row (we need it to check if it's actually different)
                var entity = await GetEntityByNameAsync(name, storeId);
                if (entity is null)
                {
                    var (stateValue, inserted) = await SetStateValueAsync(name, storeId, value);
                    if (inserted)
                        return;

                    entity = stateValue;
                }

                //Don't update the database if nothing has changed
                if (string.Equals(entity.Value, value, StringComparison.Ordinal))
                    return;

                entity.Value = value;
                entity.UpdatedOnUtc = DateTime.UtcNow;
                await _stateRepository.UpdateAsync(entity, false);
            }
            finally
            {
                WriteLock.Release();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the requested value converted to <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">Value type</typeparam>
        /// <param name="name">Name</param>
        /// <param name="defaultValue">Default value</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="loadSharedValueIfNotFound">A value indicating whether a shared (for all stores) value should be loaded if a value specific for a certain is not found</param>
        /// <returns>Value</returns>
        public virtual async Task<T?> GetValueAsync<T>(string name, T? defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = true)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            var value = await GetEntityValueAsync(name, storeId);
            //load shared value?
            if (value is null && storeId > 0 && loadSharedValueIfNotFound)
                value = await GetEntityValueAsync(name, 0);

            return ConvertFromString(value, defaultValue);
        }

        /// <summary>
        /// Gets a value indicating whether the state exists in the database for the specified store.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>True if exists</returns>
        public virtual async Task<bool> ValueExistsAsync(string name, int storeId)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            var value = await GetEntityValueAsync(name, storeId);
            return value is not null;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <typeparam name="T">Value type</typeparam>
        /// <param name="name">Name</param>
        /// <param name="value">Value to set</param>
        /// <param name="storeId">Store identifier</param>
        public virtual async Task SetValueAsync<T>(string name, T? value, int storeId = 0)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            await SetEntityValueAsync(name, storeId, ConvertToString(value));
        }

        /// <summary>
        /// Deletes the value by setting it to NULL
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="storeId">Store identifier</param>
        public virtual async Task DeleteValueAsync(string name, int storeId)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            await SetEntityValueAsync(name, storeId, null);
        }

        /// <summary>
        /// Load settings, taking the values kept in the state store from there,
        /// with the possibility of a per-store override (defaults to the shared value).
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <returns>State settings</returns>
        public virtual async Task<QuickBooksOnlineSettings> LoadSettingsAsync(int storeId = 0)
        {
            var settings = await _settingService.LoadSettingAsync<QuickBooksOnlineSettings>(storeId);

            settings.RefreshAccessToken = await GetValueAsync<string?>(
                nameof(QuickBooksOnlineSettings.RefreshAccessToken),
                storeId: storeId);

            settings.LastUpdated = await GetValueAsync<DateTime>(
                nameof(QuickBooksOnlineSettings.LastUpdated),
                storeId: storeId);

            return settings;
        }

        #endregion
    }
}
