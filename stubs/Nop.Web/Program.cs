// Stand-in for nopCommerce's web host (Nop.Web): does for the plugin what nopCommerce does (services, install, routes, schedule tasks, a few admin pages), and no more.
using Microsoft.Extensions.FileProviders;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Host;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

var databasePath = Path.Combine(builder.Environment.ContentRootPath, configuration["Host:DatabasePath"] ?? "App_Data/nop.db");
Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
builder.Services.AddNopStandIn($"Data Source={databasePath}", builder.Environment.ContentRootPath);

//plugins: found by their plugin.json under Plugins/ in the output folder
var pluginHost = new PluginHost(AppContext.BaseDirectory);
builder.Services.AddSingleton(pluginHost);
var mvc = builder.Services.AddControllersWithViews()
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)))
    .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
var startups = new List<INopStartup>();
foreach (var plugin in pluginHost.Plugins)
{
    mvc.ConfigureApplicationPartManager(manager =>
    {
        if (!manager.ApplicationParts.Any(part => part is Microsoft.AspNetCore.Mvc.ApplicationParts.AssemblyPart assemblyPart && assemblyPart.Assembly == plugin.Assembly))
            manager.ApplicationParts.Add(new Microsoft.AspNetCore.Mvc.ApplicationParts.AssemblyPart(plugin.Assembly));
    });
    builder.Services.AddNopTypesFrom(plugin.Assembly);
}
startups.AddRange(pluginHost.FindClasses<INopStartup>().Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order));
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, configuration);

if (configuration.GetValue("Host:SchedulerEnabled", true))
    builder.Services.AddHostedService<ScheduleTaskHostedService>();

var app = builder.Build();
EngineContext.Create(app.Services);

//the payment methods the host offers, and the plugins
var pluginsInfo = app.Services.GetRequiredService<PluginsInfo>();
foreach (var paymentMethod in configuration.GetSection("Host:PaymentMethods").GetChildren())
{
    pluginsInfo.PluginDescriptors.Add(new PluginDescriptor
    {
        Group = "Payments",
        SystemName = paymentMethod["SystemName"],
        FriendlyName = paymentMethod["FriendlyName"],
        Installed = true
    });
}
foreach (var plugin in pluginHost.Plugins)
    pluginsInfo.PluginDescriptors.Add(plugin.Descriptor);

//first start: database, store, administrator, English; seed; plugins installed or updated
using (var scope = app.Services.CreateScope())
using (EngineContext.Current.UseScope(scope.ServiceProvider))
{
    await HostDatabase.EnsureCreatedAsync(scope.ServiceProvider, configuration["Host:StoreUrl"] ?? "http://localhost:5000/");
    if (!string.IsNullOrEmpty(configuration["seed"]))
        await HostDatabase.SeedAsync(scope.ServiceProvider, configuration["seed"]);
    await pluginHost.StartAsync(scope.ServiceProvider);
}

foreach (var startup in startups)
    startup.Configure(app);

app.UseRouting();
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
foreach (var routeProvider in pluginHost.FindClasses<IRouteProvider>()
    .Select(type => (IRouteProvider)Activator.CreateInstance(type)).OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("default", "{controller=Plugin}/{action=List}/{id?}");

app.Run();

public partial class Program
{
}
