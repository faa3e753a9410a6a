// Stand-in for nopCommerce's Nop.Web.Framework and the Nop.Web admin pieces the plugin uses (controllers, models, filters, contexts), written from the plugin's calls.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    /// <summary>The signed-in customer (by email), else the host's administrator (first active customer in the Administrators role).</summary>
    public class WebWorkContext : IWorkContext
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;
        private readonly ILanguageService _languageService;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
        private Customer _cachedCustomer;
        private Language _cachedLanguage;

        #endregion

        #region Ctor

        public WebWorkContext(IHttpContextAccessor httpContextAccessor,
            ICustomerService customerService,
            ILanguageService languageService,
            IRepository<Customer> customerRepository,
            IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerService = customerService;
            _languageService = languageService;
            _customerRepository = customerRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
        }

        #endregion

        #region Methods

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;

            var identity = _httpContextAccessor.HttpContext?.User?.Identity;
            var customer = identity?.IsAuthenticated == true ? await _customerService.GetCustomerByEmailAsync(identity.Name) : null;
            // With nobody signed in and no active administrator, this gives null, and because the
            // cache check tests for null, the lookup runs again on the next call; nopCommerce's
            // work context instead creates a guest customer, so it never hands out null.
            customer ??= await (from c in _customerRepository.Table
                                join mapping in _customerRoleMappingRepository.Table on c.Id equals mapping.CustomerId
                                join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                                where c.Active && role.Active && role.SystemName == NopCustomerDefaults.AdministratorsRoleName
                                orderby c.Id
                                select c).FirstOrDefaultAsync();

            return _cachedCustomer = customer;
        }

        /// <summary>The first published language.</summary>
        public async Task<Language> GetWorkingLanguageAsync() =>
            _cachedLanguage ??= (await _languageService.GetAllLanguagesAsync()).FirstOrDefault();

        #endregion
    }

    /// <summary>The store whose Url host matches the request (else the first store); the admin store scope from the customer's attribute.</summary>
    public class WebStoreContext : IStoreContext
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly IGenericAttributeService _genericAttributeService;
        private Store _cachedStore;

        #endregion

        #region Ctor

        public WebStoreContext(IHttpContextAccessor httpContextAccessor,
            IStoreService storeService,
            IWorkContext workContext,
            IGenericAttributeService genericAttributeService)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
            _workContext = workContext;
            _genericAttributeService = genericAttributeService;
        }

        #endregion

        #region Methods

        public async Task<Store> GetCurrentStoreAsync()
        {
            if (_cachedStore != null)
                return _cachedStore;

            var stores = await _storeService.GetAllStoresAsync();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
            // With no stores this gives null, and nothing is cached, so the lookup runs again next
            // time; nopCommerce throws when no store can be loaded. The settings factory in
            // AddNopTypesFrom turns that null into store 0.
            return _cachedStore = stores.FirstOrDefault(store => host != null && Uri.TryCreate(store.Url, UriKind.Absolute, out var url)
                                                                 && url.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
                                  ?? stores.FirstOrDefault();
        }

        /// <summary>0 (all stores) unless there are several stores and the admin picked one.</summary>
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var stores = await _storeService.GetAllStoresAsync();
            if (stores.Count < 2)
                return 0;

            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer == null)
                return 0;

            var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
            return stores.Any(store => store.Id == storeId) ? storeId : 0;
        }

        #endregion
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
    {
        /// <summary>The request's base URL, else the current store's Url; ends with '/'.</summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            // useSsl is ignored: the scheme is the request's own, or whatever the store Url holds
            // when there is no request; nopCommerce builds an https or http location from useSsl
            // when it is given.
            var request = httpContextAccessor.HttpContext?.Request;
            var location = request != null
                ? $"{request.Scheme}://{request.Host}{request.PathBase}"
                : storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? string.Empty;

            return location.TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// Empty here; nopCommerce's base controller carries helper methods that subclasses can call
    /// there but not against this stub.
    /// </summary>
    public abstract class BaseController : Controller
    {
    }

    /// <summary>Selects the action only for a POSTed form holding one of the named fields (submit buttons).</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    using Nop.Web.Framework;
    using Nop.Web.Framework.Controllers;

    /// <summary>
    /// Carries only the admin area and antiforgery validation; nopCommerce's admin base controller
    /// also carries filters such as AuthorizeAdmin, so no admin check comes from this base here,
    /// and access rests on filters like CheckPermission on the action or controller.
    /// </summary>
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public abstract class BaseAdminController : BaseController
    {
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string OrderDetailsBlock => "admin_order_details_block";
        public static string OrderListButtons => "admin_order_list_buttons";
    }
}

namespace Nop.Web.Framework.Models
{
    /// <summary>
    /// Empty here; nopCommerce's BaseNopModel carries a CustomProperties dictionary, which models
    /// built on this stub do not have.
    /// </summary>
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>DataTables paging: Page = Start / Length + 1, PageSize = Length.</summary>
    public abstract record BaseSearchModel : BaseNopModel
    {
        protected BaseSearchModel()
        {
            Length = 10;
        }

        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length;
        public string AvailablePageSizes { get; set; }
        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }

        /// <summary>
        /// The defaults are fixed here (10 rows, "10, 15, 20, 50, 100"); nopCommerce's
        /// parameterless overload reads the page size and the choices from the admin area settings.
        /// Start is reset to 0, so Page is 1 afterwards.
        /// </summary>
        public void SetGridPageSize(int pageSize = 10, string availablePageSizes = null)
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes ?? "10, 15, 20, 50, 100";
        }
    }

    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>Fills the grid model: the data, the DataTables draw counter and the total count.</summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);

            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Answers 403 unless the current customer holds the permission.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            PermissionSystemName = permissionSystemName;
            Arguments = [permissionSystemName];
        }

        public string PermissionSystemName { get; }

        private sealed class CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService) : IAsyncAuthorizationFilter
        {
            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (!await permissionService.AuthorizeAsync(permissionSystemName))
                    context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }

    /// <summary>Sets the bool action argument to whether the form holds the named field.</summary>
    public class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formKeyName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[_actionParameterName] = request.HasFormContentType && request.Form.Keys.Any(key => key.Equals(_formKeyName));
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resource (the key when missing).</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>() is { } localizationService
                ? localizationService.GetResourceAsync(ResourceKey).GetAwaiter().GetResult()
                : ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Menu
{
    /// <summary>Present because the plugin imports this namespace.</summary>
    public static class NopMenuDefaults
    {
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, ISettingsModel =>
            AutoMapperConfiguration.Mapper.Map<TModel>(settings);

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings)
            where TSettings : class, ISettings where TModel : BaseNopModel, ISettingsModel =>
            AutoMapperConfiguration.Mapper.Map(model, settings);
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin system warnings are built; consumers add to SystemWarnings.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : BaseNopEntityModel
    {
    }
}
