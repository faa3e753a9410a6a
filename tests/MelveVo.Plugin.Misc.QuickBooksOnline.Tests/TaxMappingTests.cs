/*
 * Checks advanced tax mappings, which pick a QuickBooks tax code by store, country and state. One
 * test creates a mapping through the admin create form, then finds it in the grid and in the next
 * upload. The other inserts mappings through IAdvancedTaxMappingService and checks which one wins.
 * Each test makes its own country so its mappings match no other test's orders, and reads the code
 * back from the uploaded invoice's TxnTaxDetail.
 */
using System.Text.Json;
using Intuit.Ipp.Data;
using MelveVo.Plugin.Misc.QuickBooksOnline.Domain;
using MelveVo.Plugin.Misc.QuickBooksOnline.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Xunit;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Tests;

public class TaxMappingTests : IClassFixture<HostFixture>
{
    private const string ListUrl = "/Admin/QuickBooksOnlineTaxMapping/List";
    private readonly HostFixture _host;

    public TaxMappingTests(HostFixture host) => _host = host;

    /// <summary>
    /// Connects as a US company with OverwriteTaxes on, the setting under which uploads take the
    /// mapped code.
    /// </summary>
    private Task ConnectAsync() => _host.ConnectAsync(new() { ["Enabled"] = "true", ["QuickBooksDesctination"] = "Invoice", ["CompanyType"] = "USA", ["OverwriteTaxes"] = "true" });

    private async Task<JsonElement[]> GridAsync() =>
        JsonDocument.Parse(await _host.PostAsync(ListUrl, ("Start", "0"), ("Length", "50"))).RootElement.GetProperty("Data").EnumerateArray().ToArray();

    /// <summary>Uploads a paid order billed to <paramref name="state"/> and returns the tax code its invoice got in the company.</summary>
    private async Task<string> UploadedTaxCodeAsync(StateProvince state)
    {
        // The billing address is what places the order in the given state.
        var address = await _host.InsertAsync(new Address { FirstName = "Ann", LastName = "Lee", Email = "ann.lee@example.com", CountryId = state.CountryId, StateProvinceId = state.Id, City = "Town", Address1 = "2 High St" });
        var order = await _host.CreateOrderAsync(o => o.BillingAddressId = address.Id, ("TAX-" + state.Abbreviation, 10m, 1));
        Assert.Equal(QuickBooksUploadResult.UploadOutcome.Uploaded, (await BehindLicence.RunAsync(_host, (service, provider) => service.UploadAsync(provider, order))).Outcome);
        // The invoice is found by DocNumber, which the upload fills with the order's custom
        // number.
        return (await _host.QueryCompanyAsync<Invoice>($"SELECT * FROM Invoice WHERE DocNumber = '{order.CustomOrderNumber}'")).Single().TxnTaxDetail.TxnTaxCodeRef.Value;
    }

    /// <summary>A country of this test alone, with two states.</summary>
    private async Task<(Country Country, StateProvince First, StateProvince Second)> CountryAsync(string name, string first, string second)
    {
        // The ISO code and the state abbreviations are the first two letters of the names: Canada
        // gives CA and Ontario gives On.
        var country = await _host.InsertAsync(new Country { Name = name, TwoLetterIsoCode = name[..2].ToUpperInvariant(), Published = true });
        return (country, await _host.InsertAsync(new StateProvince { CountryId = country.Id, Name = first, Abbreviation = first[..2] }),
            await _host.InsertAsync(new StateProvince { CountryId = country.Id, Name = second, Abbreviation = second[..2] }));
    }

    [Fact]
    public async Task CreatedMapping_IsListedAndUsedByTheNextUpload()
    {
        await ConnectAsync();
        var (canada, ontario, _) = await CountryAsync("Canada", "Ontario", "Quebec");
        var before = (await GridAsync()).Length; // fills the cache the change must drop
        var create = "/Admin/QuickBooksOnlineTaxMapping/Create";
        // Submitting with save-continue redirects to the new mapping's edit page. Store 0 and
        // state 0 stand for all stores and all states and are listed as All.
        var edit = await _host.SubmitAsync(create, $"form[action='{create}']", "save-continue",
            new() { ["StoreId"] = "0", ["CountryId"] = canada.Id.ToString(), ["StateProvinceId"] = "0", ["TaxId"] = "2" });

        Assert.Matches("/Admin/QuickBooksOnlineTaxMapping/Edit/\\d+$", edit.RequestMessage.RequestUri.AbsolutePath);
        var rows = await GridAsync();
        Assert.Equal(before + 1, rows.Length);
        var row = rows.Single(r => r.GetProperty("CountryId").GetInt32() == canada.Id);
        // Tax id 2 is listed together with the name the company gives that code.
        Assert.Equal(("All", "Canada", "All", "2", "California"), (row.GetProperty("StoreName").GetString(), row.GetProperty("CountryName").GetString(),
            row.GetProperty("StateProvinceName").GetString(), row.GetProperty("TaxId").GetString(), row.GetProperty("TaxName").GetString()));
        // Ontario has no mapping of its own, so the country-wide mapping supplies code 2.
        Assert.Equal("2", await UploadedTaxCodeAsync(ontario));
    }

    [Fact]
    public async Task Resolve_PrefersTheStoresOwnThenTheExactStateOverAll()
    {
        await ConnectAsync();
        var (australia, victoria, queensland) = await CountryAsync("Australia", "Victoria", "Queensland");
        Task Map(int storeId, int stateId, string taxId) => _host.InScopeAsync(provider => provider.GetRequiredService<IAdvancedTaxMappingService>()
            .InsertAsync(new AdvancedTaxMapping { StoreId = storeId, CountryId = australia.Id, StateProvinceId = stateId, TaxId = taxId }));
        // Worked case: all states map to 2 and Victoria alone maps to 3. Victoria resolves to 3,
        // the exact state, and Queensland falls back to 2.
        await Map(0, 0, "2");
        await Map(0, victoria.Id, "3");

        Assert.Equal("3", await UploadedTaxCodeAsync(victoria));
        Assert.Equal("2", await UploadedTaxCodeAsync(queensland));

        // A store 1 mapping for all states outranks the all-stores mapping for the exact state.
        // Store 1 gets TAX, while store 2, which has no mapping of its own, still gets 3.
        await Map(1, 0, "TAX");
        // Calls ResolveTaxIdAsync directly for Victoria instead of uploading an order.
        Task<string> Resolve(int storeId) => _host.InScopeAsync(provider => provider.GetRequiredService<IAdvancedTaxMappingService>().ResolveTaxIdAsync(storeId, australia.Id, victoria.Id));
        Assert.Equal(("TAX", "3"), (await Resolve(1), await Resolve(2)));
    }
}
