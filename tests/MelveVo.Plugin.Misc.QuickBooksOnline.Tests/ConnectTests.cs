/*
 * Integration tests that drive the plugin's configure page through HostFixture's browser-like
 * client and then check both the rendered page and what the plugin stored. Most tests first call
 * ConnectAsync to save credentials and run the sign-in. They then read results back through
 * SettingsAsync, the state and log tables, or the page's notification elements. ConnectTests
 * covers connecting, sign-in callbacks, token refresh, the test-API button, manual task runs and
 * the debug log. StoreScopeTests repeats saving and connecting after switching the page to a
 * second store. Each class shares one HostFixture across its tests, so whatever a test changes is
 * still there for the next test in that class.
 */
using System.Net;
using System.Text.Json;
using AngleSharp.Html.Parser;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

public class ConnectTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// CSS selector of the plugin's settings form, used by SubmitAsync and by Token to find the
    /// form's fields and antiforgery token.
    /// </summary>
    private const string Form = "#qbo-configure-form";
    private readonly HostFixture _host;

    public ConnectTests(HostFixture host) => _host = host;

    [Fact]
    public async Task Connect_StoresTokensAndTestApiLogsTheCompany()
    {
        // Browser follows redirects, so this is the final page after the sign-in callback; its
        // path ending in Configure shows the callback sent the browser back to the settings page.
        var response = await _host.ConnectAsync();
        Assert.EndsWith("/Admin/QuickBooksOnlineSettings/Configure", response.RequestMessage.RequestUri.AbsolutePath);

        var states = await _host.AllAsync<QuickBooksOnlineState>();
        // The refresh token is checked as a row of the plugin's state table, not as a setting.
        Assert.Contains(states, state => state.Name == QuickBooksOnlineDefaults.StateRefreshAccessToken && !string.IsNullOrEmpty(state.Value));
        // Store 0 is the shared scope, the same one the store-scope tests select with
        // ScopeAsync(0).
        Assert.StartsWith("9130", (await _host.SettingsAsync(0)).RealmId);

        //the page lists the company's tax codes, payment methods and deposit accounts
        var page = new HtmlParser().ParseDocument(await response.Content.ReadAsStringAsync());
        Assert.Contains(page.QuerySelectorAll("#DefaultTaxId option"), option => option.TextContent == "California");
        Assert.Contains(page.QuerySelectorAll("select[name='pmId_Payments.CheckMoneyOrder'] option"), option => option.TextContent == "Visa");
        // Skip(1) drops the list's first option, so only the account names the company returned
        // are compared.
        Assert.Equal(new[] { "Sales", "Sales of Product Income" }, page.QuerySelectorAll("select[name='depositAccount_Payments.Manual'] option").Skip(1).Select(option => option.TextContent));
        var settings = await _host.SettingsAsync(0);
        // "expired" is passed as the access token, so the account query is refused; the method
        // reports this as an empty list plus error text, which is asserted as (0, true).
        var (accounts, error) = await _host.InScopeAsync(provider => provider.GetRequiredService<IQuickBooksOnlineService>().GetAccountIdsAsync(settings, "expired"));
        Assert.Equal((0, true), (accounts.Count, error.Contains("AuthenticationFailed"))); //a refused query is reported

        (await _host.SubmitAsync(HostFixture.ConfigureUrl, Form, "pnbtestapi")).EnsureSuccessStatusCode();
        Assert.Contains(await _host.LogsAsync(), log => log.LogTypeId == (int)QuickBooksLogType.Connection && log.Message.Contains("Sandbox Company US"));
    }

    [Fact]
    public async Task CallbackAuth_BadOrReusedCode_ShowsErrorAndStoresNothing()
    {
        await _host.ConnectAsync();
        var settings = await _host.SettingsAsync(0);
        // Builds the sign-in URL for store 1. Its path is reused below as the callback address on
        // the same host.
        var signIn = await _host.InScopeAsync(async provider => new Uri(await provider.GetRequiredService<IQuickBooksOnlineService>()
            .GetAuthorizationURLAsync(settings, await provider.GetRequiredService<IRepository<Store>>().GetByIdAsync(1))));
        // Redirects are turned off so the status code and the Location header of each answer can
        // be checked.
        var client = _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Keeps the "code=..." pair exactly as issued, so it can be sent again unchanged.
        var code = signIn.Query.TrimStart('?').Split('&').First(part => part.StartsWith("code="));

        // The first request with the issued code answers with a redirect. Sending that same code
        // again in the loop below is the reused-code case.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync(signIn.PathAndQuery)).StatusCode);
        // Two failing callbacks: the already used code, then a made-up one.
        foreach (var callback in new[] { $"{signIn.AbsolutePath}?{code}&realmId=1", $"{signIn.AbsolutePath}?code=bad&realmId=1" })
        {
            var before = await _host.SettingsAsync(0);
            var response = await client.GetAsync(callback);
            var after = await _host.SettingsAsync(0);
            // A failed callback must leave both the stored refresh token and the realm id exactly
            // as they were.
            Assert.Equal((before.RefreshAccessToken, before.RealmId), (after.RefreshAccessToken, after.RealmId));
            // The error appears on the page the redirect leads to, so that page is fetched from
            // the Location header.
            Assert.Contains("could not be obtained", string.Join(" ", Notifications(await client.GetStringAsync(response.Headers.Location), "error")));
        }
    }

    [Fact]
    public async Task RefreshToken_RotatedTokenIsReadBack_UnknownTokenShowsError()
    {
        await _host.ConnectAsync();
        var client = _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // This client keeps its own cookies, so it reads its own antiforgery token from the form.
        var token = Token(await client.GetStringAsync(HostFixture.ConfigureUrl));
        var before = (await _host.SettingsAsync(0)).RefreshAccessToken;
        // Posts only the token and the "refreshtoken" button field, as pressing that button would,
        // instead of the whole form.
        var refresh = new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token, ["refreshtoken"] = "refreshtoken" });
        Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync(HostFixture.ConfigureUrl, refresh)).StatusCode);
        var after = (await _host.SettingsAsync(0)).RefreshAccessToken;
        Assert.NotEqual(before, after);
        // After a refresh the token must differ and carry the RT1- prefix of a freshly issued
        // token.
        Assert.StartsWith("RT1-", after);

        // Replaces the stored refresh token with one the token endpoint does not know, so the next
        // refresh is refused.
        await _host.InScopeAsync(provider => provider.GetRequiredService<IQuickBooksOnlineStateService>().SetValueAsync(QuickBooksOnlineDefaults.StateRefreshAccessToken, "RT1-unknown"));
        var page = await (await _host.SubmitAsync(HostFixture.ConfigureUrl, Form, "refreshtoken")).Content.ReadAsStringAsync();
        Assert.Contains("Incorrect or invalid grant", Notifications(page, "error"));
        // A refused refresh must not also report success.
        Assert.DoesNotContain(Notifications(page, "success"), note => note.Contains("refreshed"));
    }

    [Fact]
    public async Task TestApi_PluginDisabled_ReportsFailureAndLogsWhy()
    {
        // A null value leaves the Enabled checkbox out of the post, which saves the plugin as
        // disabled.
        await _host.ConnectAsync(new() { ["Enabled"] = null });
        var page = await (await _host.SubmitAsync(HostFixture.ConfigureUrl, Form, "pnbtestapi")).Content.ReadAsStringAsync();
        // Re-enables the plugin before any assertion runs, so a failing assertion cannot leave
        // later tests of this fixture with a disabled plugin.
        await _host.ConnectAsync(new() { ["Enabled"] = "true" });

        Assert.Contains("The company could not be read from QuickBooks Online.", Notifications(page, "error"));
        Assert.Contains(await _host.LogsAsync(), log => log.LogTypeId == (int)QuickBooksLogType.Connection && log.Message.Contains("not enabled"));
    }

    [Fact]
    public async Task ManualRunTask_AnswersJsonWithCountsAndLicenceRefusal()
    {
        await _host.ConnectAsync();
        // The expected upload text is the UploadComplete resource formatted with five zero counts,
        // paired with the licence message the host's TestDataPlugin gives.
        var (counts, refusal) = await _host.InScopeAsync(async provider => (
            string.Format(await provider.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.ZENDATRA.QBO.Info.UploadComplete"), 0, 0, 0, 0, 0),
            await provider.GetRequiredService<TestDataPlugin>().GetMessageAboutLicenceAsync()));

        var upload = JsonDocument.Parse(await _host.PostAsync("/Admin/QuickBooksOnlineSettings/ManualRunTask", ("taskid", "0"))).RootElement;
        Assert.False(upload.GetProperty("success").GetBoolean());
        // The reply joins the counts and the licence refusal with one space, e.g. "<counts>
        // <refusal>", and reports success as false.
        Assert.Equal($"{counts} {refusal}", upload.GetProperty("message").GetString());

        var task = JsonDocument.Parse(await _host.PostAsync("/Admin/QuickBooksOnlineSettings/ManualRunTask", ("taskid", "1"))).RootElement;
        // The reply's message is passed as the assertion text, so a failure shows why the task did
        // not run.
        Assert.True(task.GetProperty("success").GetBoolean(), task.GetProperty("message").GetString());
    }

    [Fact]
    public async Task DebugLog_WrittenDownloadedAndCleared_ResourcesRestored_TrialRefused()
    {
        // With showDebugInfo on, the test-API call writes "testing Api" into the downloadable log
        // file.
        await _host.ConnectAsync(new() { ["showDebugInfo"] = "true" });
        await _host.SubmitAsync(HostFixture.ConfigureUrl, Form, "pnbtestapi");
        Assert.Contains("testing Api", await _host.GetAsync("/Admin/QuickBooksOnlineSettings/GetLogFile"));
        await _host.GetAsync("/Admin/QuickBooksOnlineSettings/ClearLogFile");
        Assert.DoesNotContain("testing Api", await _host.GetAsync("/Admin/QuickBooksOnlineSettings/GetLogFile"));

        // Deletes one resource, so the restore below has something to put back.
        await _host.InScopeAsync(provider => provider.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync(["Plugins.ZENDATRA.QBO.Info.ApiSuccess"]));
        var restored = await _host.PostAsync("/Admin/QuickBooksOnlineSettings/RestoreDefaultResources");
        Assert.Contains("The locale resources have been restored.", Notifications(restored, "success"));
        Assert.Equal("The connection to QuickBooks Online works.", await _host.InScopeAsync(provider =>
            provider.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.ZENDATRA.QBO.Info.ApiSuccess")));

        var trial = await _host.GetAsync("/Admin/QuickBooksOnlineSettings/ExtendTrial");
        // ExtendTrial must show exactly two error notifications that mention a refusal.
        Assert.Equal(2, Notifications(trial, "error").Count(note => note.Contains("refused")));
    }

    /// <summary>
    /// Reads the antiforgery token from the settings form of a fetched page.
    /// </summary>
    internal static string Token(string page) =>
        new HtmlParser().ParseDocument(page).QuerySelector($"{Form} input[name=__RequestVerificationToken]").GetAttribute("value");

    /// <summary>
    /// Returns the text of each element with class notification-{type}, e.g. type "error" matches
    /// .notification-error, in page order.
    /// </summary>
    internal static List<string> Notifications(string page, string type) =>
        new HtmlParser().ParseDocument(page).QuerySelectorAll(".notification-" + type).Select(note => note.TextContent).ToList();
}

/// <summary>The configure page in a store scope: a second store, picked with the host's store-scope switch.</summary>
public class StoreScopeTests : IClassFixture<HostFixture>
{
    private const string Form = "#qbo-configure-form";
    private readonly HostFixture _host;

    /// <summary>
    /// The fixture is shared by the whole class, so the second store is inserted only when fewer
    /// than two stores exist. The tests rely on it having id 2.
    /// </summary>
    public StoreScopeTests(HostFixture host)
    {
        _host = host;
        if (_host.AllAsync<Store>().Result.Count < 2)
            _host.InsertAsync(new Store { Name = "Second store", Url = "http://shop2.localhost/", DisplayOrder = 2 }).Wait();
    }

    /// <summary>
    /// Posts the page's store-scope form with the chosen storeId. Store 0 selects the shared
    /// settings. Later Browser requests keep the chosen scope.
    /// </summary>
    private Task<HttpResponseMessage> ScopeAsync(int storeId) =>
        _host.SubmitAsync(HostFixture.ConfigureUrl, "form[action$='SetStoreScope']", null, new() { ["storeId"] = storeId.ToString() });

    /// <summary>
    /// Reads the raw setting row for exactly that store id. It gives default(T) (0 or null) when
    /// the store has no row of its own.
    /// </summary>
    private Task<T> SettingAsync<T>(string key, int storeId) =>
        _host.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().GetSettingByKeyAsync<T>(key, default, storeId));

    [Fact]
    public async Task Save_InStoreScope_OverrideSavedThenDeleted_SharedMappingsKept()
    {
        // The scope chosen by an earlier test carries over in the shared client, so each test
        // starts by selecting the shared scope.
        await ScopeAsync(0);
        await _host.ConnectAsync(new() { ["LogRetentionDays"] = "30", ["pmId_Payments.CheckMoneyOrder"] = "3" });
        await ScopeAsync(2);
        var saved = await _host.SubmitAsync(HostFixture.ConfigureUrl, Form, "save", new()
        {
            ["ClientID_OverrideForStore"] = "true", ["ClientID"] = "store2-client", ["LogRetentionDays"] = "7"
        });

        var page = await saved.Content.ReadAsStringAsync();
        Assert.NotEmpty(ConnectTests.Notifications(page, "success"));
        // After saving, the override box for ClientID is still ticked on the store's page.
        Assert.Contains("checked", new HtmlParser().ParseDocument(page).QuerySelector("#ClientID_OverrideForStore").OuterHtml);
        Assert.Equal(("store2-client", _host.ClientId), ((await _host.SettingsAsync(2)).ClientID, (await _host.SettingsAsync(0)).ClientID));
        // LogRetentionDays had no override ticked, so the 7 saved in store 2's scope goes to the
        // shared row: store 0 reads 7, and store 2 has no row and reads 0.
        Assert.Equal((7, 0), (await SettingAsync<int>("QuickBooksOnlineSettings.LogRetentionDays", 0), await SettingAsync<int>("QuickBooksOnlineSettings.LogRetentionDays", 2)));
        //the store page showed the shared payment method mapping, so saving it keeps it for the store
        Assert.Equal("3", await SettingAsync<string>(QuickBooksOnlineDefaults.PAYMENT_METHODS + "Payments.CheckMoneyOrder", 2));

        // Unticking the override drops the field, so the "ignored" value is not stored. Store 2's
        // own ClientID row is deleted instead, and loading store 2 then falls back to the shared
        // ClientID.
        await _host.SubmitAsync(HostFixture.ConfigureUrl, Form, "save", new() { ["ClientID_OverrideForStore"] = null, ["ClientID"] = "ignored" });
        Assert.Null(await SettingAsync<string>("QuickBooksOnlineSettings.ClientID", 2));
        Assert.Equal(_host.ClientId, (await _host.SettingsAsync(2)).ClientID);
    }

    [Fact]
    public async Task Connect_InStoreScope_StoresTokenAndRealmForThatStore()
    {
        // Connects the shared scope first, so there is a shared realm to compare with.
        await ScopeAsync(0);
        await _host.ConnectAsync();
        var shared = await _host.SettingsAsync(0);
        await ScopeAsync(2);
        // The page is read in store 2's scope before connecting, to capture the redirect URI it
        // shows.
        var page = new HtmlParser().ParseDocument(await _host.GetAsync(HostFixture.ConfigureUrl));
        var response = await _host.ConnectAsync(new()
        {
            ["ClientID_OverrideForStore"] = "true", ["ClientID"] = _host.ClientId + "-store2", ["ClientSecret_OverrideForStore"] = "true"
        });

        //the sign-in came back to the redirect URI the page shows
        Assert.Equal(page.QuerySelector("input[value$='callbackauth']").GetAttribute("value"), response.RequestMessage.RequestUri.GetLeftPart(UriPartial.Authority) + "/admin/quickbooksonlinesettings/callbackauth");
        var store2 = await _host.SettingsAsync(2);
        // Store 2's own client id gives it a different realm from the shared one.
        Assert.NotEqual(shared.RealmId, store2.RealmId);
        Assert.Equal(store2.RealmId, await SettingAsync<string>("QuickBooksOnlineSettings.RealmId", 2));
        // Store 2's refresh token must be in the state table under store id 2.
        Assert.Equal(store2.RefreshAccessToken, await _host.InScopeAsync(provider => provider.GetRequiredService<IQuickBooksOnlineStateService>()
            .GetValueAsync<string>(QuickBooksOnlineDefaults.StateRefreshAccessToken, null, 2, false)));
        // Connecting store 2 must not change the shared realm id.
        Assert.Equal(shared.RealmId, (await _host.SettingsAsync(0)).RealmId);
    }

    [Fact]
    public async Task AllStoresPage_RotatesTheSharedToken_NotTheCurrentStoresOwn()
    {
        // Connects both the shared scope and store 1 with its own client id, so each has its own
        // token.
        await ScopeAsync(0);
        await _host.ConnectAsync();
        await ScopeAsync(1);
        await _host.ConnectAsync(new()
        {
            ["ClientID_OverrideForStore"] = "true", ["ClientID"] = _host.ClientId + "-store1", ["ClientSecret_OverrideForStore"] = "true"
        });
        // Switching to the shared scope and back to store 1 before the test-API call.
        await ScopeAsync(0);
        await ScopeAsync(1);

        var page = await (await _host.SubmitAsync(HostFixture.ConfigureUrl, Form, "pnbtestapi")).Content.ReadAsStringAsync();
        // Only licence notices may appear as errors; any other error fails the test.
        Assert.DoesNotContain(ConnectTests.Notifications(page, "error"), note => !note.Contains("licence"));
    }
}

internal static class ConfigureSteps
{
    /// <summary>The settings as the plugin loads them for a store scope (refresh token and last-updated from the state table).</summary>
    public static Task<QuickBooksOnlineSettings> SettingsAsync(this HostFixture host, int storeId) =>
        host.InScopeAsync(provider => provider.GetRequiredService<IQuickBooksOnlineStateService>().LoadSettingsAsync(storeId));
}
