// Stand-in for nopCommerce's web host (Nop.Web): does for the plugin what nopCommerce does (services, install, routes, schedule tasks, a few admin pages), and no more.
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Web.Framework;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Host;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

//the database path is read when first used, so that configuration added later (tests) applies
builder.Services.AddNopStandIn(provider => ConnectionString(provider.GetRequiredService<IConfiguration>(), builder.Environment), builder.Environment.ContentRootPath);

//plugins: found by their plugin.json under Plugins/ in the output folder
var pluginHost = new PluginHost(AppContext.BaseDirectory);
builder.Services.AddSingleton(pluginHost);
var mvc = builder.Services.AddControllersWithViews()
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)))
    .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
foreach (var plugin in pluginHost.Plugins)
{
    //controllers and view components (application part), settings, consumers, mapper profiles
    mvc.ConfigureApplicationPartManager(manager =>
    {
        if (!manager.ApplicationParts.Any(part => part is AssemblyPart assemblyPart && assemblyPart.Assembly == plugin.Assembly))
            manager.ApplicationParts.Add(new AssemblyPart(plugin.Assembly));
    });
    builder.Services.AddNopTypesFrom(plugin.Assembly);
}
var startups = pluginHost.FindClasses<INopStartup>().Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, configuration);

builder.Services.AddHostedService<ScheduleTaskHostedService>();

var app = builder.Build();
EngineContext.Create(app.Services);

//the payment methods the host offers, and the plugins
var pluginsInfo = app.Services.GetRequiredService<PluginsInfo>();
foreach (var paymentMethod in app.Configuration.GetSection("Host:PaymentMethods").GetChildren())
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
    await HostDatabase.EnsureCreatedAsync(scope.ServiceProvider, app.Configuration["Host:StoreUrl"] ?? "http://localhost:5000/");
    if (!string.IsNullOrEmpty(app.Configuration["seed"]))
        await HostDatabase.SeedAsync(scope.ServiceProvider, app.Configuration["seed"]);
    await pluginHost.StartAsync(scope.ServiceProvider);
}

foreach (var startup in startups)
    startup.Configure(app);

app.UseRouting();
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
foreach (var routeProvider in pluginHost.FindClasses<IRouteProvider>()
    .Select(type => (IRouteProvider)Activator.CreateInstance(type)).OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("default", "{controller=Plugin}/{action=List}/{id?}", new { area = AreaNames.ADMIN });

app.Run();

public partial class Program
{
    /// <summary>SQLite connection string for Host:DatabasePath (relative to the content root); creates its folder.</summary>
    private static string ConnectionString(IConfiguration configuration, IWebHostEnvironment environment)
    {
        var path = Path.Combine(environment.ContentRootPath, configuration["Host:DatabasePath"] ?? "App_Data/nop.db");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return $"Data Source={path}";
    }
}
