// Stand-in for nopCommerce's Nop.Services plugins, payments, widgets and schedule tasks, written from the plugin's calls.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    /// <summary>A plugin's description (plugin.json fields) and whether it is installed.</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string Description { get; set; }

        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public interface IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        Task<IList<TPlugin>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);
    }

    /// <summary>The host's plugins: it adds their descriptors and sets Installed (a singleton).</summary>
    public class PluginsInfo
    {
        public IList<PluginDescriptor> PluginDescriptors { get; } = new List<PluginDescriptor>();
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null) where TPlugin : class, IPlugin;

        Task<IEnumerable<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null) where TPlugin : class, IPlugin;
    }

    public class PluginService(PluginsInfo pluginsInfo) : IPluginService
    {
        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode, customer, storeId, group))
            .FirstOrDefault(descriptor => descriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// The stub ignores customer and storeId and lists only the descriptors the host put into
        /// PluginsInfo. nopCommerce loads plugins from their assemblies and also drops those
        /// limited to other customer roles or stores.
        /// </summary>
        public Task<IEnumerable<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null) where TPlugin : class, IPlugin
        {
            var descriptors = pluginsInfo.PluginDescriptors
                .Where(descriptor => loadMode == LoadPluginsMode.All
                                     || (loadMode == LoadPluginsMode.InstalledOnly) == descriptor.Installed)
                .Where(descriptor => string.IsNullOrEmpty(group) || group.Equals(descriptor.Group, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(descriptor => descriptor.Group).ThenBy(descriptor => descriptor.DisplayOrder)
                .ToList();

            return Task.FromResult<IEnumerable<PluginDescriptor>>(descriptors);
        }
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentMethod : IPlugin
    {
    }

    public interface IPaymentPluginManager : IPluginManager<IPaymentMethod>
    {
    }

    /// <summary>The installed payment methods the host described (plugins of group "Payments").</summary>
    public class PaymentPluginManager(IPluginService pluginService) : IPaymentPluginManager
    {
        /// <summary>
        /// The stub returns placeholder objects that carry only the descriptor and keep
        /// BasePlugin's members, which do nothing. nopCommerce returns the payment plugin instances
        /// themselves.
        /// </summary>
        public async Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
            (await pluginService.GetPluginDescriptorsAsync<IPaymentMethod>(LoadPluginsMode.InstalledOnly, customer, storeId, "Payments"))
            .Select(descriptor => (IPaymentMethod)new DescribedPaymentMethod { PluginDescriptor = descriptor })
            .ToList();

        /// <summary>A payment method known by its descriptor only.</summary>
        private sealed class DescribedPaymentMethod : BasePlugin, IPaymentMethod
        {
        }
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
    {
        public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return null;

            type = type.Trim();
            return await taskRepository.Table.OrderByDescending(task => task.Id).FirstOrDefaultAsync(task => task.Type == type);
        }

        /// <summary>Enabled tasks, or all with <paramref name="showHidden"/>.</summary>
        public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
            await taskRepository.Table.Where(task => showHidden || task.Enabled).OrderByDescending(task => task.Seconds).ToListAsync();

        public Task InsertTaskAsync(ScheduleTask task) => taskRepository.InsertAsync(task, false);

        public Task UpdateTaskAsync(ScheduleTask task) => taskRepository.UpdateAsync(task, false);

        public Task DeleteTaskAsync(ScheduleTask task) => taskRepository.DeleteAsync(task, false);
    }

    public interface IScheduleTaskRunner
    {
        Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false, bool ensureRunOncePerPeriod = true);
    }

    /// <summary>Finds the task class by its type name, builds it through DI in a new scope and runs it, recording the run on the task.</summary>
    public class ScheduleTaskRunner(IServiceScopeFactory serviceScopeFactory, IScheduleTaskService scheduleTaskService, ILogger logger) : IScheduleTaskRunner
    {
        private static Type FindType(string typeName) =>
            Type.GetType(typeName)
            ?? AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic)
                .Select(assembly => assembly.GetType(typeName)).FirstOrDefault(type => type != null);

        public async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false, bool ensureRunOncePerPeriod = true)
        {
            ArgumentNullException.ThrowIfNull(scheduleTask);

            if (!scheduleTask.Enabled && !forceRun)
                return;

            if (ensureRunOncePerPeriod && scheduleTask.LastStartUtc.HasValue
                && (DateTime.UtcNow - scheduleTask.LastStartUtc.Value).TotalSeconds < scheduleTask.Seconds)
                return;

            try
            {
                var type = FindType(scheduleTask.Type) ?? throw new NopException($"Schedule task ({scheduleTask.Type}) cannot be found");

                scheduleTask.LastStartUtc = DateTime.UtcNow;
                await scheduleTaskService.UpdateTaskAsync(scheduleTask);

                using var scope = serviceScopeFactory.CreateScope();
                using var ambient = EngineContext.Current?.UseScope(scope.ServiceProvider);
                var task = (IScheduleTask)(scope.ServiceProvider.GetService(type) ?? ActivatorUtilities.CreateInstance(scope.ServiceProvider, type));
                await task.ExecuteAsync();

                scheduleTask.LastEndUtc = scheduleTask.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                if (scheduleTask.StopOnError)
                    scheduleTask.Enabled = false;
                scheduleTask.LastEndUtc = DateTime.UtcNow;

                await logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
                if (throwException)
                    throw;
            }
            finally
            {
                await scheduleTaskService.UpdateTaskAsync(scheduleTask);
            }
        }
    }
}
