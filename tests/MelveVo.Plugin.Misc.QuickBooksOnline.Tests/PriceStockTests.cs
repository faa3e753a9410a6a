/*
 * Runs the price and quantity scheduled task through the host's task runner with three stores.
 * Stores 1 and 2 share the default connection, while store 3 gets a realm id setting of its own.
 * The test checks the licence refusals written to the host log, the stock configuration warning in
 * the plugin log, and that no stock price entry is written.
 */
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

public class PriceStockTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public PriceStockTests(HostFixture host) => _host = host;

    [Fact]
    public async Task PriceQuantityTask_RunByTheHost_WarnsOfStoresOnOneConnectionAndStopsAtTheLicenceCheck()
    {
        await _host.ConnectAsync();
        // The second store has no settings of its own, so it stays on the first store's
        // connection.
        await _host.InsertAsync(new Store { Name = "Second store", Url = "http://localhost/second/", DisplayOrder = 2 });
        var own = await _host.InsertAsync(new Store { Name = "Third store", Url = "http://localhost/third/", DisplayOrder = 3 });
        // A store-scoped realm id setting gives the third store a connection of its own.
        await _host.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().SetSettingAsync("QuickBooksOnlineSettings.RealmId", "9130000000000003", own.Id));

        await _host.InScopeAsync(async provider =>
        {
            var task = await provider.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(QuickBooksOnlineDefaults.PriceQuantityTaskType);
            // throwException makes the runner rethrow, so an exception in the task fails the test
            // instead of only being logged.
            await provider.GetRequiredService<IScheduleTaskRunner>().ExecuteAsync(task, throwException: true);
        });

        // The expected refusal text is taken from the plugin itself, so the count below does not
        // depend on its wording.
        var refusal = await _host.InScopeAsync(provider => provider.GetRequiredService<TestDataPlugin>().GetMessageAboutLicenceAsync());
        Assert.Equal(2, (await _host.AllAsync<Log>()).Count(log => log.ShortMessage == refusal)); //the first store of the shared connection and the third store
        var logs = await _host.LogsAsync();
        // The warning names the two stores sharing a connection and says that only store 1 is
        // processed.
        Assert.Contains(logs, log => log.LogTypeId == (int)QuickBooksLogType.StockDownloadConfig && log.Message.StartsWith("⚠ 2 stores") && log.Message.Contains("Only store ID 1"));
        Assert.DoesNotContain(logs, log => log.LogTypeId == (int)QuickBooksLogType.StockPrice);
    }
}
