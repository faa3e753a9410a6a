/*
 * Tests install, uninstall, system warnings and the version update by pressing the host's
 * plugin-list buttons and reading the database directly. The install test seeds legacy order
 * markers as generic attributes before installing, then checks they became order sync rows. The
 * uninstall test checks that the plugin's tables, resources, tasks, settings and admin-page
 * attributes are gone, and reinstalls in a finally block so the shared fixture ends installed.
 * UpdateTests writes settings the way version 2.00 left them, starts a second host on the same
 * database file, and checks the upgraded values.
 */
using LinqToDB.Data;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

public class LifecycleTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public LifecycleTests(HostFixture host) => _host = host;

    /// <summary>Presses Install or Uninstall on the host's plugin list.</summary>
    internal static async Task PluginListAsync(HostFixture host, string action) =>
        (await host.SubmitAsync("/Admin/Plugin/List", $"form[action='/Admin/Plugin/{action}']", null)).EnsureSuccessStatusCode();

    /// <summary>Names of the plugin's tables and indexes in the database.</summary>
    internal static Task<List<string>> SchemaAsync(HostFixture host) => host.InScopeAsync(provider =>
    {
        // Asks SQLite's catalogue for every table and index whose name contains the plugin's
        // prefix.
        using var db = provider.GetRequiredService<NopDataProvider>().CreateDataConnection();
        return Task.FromResult(db.Query<string>("select name from sqlite_master where name like '%ZENDATRA_QBO%'").ToList());
    });

    internal static Task<T> SettingsAsync<T>(HostFixture host, Func<ISettingService, Task<T>> read) =>
        host.InScopeAsync(provider => read(provider.GetRequiredService<ISettingService>()));

    /// <summary>
    /// Writes an order marker as a generic attribute in store 1, the form the install backfill
    /// reads.
    /// </summary>
    private Task MarkAsync(int orderId, string key, string value) =>
        _host.InsertAsync(new GenericAttribute { EntityId = orderId, KeyGroup = "Order", Key = key, Value = value, StoreId = 1 });

    [Fact]
    public async Task Install_FromPluginList_CreatesSchemaSettingsTasksAndBackfillsLegacyMarkers()
    {
        // Uninstalls first, so the markers below exist before Install runs.
        await PluginListAsync(_host, "Uninstall");
        var invoiced = await _host.CreateOrderAsync(lines: ("LC-1", 10m, 1));
        var untyped = await _host.CreateOrderAsync(lines: ("LC-1", 10m, 1));
        await MarkAsync(invoiced.Id, QuickBooksOnlineDefaults.OrderSalesOrderIdAttribute, "101");
        await MarkAsync(invoiced.Id, QuickBooksOnlineDefaults.OrderInvoiceIdAttribute, "101");
        await MarkAsync(invoiced.Id, QuickBooksOnlineDefaults.OrderPaymentIdAttribute, "55");
        await MarkAsync(invoiced.Id, QuickBooksOnlineDefaults.OrderConnectionKeyAttribute, "9130|sandbox");
        await MarkAsync(untyped.Id, QuickBooksOnlineDefaults.OrderSalesOrderIdAttribute, "202");
        var prefixed = await _host.CreateOrderAsync(lines: ("LC-1", 10m, 1));
        // Adds three keys built from the sales-order attribute: the bare key, one with the
        // sales-receipt suffix and one with the connection-key suffix. The key ending in "Key"
        // gets the connection string; the others get 303.
        foreach (var key in new[] { "", "-" + QuickBooksOnlineDefaults.OrderSalesReceiptIdAttribute, "-" + QuickBooksOnlineDefaults.OrderConnectionKeyAttribute })
            await MarkAsync(prefixed.Id, QuickBooksOnlineDefaults.OrderSalesOrderIdAttribute + key, key.EndsWith("Key") ? "9130|sandbox" : "303");

        await PluginListAsync(_host, "Install");

        Assert.Equal(11, (await SchemaAsync(_host)).Count); //4 tables, 7 indexes
        var settings = await SettingsAsync(_host, service => service.LoadSettingAsync<QuickBooksOnlineSettings>());
        // Install must leave the plugin enabled, at version 205, with 5 upload attempts and 30 log
        // days.
        Assert.Equal((true, 205, 5, 30), (settings.Enabled, settings.Version, settings.MaxUploadAttempts, settings.LogRetentionDays));
        var tasks = (await _host.AllAsync<ScheduleTask>()).Select(task => task.Type).ToList();
        Assert.Contains(QuickBooksOnlineDefaults.TaskType, tasks);
        Assert.Contains(QuickBooksOnlineDefaults.PriceQuantityTaskType, tasks);
        var rows = await _host.AllAsync<QuickBooksOrderSync>();
        var invoice = Assert.Single(rows, row => row.OrderId == invoiced.Id);
        // The order with sales-order, invoice, payment and connection markers becomes one row:
        // typed Invoice, document 101, payment 55 Created, with its connection key and Uploaded
        // status.
        Assert.Equal((QuickBooksDesctination.Invoice, "101", "55", QuickBooksPaymentStatus.Created, "9130|sandbox", QuickBooksSyncStatus.Uploaded),
            (invoice.SalesDocumentType.Value, invoice.SalesDocumentId, invoice.PaymentId, invoice.PaymentStatus, invoice.ConnectionKey, invoice.Status));
        var marker = Assert.Single(rows, row => row.OrderId == untyped.Id);
        // A sales-order id without a type marker keeps id 202 and gets no document type.
        Assert.Equal(("202", null), (marker.SalesDocumentId, marker.SalesDocumentType));
        var receipt = Assert.Single(rows, row => row.OrderId == prefixed.Id);
        // The prefixed keys become a SalesReceipt row with document 303 and the connection key.
        Assert.Equal((QuickBooksDesctination.SalesReceipt, "303", "9130|sandbox"), (receipt.SalesDocumentType, receipt.SalesDocumentId, receipt.ConnectionKey));
        // A state row with the value "True" records that the backfill finished.
        Assert.Contains(await _host.AllAsync<QuickBooksOnlineState>(), state => state.Name == QuickBooksOnlineDefaults.StateOrderSyncBackfillCompleted && state.Value == "True");
    }

    [Fact]
    public async Task Uninstall_FromPluginList_RemovesResourcesTasksWidgetSettingsPreferencesAndTables()
    {
        // Adds a customer preference with the admin-page prefix, so its removal by uninstall can
        // be checked.
        await _host.InsertAsync(new GenericAttribute { EntityId = 1, KeyGroup = "Customer", Key = QuickBooksOnlineDefaults.HideOrderBlockAttribute, Value = "True" });
        await PluginListAsync(_host, "Uninstall");
        try
        {
            Assert.Empty(await SchemaAsync(_host));
            Assert.DoesNotContain(await _host.AllAsync<LocaleStringResource>(), resource => resource.ResourceName.Contains("QBO") || resource.ResourceName.Contains("MelveVo"));
            Assert.DoesNotContain(await _host.AllAsync<ScheduleTask>(), task => task.Type.StartsWith("MelveVo."));
            Assert.DoesNotContain(await _host.AllAsync<Setting>(), setting => setting.Name.StartsWith("quickbooksonlinesettings.") || setting.Value?.Contains(PluginLog.SystemName) == true);
            Assert.DoesNotContain(await _host.AllAsync<GenericAttribute>(), attribute => attribute.Key.StartsWith(QuickBooksOnlineDefaults.AdminPageAttributePrefix));
        }
        finally
        {
            // Reinstalls even when an assertion fails, so later tests in this fixture find the
            // plugin installed.
            await PluginListAsync(_host, "Install");
        }
    }

    [Fact]
    public async Task SystemWarnings_ShowTheLicenceRefusalUnderThePluginName()
    {
        var refusal = await _host.InScopeAsync(provider => provider.GetRequiredService<TestDataPlugin>().GetMessageAboutLicenceAsync());
        // The warnings page shows the refusal as "{system name}: {message}".
        Assert.Contains($"{PluginLog.SystemName}: {refusal}", await _host.GetAsync("/Admin/Common/Warnings"));
    }
}

