// Stand-in for nopCommerce's plugin loading and lifecycle (Nop.Web.Framework plugin manager): finds plugin.json files, installs, updates and uninstalls.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Data.Migrations;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Web.Host;

/// <summary>One plugin found under Plugins/: its descriptor, assembly and plugin class.</summary>
public class HostedPlugin
{
    public PluginDescriptor Descriptor { get; init; }
    public Assembly Assembly { get; init; }
    public Type PluginType { get; init; }

    /// <summary>Set once installed (GetConfigurationPageUrl of the plugin instance).</summary>
    public string ConfigurationPageUrl { get; set; }
}

/// <summary>The plugins of the host (a singleton) and their install, update and uninstall.</summary>
public class PluginHost
{
    private const string InstalledVersionKey = "host.installedplugin.";

    public PluginHost(string baseDirectory)
    {
        var folder = Path.Combine(baseDirectory, "Plugins");
        if (!Directory.Exists(folder))
            return;

        foreach (var file in Directory.GetFiles(folder, "plugin.json", SearchOption.AllDirectories))
        {
            var json = File.ReadAllText(file);
            var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(json);
            var assembly = Assembly.Load(Path.GetFileNameWithoutExtension((string)JObject.Parse(json)["FileName"]));
            var pluginType = assembly.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);
            Plugins.Add(new HostedPlugin { Descriptor = descriptor, Assembly = assembly, PluginType = pluginType });
        }
    }

    public List<HostedPlugin> Plugins { get; } = new();

    public HostedPlugin Get(string systemName) => Plugins.FirstOrDefault(plugin => plugin.Descriptor.SystemName == systemName);

    /// <summary>The concrete classes of the plugin assemblies that implement <typeparamref name="T"/>.</summary>
    public IEnumerable<Type> FindClasses<T>() => Plugins.SelectMany(plugin => plugin.Assembly.GetTypes())
        .Where(type => type.IsClass && !type.IsAbstract && typeof(T).IsAssignableFrom(type));

    /// <summary>The plugin class built through DI, with its descriptor.</summary>
    public IPlugin CreateInstance(HostedPlugin plugin, IServiceProvider services)
    {
        var instance = (IPlugin)ActivatorUtilities.CreateInstance(services, plugin.PluginType);
        instance.PluginDescriptor = plugin.Descriptor;
        return instance;
    }

    /// <summary>Reads the installed versions, installs what is new, updates what has a newer plugin.json version.</summary>
    public async Task StartAsync(IServiceProvider services)
    {
        var settingService = services.GetRequiredService<ISettingService>();
        foreach (var plugin in Plugins)
        {
            var installedVersion = await settingService.GetSettingByKeyAsync<string>(InstalledVersionKey + plugin.Descriptor.SystemName);
            if (string.IsNullOrEmpty(installedVersion))
            {
                await InstallAsync(plugin, services);
                continue;
            }

            plugin.Descriptor.Installed = true;
            if (Version.Parse(installedVersion) < Version.Parse(plugin.Descriptor.Version))
            {
                services.GetRequiredService<IMigrationManager>().ApplyUpMigrations(plugin.Assembly);
                await CreateInstance(plugin, services).UpdateAsync(installedVersion, plugin.Descriptor.Version);
                await settingService.SetSettingAsync(InstalledVersionKey + plugin.Descriptor.SystemName, plugin.Descriptor.Version);
            }
            plugin.ConfigurationPageUrl = CreateInstance(plugin, services).GetConfigurationPageUrl();
        }
    }

    /// <summary>Migrations up, then the plugin's InstallAsync, then marks it installed.</summary>
    public async Task InstallAsync(HostedPlugin plugin, IServiceProvider services)
    {
        services.GetRequiredService<IMigrationManager>().ApplyUpMigrations(plugin.Assembly);
        var instance = CreateInstance(plugin, services);
        await instance.InstallAsync();
        await services.GetRequiredService<ISettingService>().SetSettingAsync(InstalledVersionKey + plugin.Descriptor.SystemName, plugin.Descriptor.Version);
        plugin.Descriptor.Installed = true;
        plugin.ConfigurationPageUrl = instance.GetConfigurationPageUrl();
    }

    /// <summary>The plugin's UninstallAsync, then its migrations down, then marks it not installed.</summary>
    public async Task UninstallAsync(HostedPlugin plugin, IServiceProvider services)
    {
        await CreateInstance(plugin, services).UninstallAsync();
        services.GetRequiredService<IMigrationManager>().ApplyDownMigrations(plugin.Assembly);
        await services.GetRequiredService<ISettingService>().SetSettingAsync(InstalledVersionKey + plugin.Descriptor.SystemName, string.Empty);
        plugin.Descriptor.Installed = false;
        plugin.ConfigurationPageUrl = null;
    }

    /// <summary>The view component types of the installed, active widget plugins for a zone (as nop's widget plugin manager).</summary>
    public async Task<IList<Type>> GetWidgetViewComponentsAsync(string widgetZone, IServiceProvider services)
    {
        var widgetSettings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<Nop.Core.Domain.Cms.WidgetSettings>();
        var result = new List<Type>();
        foreach (var plugin in Plugins.Where(plugin => plugin.Descriptor.Installed
            && typeof(IWidgetPlugin).IsAssignableFrom(plugin.PluginType)
            && widgetSettings.ActiveWidgetSystemNames.Contains(plugin.Descriptor.SystemName)))
        {
            var widget = (IWidgetPlugin)CreateInstance(plugin, services);
            if ((await widget.GetWidgetZonesAsync()).Contains(widgetZone))
                result.Add(widget.GetWidgetViewComponent(widgetZone));
        }
        return result;
    }
}
