/*
 * Registers the plugin's services when the platform starts. The QuickBooks, state, order sync, log
 * and tax mapping services and TestDataPlugin get one instance per scope. The ZENDATRA debug
 * logger is one shared instance. No middleware is added.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Logger;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Infrastructure;

/// <summary>
/// Registers the plugin's services.
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IQuickBooksOnlineService, QuickBooksOnlineService>();
        services.AddScoped<IQuickBooksOnlineStateService, QuickBooksOnlineStateService>();
        services.AddScoped<IQuickBooksOrderSyncService, QuickBooksOrderSyncService>();
        services.AddScoped<IQuickBooksLogService, QuickBooksLogService>();
        services.AddScoped<IAdvancedTaxMappingService, AdvancedTaxMappingService>();
        services.AddScoped<TestDataPlugin>();
        // One logger instance serves all scopes; its semaphore is static as well, so file writes
        // stay serialised.
        services.AddSingleton<ZENDATRALogger>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startup classes run in ascending Order, so these registrations come after those of lower
    /// values.
    /// </summary>
    public int Order => 3000;
}