public class UpdateTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public UpdateTests(HostFixture host) => _host = host;

    /// <summary>A second host started on the database of another (a restart after the plugin was replaced).</summary>
    private sealed class SameDatabase(string path) : HostFixture
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.UseSetting("Host:DatabasePath", path);
        }
    }

    [Fact]
    public async Task Restart_AfterAnOlderVersionWasInstalled_RunsUpdateTo205()
    {
        // An order with a legacy sales-order marker, which the update must turn into a sync row.
        var order = await _host.CreateOrderAsync(lines: ("UP-1", 5m, 1));
        await _host.InsertAsync(new GenericAttribute { EntityId = order.Id, KeyGroup = "Order", Key = QuickBooksOnlineDefaults.OrderSalesOrderIdAttribute, Value = "303", StoreId = 1 });
        // Lowers the recorded installed version to 2.00 and writes older setting values, including
        // a store 1 price markup of 15.
        await SettingsAsync(_host, async service =>
        {
            //the database as version 2.00 of the plugin left it
            await service.SetSettingAsync("host.installedplugin." + PluginLog.SystemName, "2.00");
            await service.SetSettingAsync("QuickBooksOnlineSettings.Version", 200);
            await service.SetSettingAsync("QuickBooksOnlineSettings.LogMode", IntegrationLogMode.Errors);
            await service.SetSettingAsync("QuickBooksOnlineSettings.LogRetentionDays", 7);
            await service.SetSettingAsync("QuickBooksOnlineSettings.PriceMarkup", 15m, 1);
            return true;
        });

        // The path is read from the first host's configuration, so both hosts use one database
        // file. The second host is disposed at the end of the test.
        using var restarted = new SameDatabase(_host.Services.GetRequiredService<IConfiguration>()["Host:DatabasePath"]);
        var settings = await SettingsAsync(restarted, service => service.LoadSettingAsync<QuickBooksOnlineSettings>(1));
        // After the restart, version is 205, LogMode is All, retention is 30, and store 1's markup
        // reads 0 instead of the 15 written above.
        Assert.Equal((205, IntegrationLogMode.All, 30, 0m), (settings.Version, settings.LogMode, settings.LogRetentionDays, settings.PriceMarkup));
        // The recorded installed version moves from "2.00" to "2.05".
        Assert.Equal("2.05", await SettingsAsync(restarted, service => service.GetSettingByKeyAsync<string>("host.installedplugin." + PluginLog.SystemName)));
        Assert.Contains(await restarted.AllAsync<QuickBooksOrderSync>(), row => row.OrderId == order.Id && row.SalesDocumentId == "303");
    }

    /// <summary>
    /// Reuses LifecycleTests' helper, so settings are read inside the given host's scope.
    /// </summary>
    private static Task<T> SettingsAsync<T>(HostFixture host, Func<ISettingService, Task<T>> read) => LifecycleTests.SettingsAsync(host, read);
}
