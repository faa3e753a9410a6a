// Stand-in for nopCommerce's service registration (what nop's startup does for a host), written for the stand-in host.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Web.Framework.Infrastructure
{
    public static class NopStandInServiceCollectionExtensions
    {
        /// <summary>Registers the nop stand-in services over the SQLite database (singletons: data provider, cache, file provider, plugins info, migrations).</summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, Func<IServiceProvider, string> connectionString, string contentRootPath)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton(provider => new NopDataProvider(connectionString(provider)));
            services.AddSingleton<IMigrationManager, MigrationManager>();
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRootPath));
            services.AddSingleton<PluginsInfo>();

            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped(typeof(IAttributeParser<,>), typeof(AttributeParser<,>));
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IWarehouseService, WarehouseService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IGiftCardService, GiftCardService>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<IScheduleTaskRunner, ScheduleTaskRunner>();

            // Only the assembly holding BaseEntity is scanned here, so another assembly's
            // settings, consumers and mapper profiles get registered only when AddNopTypesFrom is
            // called with that assembly; nopCommerce's startup finds them across all loaded
            // assemblies through its type finder.
            return services.AddNopTypesFrom(typeof(BaseEntity).Assembly);
        }

        /// <summary>
        /// Registers an assembly's ISettings types (scoped, loaded for the current store), its IConsumer&lt;T&gt;
        /// implementations (scoped) and its IOrderedMapperProfile AutoMapper profiles.
        /// </summary>
        public static IServiceCollection AddNopTypesFrom(this IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
            {
                if (typeof(ISettings).IsAssignableFrom(type))
                {
                    services.AddScoped(type, provider =>
                    {
                        var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
                        return provider.GetRequiredService<ISettingService>().LoadSettingAsync(type, storeId).GetAwaiter().GetResult();
                    });
                }

                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            }

            AutoMapperConfiguration.AddProfiles(assembly);
            return services;
        }
    }
}
