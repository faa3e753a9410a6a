// Stand-in for nopCommerce's Nop.Core (base entity, paging, helpers, caching, configuration, engine, events), written from the plugin's calls.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core
{
    using Nop.Core.Domain.Customers;
    using Nop.Core.Domain.Stores;

    /// <summary>Base class for entities; Id is the identity key.</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        /// <summary>Pages <paramref name="source"/> in memory, or takes it as the page when <paramref name="totalCount"/> is given.</summary>
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            TotalPages = TotalCount / pageSize + (TotalCount % pageSize > 0 ? 1 : 0);
            PageSize = pageSize;
            PageIndex = pageIndex;
            AddRange(totalCount != null ? source : source.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
        public bool HasPreviousPage => PageIndex > 0;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;

            var pLen = postfix?.Length ?? 0;
            var result = str[..(maxLength - pLen)];
            return string.IsNullOrEmpty(postfix) ? result : result + postfix;
        }

        /// <summary>Converts a value to its stored (invariant) string form; lists are comma separated.</summary>
        public static string ToInvariantString(object value)
        {
            return value switch
            {
                null => string.Empty,
                string s => s,
                System.Collections.IEnumerable list => string.Join(",", list.Cast<object>()),
                _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
            };
        }

        /// <summary>Converts a stored string back to <paramref name="type"/>; false when it cannot.</summary>
        public static bool TryFromInvariantString(string value, Type type, out object result)
        {
            result = null;
            if (value == null)
                return false;
            if (type == typeof(string))
            {
                result = value;
                return true;
            }
            if (type == typeof(List<string>) || type == typeof(IList<string>))
            {
                result = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                return true;
            }
            var converter = TypeDescriptor.GetConverter(type);
            if (!converter.CanConvertFrom(typeof(string)) || !converter.IsValid(value))
                return false;
            result = converter.ConvertFromInvariantString(value);
            return true;
        }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Domain.Localization.Language> GetWorkingLanguageAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; } = new();

        /// <summary>Cache time in minutes.</summary>
        public int CacheTime { get; set; } = NopCachingDefaults.CacheTime;
    }

    public static class NopCachingDefaults
    {
        public static int CacheTime => 60;
    }

    public interface ICacheKeyService
    {
        CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public interface IStaticCacheManager : ICacheKeyService
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>In-memory static cache (a singleton).</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        /// <summary>
        /// Entries sit in this dictionary with their expiry and prefixes, keys matched
        /// case-insensitively, and an expired entry stays until it is overwritten or removed; nop's
        /// manager keeps entries in the ASP.NET Core memory cache, which evicts them itself.
        /// </summary>
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc, List<string> Prefixes)> _entries = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Id lists are joined with underscores in the order given, so ids 1,2 and 2,1 make
        /// different keys; nop sorts the ids and hashes the joined string.
        /// </summary>
        private static object KeyParameter(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            IEnumerable<int> ids => string.Join("_", ids),
            _ => parameter
        };

        public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            var key = cacheKeyParameters?.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, cacheKey.Key, cacheKeyParameters.Select(KeyParameter).ToArray())
                : cacheKey.Key;
            return new CacheKey(key, cacheKey.Prefixes.ToArray()) { CacheTime = cacheKey.CacheTime };
        }

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            var key = PrepareKey(cacheKey, cacheKeyParameters);
            key.CacheTime = NopCachingDefaults.CacheTime;
            return key;
        }

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
                return (T)entry.Value;

            var value = await acquire();
            if (key.CacheTime > 0)
                _entries[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes);
            return value;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            if (prefixParameters?.Length > 0)
                prefix = string.Format(CultureInfo.InvariantCulture, prefix, prefixParameters.Select(KeyParameter).ToArray());

            foreach (var (key, entry) in _entries)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || entry.Prefixes.Any(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    _entries.TryRemove(key, out _);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marker for settings classes (stored as Type.Property keys).</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface IEngine
    {
        T Resolve<T>(IServiceScope scope = null) where T : class;
        object Resolve(Type type, IServiceScope scope = null);

        /// <summary>Makes <paramref name="provider"/> the scope resolved from until disposed (work outside a request).</summary>
        IDisposable UseScope(IServiceProvider provider);
    }

    /// <summary>Resolves from the ambient scope, else the current request scope, else the root container.</summary>
    public class NopEngine : IEngine
    {
        private static readonly AsyncLocal<IServiceProvider> _ambient = new();
        private readonly IServiceProvider _root;

        public NopEngine(IServiceProvider root)
        {
            _root = root;
        }

        /// <summary>
        /// The ambient provider set by UseScope is tried right after an explicit scope and before
        /// the request scope; nop's engine has no ambient scope and goes from the given scope to
        /// the request scope, then to the root provider.
        /// </summary>
        private IServiceProvider GetProvider(IServiceScope scope) =>
            scope?.ServiceProvider
            ?? _ambient.Value
            ?? _root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
            ?? _root;

        public T Resolve<T>(IServiceScope scope = null) where T : class => (T)Resolve(typeof(T), scope);

        public object Resolve(Type type, IServiceScope scope = null) => GetProvider(scope).GetService(type);

        public IDisposable UseScope(IServiceProvider provider)
        {
            var previous = _ambient.Value;
            _ambient.Value = provider;
            return new Restore(() => _ambient.Value = previous);
        }

        private sealed class Restore(Action action) : IDisposable
        {
            public void Dispose() => action();
        }
    }

    public static class EngineContext
    {
        /// <summary>
        /// Null until Create runs; here Create takes the built root provider and replaces any
        /// earlier engine, while nop's Create takes no arguments and keeps an engine that already
        /// exists.
        /// </summary>
        public static IEngine Current { get; private set; }

        /// <summary>Creates the engine over the host's root service provider.</summary>
        public static IEngine Create(IServiceProvider serviceProvider) => Current = new NopEngine(serviceProvider);
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        string GetFileName(string path);
        bool FileExists(string filePath);
        void DeleteFile(string filePath);
        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    /// <summary>File provider rooted at the host's content root (a singleton).</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string contentRootPath)
        {
            _root = contentRootPath;
        }

        public string MapPath(string path)
        {
            path = path.Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(_root, path);
        }

        public string GetFileName(string path) => Path.GetFileName(path);

        public bool FileExists(string filePath) => File.Exists(filePath);

        public void DeleteFile(string filePath) => File.Delete(filePath);

        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    using AutoMapper;

    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }

    /// <summary>The AutoMapper configuration built from every registered IOrderedMapperProfile.</summary>
    public static class AutoMapperConfiguration
    {
        private static readonly List<Type> _profileTypes = new();
        private static IMapper _mapper;

        public static void AddProfiles(System.Reflection.Assembly assembly)
        {
            lock (_profileTypes)
            {
                _profileTypes.AddRange(assembly.GetTypes().Where(type => !type.IsAbstract
                    && typeof(Profile).IsAssignableFrom(type) && typeof(IOrderedMapperProfile).IsAssignableFrom(type)
                    && !_profileTypes.Contains(type)));
                _mapper = null;
            }
        }

        /// <summary>
        /// The mapper is built on first read from every profile type added so far, ordered by
        /// Order, and AddProfiles clears it so the next read rebuilds it; nop's mapper is instead
        /// set once through Init.
        /// </summary>
        public static IMapper Mapper
        {
            get
            {
                lock (_profileTypes)
                {
                    if (_mapper != null)
                        return _mapper;

                    var profiles = _profileTypes.Select(Activator.CreateInstance)
                        .OrderBy(profile => ((IOrderedMapperProfile)profile).Order).Cast<Profile>().ToList();
                    var config = new MapperConfiguration(cfg => cfg.AddProfiles(profiles));
                    return _mapper = config.CreateMapper();
                }
            }
        }
    }
}

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EntityInsertedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }
}

namespace Nop.Core.Http
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public static class NopHttpDefaults
    {
        public const string DefaultHttpClient = "default";
    }
}
