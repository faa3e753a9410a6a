// Stand-in for nopCommerce's Nop.Services common services (generic attributes, customers, directory, stores, localization, logging, messages, security, events), written from the plugin's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace Nop.Services
{
    public static class Extensions
    {
        /// <summary>One item per enum value: Value is its number, Text its localized name.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true, int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var id = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(id) == true)
                    continue;
                items.Add(new SelectListItem
                {
                    Value = id.ToString(),
                    Text = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString()
                });
            }

            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
                markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Attributes keyed by entity type name (KeyGroup), entity id, key and store; saving null or empty deletes.</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        private async Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            var attributes = await _genericAttributeRepository.Table
                .Where(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup && attribute.StoreId == storeId)
                .ToListAsync();
            return attributes.FirstOrDefault(attribute => attribute.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var attribute = await FindAsync(entity, key, storeId);
            return attribute != null && CommonHelper.TryFromInvariantString(attribute.Value, typeof(TPropType), out var value)
                ? (TPropType)value
                : defaultValue;
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var valueStr = CommonHelper.ToInvariantString(value);
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute != null)
            {
                if (string.IsNullOrWhiteSpace(valueStr))
                {
                    await _genericAttributeRepository.DeleteAsync(attribute);
                }
                else
                {
                    attribute.Value = valueStr;
                    await _genericAttributeRepository.UpdateAsync(attribute);
                }
            }
            else if (!string.IsNullOrWhiteSpace(valueStr))
            {
                await _genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = valueStr,
                    StoreId = storeId
                });
            }
        }
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService(IRepository<Address> addressRepository) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);
    }
}

namespace Nop.Services.Customers
{
    public static class NopCustomerDefaults
    {
        public static string AdministratorsRoleName => "Administrators";

