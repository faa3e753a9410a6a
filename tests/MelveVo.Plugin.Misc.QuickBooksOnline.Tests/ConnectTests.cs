using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using Xunit;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

public class ConnectTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public ConnectTests(HostFixture host) => _host = host;

    [Fact]
    public async Task Connect_StoresTokensAndTestApiLogsTheCompany()
    {
        var response = await _host.ConnectAsync();
        Assert.EndsWith("/Admin/QuickBooksOnlineSettings/Configure", response.RequestMessage.RequestUri.AbsolutePath);

        var states = await _host.AllAsync<QuickBooksOnlineState>();
        Assert.Contains(states, state => state.Name == QuickBooksOnlineDefaults.StateRefreshAccessToken && !string.IsNullOrEmpty(state.Value));

        (await _host.SubmitAsync(HostFixture.ConfigureUrl, "#qbo-configure-form", "pnbtestapi")).EnsureSuccessStatusCode();
        Assert.Contains(await _host.LogsAsync(), log => log.LogTypeId == (int)QuickBooksLogType.Connection && log.Message.Contains("Sandbox Company US"));
    }
}