        /// <summary>Customer attribute holding the store chosen as the admin area's store scope.</summary>
        public static string AdminAreaStoreScopeConfigurationAttribute => "AdminAreaStoreScopeConfiguration";
    }

    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName);
        Task<bool> IsAdminAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;

        public CustomerService(IRepository<Customer> customerRepository,
            IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
        {
            _customerRepository = customerRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public async Task<Customer> GetCustomerByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;

            email = email.Trim();
            return await _customerRepository.Table.OrderBy(customer => customer.Id).FirstOrDefaultAsync(customer => customer.Email == email);
        }

        public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName)
        {
            ArgumentNullException.ThrowIfNull(customer);

            return await (from mapping in _customerRoleMappingRepository.Table
                          join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                          where mapping.CustomerId == customer.Id && role.Active && role.SystemName == customerRoleSystemName
                          select role).CountAsync() > 0;
        }

        public Task<bool> IsAdminAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
    }

    public class CountryService(IRepository<Country> countryRepository) : ICountryService
    {
        public Task<Country> GetCountryByIdAsync(int countryId) => countryRepository.GetByIdAsync(countryId);

        /// <summary>
        /// The stub ignores languageId and sorts by the stored Name. nopCommerce sorts by the name
        /// localized into that language when a language id above zero is given.
        /// </summary>
        public async Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
            await countryRepository.Table.Where(country => showHidden || country.Published)
                .OrderBy(country => country.DisplayOrder).ThenBy(country => country.Name).ToListAsync();
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
    }

    public class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => stateProvinceRepository.GetByIdAsync(stateProvinceId);

        /// <summary>
        /// The stub ignores languageId and sorts by the stored Name. nopCommerce sorts by the name
        /// localized into that language when a language id above zero is given.
        /// </summary>
        public async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
            await stateProvinceRepository.Table.Where(state => state.CountryId == countryId && (showHidden || state.Published))
                .OrderBy(state => state.DisplayOrder).ThenBy(state => state.Name).ToListAsync();
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService(IRepository<Store> storeRepository) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);

        public async Task<IList<Store>> GetAllStoresAsync() =>
            await storeRepository.Table.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).ToListAsync();
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>The user's time zone is UTC.</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        /// <summary>
        /// The stub always converts into UTC, whatever the customer's or store's settings;
        /// nopCommerce converts into the current user's configured time zone.
        /// </summary>
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
            Task.FromResult(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, sourceDateTimeKind), TimeZoneInfo.Utc));
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public class LanguageService(IRepository<Language> languageRepository) : ILanguageService
    {
        public Task<Language> GetLanguageByIdAsync(int languageId) => languageRepository.GetByIdAsync(languageId);

        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) =>
            await languageRepository.Table.Where(language => showHidden || language.Published)
                .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToListAsync();
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(Dictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
    }

    /// <summary>Locale string resources per language (names case-insensitive), cached per language.</summary>
    public class LocalizationService : ILocalizationService
    {
        #region Fields

        private static readonly CacheKey _resourcesCacheKey = new("Nop.lsr.all.{0}", "Nop.lsr.");

        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly ILanguageService _languageService;
        private readonly IWorkContext _workContext;
        private readonly IStaticCacheManager _staticCacheManager;

        #endregion

        #region Ctor

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository,
            ILanguageService languageService,
            IWorkContext workContext,
            IStaticCacheManager staticCacheManager)
        {
            _resourceRepository = resourceRepository;
            _languageService = languageService;
            _workContext = workContext;
            _staticCacheManager = staticCacheManager;
        }

        #endregion

        #region Utilities

        private async Task<Dictionary<string, string>> GetAllResourceValuesAsync(int languageId) =>
            await _staticCacheManager.GetAsync(_staticCacheManager.PrepareKeyForDefaultCache(_resourcesCacheKey, languageId), async () =>
                (await _resourceRepository.Table.Where(resource => resource.LanguageId == languageId).ToListAsync())
                .GroupBy(resource => resource.ResourceName.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.Last().ResourceValue));

        private async Task<int> GetWorkingLanguageIdAsync() => (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;

        #endregion

        #region Methods

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, await GetWorkingLanguageIdAsync());

        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            resourceKey = (resourceKey ?? string.Empty).Trim();
            var resources = await GetAllResourceValuesAsync(languageId);
            if (resources.TryGetValue(resourceKey.ToLowerInvariant(), out var value))
                return value;

            // The stub ignores logIfNotFound, so a missing resource is never logged. nopCommerce
            // writes a warning to the log when that flag is set and the key is not found.
            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;

            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        /// <summary>Resource "Enums.{enum full name}.{value}", else the value's name.</summary>
        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An Enumeration type is required.", nameof(enumValue));

            var result = await GetResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}", languageId ?? await GetWorkingLanguageIdAsync(), false, string.Empty, true);
            return string.IsNullOrEmpty(result) ? enumValue.ToString() : result;
        }

        public async Task AddOrUpdateLocaleResourceAsync(Dictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue
                ? [languageId.Value]
                : (await _languageService.GetAllLanguagesAsync(true)).Select(language => language.Id).ToList();

            foreach (var id in languageIds)
            {
                var existing = (await _resourceRepository.Table.Where(resource => resource.LanguageId == id).ToListAsync())
                    .GroupBy(resource => resource.ResourceName.ToLowerInvariant())
                    .ToDictionary(group => group.Key, group => group.First());

                var inserts = new List<LocaleStringResource>();
                foreach (var (name, value) in resources)
                {
                    if (existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                    {
                        if (resource.ResourceValue == value)
                            continue;
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource, false);
                    }
                    else
                    {
                        inserts.Add(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                    }
                }

                if (inserts.Any())
                    await _resourceRepository.InsertAsync(inserts, false);
            }

            await _staticCacheManager.RemoveByPrefixAsync("Nop.lsr.");
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var names = resourceNames.Select(name => name.ToLowerInvariant()).ToList();
            await _resourceRepository.DeleteAsync(resource => names.Contains(resource.ResourceName.ToLower())
                                                              && (!languageId.HasValue || resource.LanguageId == languageId.Value));
            await _staticCacheManager.RemoveByPrefixAsync("Nop.lsr.");
        }

        #endregion
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>Writes log rows into the Log table.</summary>
    public class DefaultLogger(IRepository<Log> logRepository) : ILogger
    {
        public async Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            await logRepository.InsertAsync(new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            }, false);
        }

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? string.Empty, customer);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; } = true;
    }

    public static class NopMessageDefaults
    {
        /// <summary>TempData key of the pending notifications (a JSON list of NotifyData).</summary>
        public static string NotificationListKey => "NotificationList";
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception, bool logException = true);
    }

    /// <summary>Keeps notifications in TempData for the next rendered page.</summary>
    public class NotificationService : INotificationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;
        private readonly ILogger _logger;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory, ILogger logger)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
            _logger = logger;
        }

        private void PrepareTempData(NotifyType type, string message, bool encode)
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
                return;

            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var messages = tempData[NopMessageDefaults.NotificationListKey] is string json
                ? JsonConvert.DeserializeObject<List<NotifyData>>(json)
                : new List<NotifyData>();
            messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[NopMessageDefaults.NotificationListKey] = JsonConvert.SerializeObject(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message, encode);

        public void ErrorNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Error, message, encode);

        public async Task ErrorNotificationAsync(Exception exception, bool logException = true)
        {
            if (exception == null)
                return;

            if (logException)
                await _logger.ErrorAsync(exception.Message, exception);

            ErrorNotification(exception.Message);
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
        }

        public static class Orders
        {
            public const string ORDERS_VIEW = "Orders.OrdersView";
            public const string ORDERS_CREATE_EDIT_DELETE = "Orders.OrdersCreateEditDelete";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>The administrator (a customer in the Administrators role) holds every permission.</summary>
    public class PermissionService(IWorkContext workContext, ICustomerService customerService) : IPermissionService
    {
        /// <summary>
        /// The stub grants any non-empty permission name to a current customer in the
        /// Administrators role and denies it to everyone else. nopCommerce checks the permission
        /// records mapped to the customer's roles.
        /// </summary>
        public async Task<bool> AuthorizeAsync(string permissionSystemName)
        {
            if (string.IsNullOrEmpty(permissionSystemName))
                return false;

            var customer = await workContext.GetCurrentCustomerAsync();
            return customer != null && await customerService.IsAdminAsync(customer);
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>Calls every registered IConsumer&lt;T&gt;; a failing consumer is logged and the others still run.</summary>
    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.Discounts
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public static class NopDiscountDefaults
    {
    }
}

namespace Nop.Services.Media
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public static class NopMediaDefaults
    {
    }
}

namespace Nop.Services.Tasks
{
    /// <summary>Present because the plugin imports this (pre-4.5 schedule task) namespace.</summary>
    public static class NopTaskDefaults
    {
    }
}
